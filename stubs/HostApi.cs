// Stand-in for the host program's engine API: the types that the host hands to a compare engine
// and reads back from it. Written from the engine's calls; the real host is not available here.
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RedGate.GarvoRia.Api;
using RedGate.GarvoRia.CompareEngineApi.Output;
using RedGate.GarvoRia.DomainTypes;
using RedGate.GarvoRia.DomainTypes.Options;
using RedGate.GarvoRia.Error;
using RedGate.GarvoRia.FileSystem;
using RedGate.GarvoRia.Reporting;
using RedGate.GarvoRia.Telemetry;

namespace RedGate.GarvoRia.Api
{
    public sealed record EngineMetadata(SupportedOperations Commands, ObjectTypeMetadata[] SupportedObjects, OptionsPerCommand Options);

    public sealed record ObjectTypeMetadata(string Name, string DisplayName, string DisplayNamePlural, bool IsCategoryObject = false);

    public sealed record OptionsPerCommand(OptionMetadata[] ModelDefault, OptionMetadata[] Compare, OptionMetadata[] Print, OptionMetadata[] GenerateScript);

    [Flags]
    public enum SupportedOperations
    {
        ModelLive = 1,
        Compare = 2,
    }
}

namespace RedGate.GarvoRia.CompareEngineApi.Engine
{
    public interface ICompareEngine
    {
        ModelResult ModelDefault(GenericOptions options);
        FileContents ModelFile(ExistingFilePath filePath, GenericOptions options);
        Task<ModelResult> ModelLive(ConnectionInfo connectionInfo, GenericModelLiveOptions options, IRgcProgressReporter progress);
        ModelResult ModelFolder(ExistingFolderPath sourceFolder, GenericOptions options, IRgcProgressReporter progress);
        ComparisonResult Compare(ExistingFilePath sourceFile, ExistingFilePath targetFile, GenericOptions options, IRgcProgressReporter progress);
        ScriptGenerationResult GenerateScript(FileContents sourceModel, FileContents targetModel, GenericDeploymentOptions options, IRgcProgressReporter progress);
        ScriptCollection GenerateFolder(FileContents sourceModel, GenericOptions options, IRgcProgressReporter progress);
        ScriptCollection GenerateGoalFolder(FileContents sourceModel, FileContents targetModel, GenericDeploymentOptions options, IRgcProgressReporter progress);
        Task<FurData> RunScript(ConnectionInfo target, ScriptFile sql, GenericOptions options, IRgcProgressReporter progress);
        EngineMetadata GetMetadata();
    }
}

namespace RedGate.GarvoRia.CompareEngineApi.Output
{
    public sealed record ModelResult(FileContents FileContents, FurData FurData);

    public sealed record ComparisonResult(IReadOnlyList<Difference> Differences, FurData FurData);

    public sealed record Difference(string DifferenceId, string ComparisonStatus, ObjectWithSql? ObjectInSource, ObjectWithSql? ObjectInTarget);

    public sealed record ObjectWithSql(string ObjectType, string Name, string SchemaName, string Sql);

    public enum DifferenceType
    {
        Addition,
        Modification,
        Equal,
        Deletion,
    }

    public sealed record ScriptGenerationResult(DeploymentScript Script, FurData FurData);

    public sealed record DeploymentScript(string Value, IReadOnlyList<DeploymentWarning> Warnings);

    public sealed record DeploymentWarning(string Code, string Message, int CorrectnessCategory);

    public sealed record ScriptCollection;
}

namespace RedGate.GarvoRia.DomainTypes
{
    public sealed record FileContents(string Contents);

    public sealed record ConnectionInfo(string JdbcUrl, string? Username, string? Password);

    public sealed record ScriptFile(string ScriptContents);
}

namespace RedGate.GarvoRia.DomainTypes.Options
{
    /// <summary>The host's text options, key to value.</summary>
    public record GenericOptions(IReadOnlyDictionary<string, string> Values);

    public sealed record GenericDeploymentOptions(IReadOnlyDictionary<string, string> Values) : GenericOptions(Values);

    public sealed record GenericModelLiveOptions(IReadOnlyDictionary<string, string> Values)
    {
        public GenericOptions AsGenericOptions() => new(Values);
    }

    public sealed class OptionMetadata(string key, string name, string description, bool required, string? defaultValueOrNull,
        bool canBeMultiValue, string[]? validValues, string[]? alsoAccept = null)
    {
        public string Key => key;
        public string Name => name;
        public string Description => description;
        public bool Required => required;
        public string? DefaultValue => defaultValueOrNull;
        public bool CanBeMultiValue => canBeMultiValue;
        public string[]? ValidValues => validValues;
        public string[] AlsoAccept => alsoAccept ?? [];

        /// <summary>Finds the value given under the key or under any name that is also accepted.</summary>
        public bool TryGet(GenericOptions input, [NotNullWhen(true)] out string? value)
        {
            foreach (var k in AlsoAccept.Prepend(Key))
                if (input.Values.TryGetValue(k, out value))
                    return true;
            value = null;
            return false;
        }
    }
}

namespace RedGate.GarvoRia.EngineShared.Options
{
    public interface IEngineOption
    {
        bool TryParse(GenericOptions input, [NotNullWhen(true)] out object? result, [NotNullWhen(false)] out (ErrorCode, SensitiveString)? error);
        OptionMetadata Metadata { get; }
    }

    public interface IEngineOption<T> : IEngineOption;

