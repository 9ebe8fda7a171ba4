/*
 * Acts as the engine's logger and progress reporter, dropping every log message, and wraps the
 * engine's calls so that tests pass plain strings. Options, ModelLive and Compare build their
 * options from "key=value" pairs, and File turns text into an existing temporary file whose path
 * the engine can read.
 */
using GarvoRia.SchemaCompareOracle;
using RedGate.GarvoRia.CompareEngineApi.Output;
using RedGate.GarvoRia.DomainTypes;
using RedGate.GarvoRia.DomainTypes.Options;
using RedGate.GarvoRia.Error;
using RedGate.GarvoRia.FileSystem;
using RedGate.GarvoRia.Reporting;

namespace Tests;

/// <summary>Does the host's part for the tests: options, files and the engine's calls.</summary>
internal sealed class Host : IRgcLogger, IRgcProgressReporter
{
    public readonly SchemaCompareOracle Engine;

    public Host() => Engine = new SchemaCompareOracle(this);

    public void Log(SensitiveString message) { }

    /// <summary>
    /// Each pair is split at its first '=' only, so a value may hold '='; a pair without '=' or a
    /// repeated key throws.
    /// </summary>
    public static GenericOptions Options(params string[] pairs)
        => new(pairs.Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p[1]));

    public static ExistingFilePath File(string contents)
    {
        var path = Path.GetTempFileName();
        System.IO.File.WriteAllText(path, contents);
        return new FilePath(path).AssertExists();
    }

    /// <summary>A JDBC URL of a database of its own on the stand-in server.</summary>
    public static string NewDatabase() => $"jdbc:oracle:thin:@//localhost:1521/test{Guid.NewGuid():N}";

    /// <summary>
    /// Wait blocks until the script has run, so the next call sees its objects.
    /// </summary>
    public void RunScript(string url, string sql)
        => Engine.RunScript(new ConnectionInfo(url, "app", "secret"), new ScriptFile(sql), Options(), this).Wait();

    public ExistingFilePath ModelLive(string url, params string[] options)
        => File(Engine.ModelLive(new ConnectionInfo(url, null, null), new GenericModelLiveOptions(Options(options).Values), this)
            .Result.FileContents.Contents);

    public IReadOnlyList<Difference> Compare(ExistingFilePath source, ExistingFilePath target, params string[] options)
        => Engine.Compare(source, target, Options(options), this).Differences;
}
