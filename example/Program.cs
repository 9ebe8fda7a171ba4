// The host's part, as a short example: dotnet run --project example -- COMMAND [paths] [--key=value ...]
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarvoRia.SchemaCompareOracle;
using RedGate.GarvoRia.DomainTypes;
using RedGate.GarvoRia.DomainTypes.Options;
using RedGate.GarvoRia.Error;
using RedGate.GarvoRia.FileSystem;
using RedGate.GarvoRia.Reporting;

var paths = args.Skip(1).Where(a => !a.StartsWith("--")).ToArray();
// Each "--" argument is split at its first '=' only, so "--url=a=b" gives url the value "a=b" and
// a bare "--flag" gives an empty string; a repeated key makes ToDictionary throw
// ArgumentException, which the RgcException catch below does not handle.
var values = args.Where(a => a.StartsWith("--")).Select(a => a[2..].Split('=', 2)).ToDictionary(kv => kv[0], kv => kv.Length > 1 ? kv[1] : "");
var options = new GenericOptions(values);
// An absent url becomes an empty string, while an absent user or password stays null.
var connection = new ConnectionInfo(values.GetValueOrDefault("url", ""), values.GetValueOrDefault("user"), values.GetValueOrDefault("password"));
var engine = new SchemaCompareOracle(new StandardErrorLogger());
var progress = new NoProgress();
// These local functions are called only from the switch arm that is chosen, so a command that
// needs fewer paths never indexes past the end of paths.
ExistingFilePath File(int i) => new FilePath(paths[i]).AssertExists();
FileContents Contents(int i) => new(System.IO.File.ReadAllText(File(i).Value));
// Enums are written by name, and the relaxed encoder leaves characters such as non-ASCII letters
// and '<' unescaped.
string Json(object o) => JsonSerializer.Serialize(o, new JsonSerializerOptions
    { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, Converters = { new JsonStringEnumConverter() } });

try
{
    // Only the matching arm runs. The .Result and Wait calls wrap an engine failure in
    // AggregateException, which is not an RgcException.
    var output = args.FirstOrDefault() switch
    {
        "metadata" => Json(engine.GetMetadata()),
        "model-default" => engine.ModelDefault(options).FileContents.Contents,
        "model-file" => engine.ModelFile(File(0), options).Contents,
        "model-live" => engine.ModelLive(connection, new GenericModelLiveOptions(values), progress).Result.FileContents.Contents,
        "model-folder" => engine.ModelFolder(new ExistingFolderPath(paths[0]), options, progress).FileContents.Contents,
        "compare" => Json(engine.Compare(File(0), File(1), options, progress)),
        "generate-script" => Script(engine.GenerateScript(Contents(0), Contents(1), new GenericDeploymentOptions(values), progress).Script),
        "generate-folder" => Json(engine.GenerateFolder(Contents(0), options, progress)),
        "generate-goal-folder" => Json(engine.GenerateGoalFolder(Contents(0), Contents(1), new GenericDeploymentOptions(values), progress)),
        "run-script" => Done(engine.RunScript(connection, new ScriptFile(Contents(0).Contents), options, progress)),
        _ => throw new RgcException(ErrorCode.CommandlineOptionsError, SensitiveString.KnownSafe(
            "Commands: metadata, model-default, model-file, model-live, model-folder, compare, generate-script, generate-folder, generate-goal-folder, run-script")),
    };
    // Script and Done write their own output and return "", so this check keeps a blank line off
    // standard output.
    if (output.Length > 0)
        Console.WriteLine(output);
}
catch (RgcException e)
{
    Console.Error.WriteLine($"{e.ErrorCode}: {e.Message}");
    return 1;
}
return 0;

// The script goes to standard output, so that it can be saved; the warnings follow on standard error.
static string Script(RedGate.GarvoRia.CompareEngineApi.Output.DeploymentScript script)
{
    // Write adds no newline, so the saved script holds the text exactly as the engine gave it.
    Console.Write(script.Value);
    foreach (var warning in script.Warnings)
        Console.Error.WriteLine($"warning {warning.Code}: {warning.Message}");
    return "";
}

static string Done(Task task)
{
    // Blocks until the script has run; its result is not used.
    task.Wait();
    return "";
}

sealed class StandardErrorLogger : IRgcLogger
{
    /// <summary>
    /// Logging goes to standard error, so standard output holds only the command's result.
    /// </summary>
    public void Log(SensitiveString message) => Console.Error.WriteLine(message.Value);
}

sealed class NoProgress : IRgcProgressReporter;