    public static class OptionDescriptorShared
    {
        /// <summary>
        /// An absent value takes the default; a multi-value option gives a string[] split on commas.
        /// </summary>
        public static bool TryParse(OptionMetadata metadata, GenericOptions input, [NotNullWhen(true)] out object? result,
            [NotNullWhen(false)] out (ErrorCode, SensitiveString)? error)
        {
            var value = metadata.TryGet(input, out var given) ? given : metadata.DefaultValue;
            if (value == null && metadata.Required)
            {
                result = null;
                error = (ErrorCode.CommandlineOptionsError,
                    SensitiveString.KnownSafe($"Engine option {metadata.Name} ({metadata.Key}) is required."));
                return false;
            }

            // An optional option that is absent, with no default, parses to null.
            result = (metadata.CanBeMultiValue ? value?.Split(',', StringSplitOptions.RemoveEmptyEntries) : value)!;
            error = null;
            return true;
        }
    }

    public sealed class RequiredArrayOption(string key, string name, string description, string? defaultValueOrNull = null,
        string[]? alsoAccept = null) : IEngineOption<string[]>
    {
        public OptionMetadata Metadata { get; } = new(key, name, description, required: true, defaultValueOrNull,
            canBeMultiValue: true, validValues: null, alsoAccept);

        public bool TryParse(GenericOptions input, [NotNullWhen(true)] out object? result, [NotNullWhen(false)] out (ErrorCode, SensitiveString)? error)
            => OptionDescriptorShared.TryParse(Metadata, input, out result, out error);
    }

    public sealed class GenericOptionsParser(IEngineOption[] options)
    {
        /// <summary>Parses every option; keys that no option asks for are left alone.</summary>
        public ParseResult Parse(GenericOptions input)
        {
            var values = new Dictionary<IEngineOption, object>();
            foreach (var option in options)
            {
                if (!option.TryParse(input, out var value, out var error))
                    throw new RgcException(error.Value.Item1, error.Value.Item2);
                values[option] = value;
            }
            return new ParseResult(values);
        }
    }

    public sealed class ParseResult(IReadOnlyDictionary<IEngineOption, object> values)
    {
        public T GetValue<T>(IEngineOption<T> option) => (T)values[option];
    }
}

namespace RedGate.GarvoRia.EngineShared.ConnectionStrings
{
    public static class ConnectionStringConversionLogging
    {
        public static void LogConnectionStringConversion(IRgcLogger logger, SensitiveString sourceConnectionString, SensitiveString targetConnectionString)
            => logger.Log(new SensitiveString($"Converted connection string {sourceConnectionString.Value} to {targetConnectionString.Value}",
                sourceConnectionString.IsSafe && targetConnectionString.IsSafe));
    }
}

namespace RedGate.GarvoRia.EngineShared.Comparison
{
    public static class DifferenceIdChooser
    {
        /// <summary>The same id for the same three parts on every run.</summary>
        public static string GenerateId(string? sourceFullyQualifiedName, string? targetFullyQualifiedName, string? objectType)
            => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                JsonSerializer.Serialize(new[] { sourceFullyQualifiedName, targetFullyQualifiedName, objectType }))))[..32];
    }
}

namespace RedGate.GarvoRia.Error
{
    public enum ErrorCode
    {
        Unknown,
        CommandlineOptionsError,
        InvalidArgument,
        FileNotFound,
    }

    /// <summary>A message, and whether it is safe to show outside this machine.</summary>
    public sealed record SensitiveString(string Value, bool IsSafe)
    {
        public static SensitiveString KnownSafe(string value) => new(value, true);
        public static SensitiveString From(string value) => new(value, false);
        public static SensitiveString Unsafe(string value) => new(value, false);
    }

    public sealed class RgcException(ErrorCode errorCode, SensitiveString message) : Exception(message.Value)
    {
        public ErrorCode ErrorCode => errorCode;
        public SensitiveString SensitiveMessage => message;
    }

    public static class RgcAssertions
    {
        public static void FailIf([DoesNotReturnIf(true)] bool condition, SensitiveString message)
        {
            if (condition)
                throw UnhandledException(message);
        }

        public static RgcException UnhandledException(SensitiveString message) => new(ErrorCode.Unknown, message);
    }
}

namespace RedGate.GarvoRia.FileSystem
{
    public sealed record FilePath(string Value)
    {
        public ExistingFilePath AssertExists() => File.Exists(Value)
            ? new(Value)
            : throw new RgcException(ErrorCode.FileNotFound, SensitiveString.Unsafe($"File not found: {Value}"));
    }

    public sealed record ExistingFilePath(string Value);

    public sealed record ExistingFolderPath(string Value);
}

namespace RedGate.GarvoRia.Reporting
{
    public interface IRgcLogger
    {
        void Log(SensitiveString message);
    }

    public interface IRgcProgressReporter;
}

namespace RedGate.GarvoRia.Telemetry
{
    /// <summary>Engine data that the host passes on with a result.</summary>
    public sealed record FurData(IReadOnlyDictionary<string, string> Values)
    {
        public static FurData None { get; } = new(new Dictionary<string, string>());
    }

    public static class FurSupport
    {
        public static FurData ApplyPrefixToFurData(string prefix, FurData data)
            => new(data.Values.ToDictionary(x => $"{prefix}-{x.Key}", x => x.Value));

        /// <summary>Merges two; a key in both takes the second's value.</summary>
        public static FurData CombineFurData(FurData first, FurData second)
        {
            var values = new Dictionary<string, string>(first.Values);
            foreach (var (key, value) in second.Values)
                values[key] = value;
            return new(values);
        }
    }
}
