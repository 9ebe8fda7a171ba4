/*
 * Turns generic engine command-line options into typed values for the Schema Compare for Oracle
 * engine and groups them into two option sets. Three IEngineOption classes parse the engine option
 * list, the ignore rules file and the comparison filter file, while the schema lists use
 * RequiredArrayOption instances. ParseModelOptions and ParseComparisonOptions each hand their own
 * subset of these options to GenericOptionsParser and read the typed values back from its
 * ParseResult. The comparison path also checks that the source and target schema lists pair up
 * before building a mapping from them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using RedGate.Oracle.Compare.EngineController.Shared.DataSources;
using RedGate.GarvoRia.DomainTypes.Options;
using RedGate.GarvoRia.EngineShared.Options;
using RedGate.GarvoRia.Error;
using RedGate.GarvoRia.FileSystem;
using RedGate.Oracle.SchemaCompare.ObjectModel;
using RedGate.Oracle.SchemaCompare.ObjectModel.Filter;


namespace GarvoRia.SchemaCompareOracle;

public class OracleEngineOptionsOption: IEngineOption<Options>
{
    public bool TryParse(GenericOptions input, [NotNullWhen(true)] out object? result, [NotNullWhen(false)] out (ErrorCode, SensitiveString)? error)
    {
        // Shared parsing against Metadata runs first; if it fails, its result and error are passed
        // straight back.
        if (!OptionDescriptorShared.TryParse(Metadata, input, out result, out error))
            return false;

        RgcAssertions.FailIf(result == null, SensitiveString.KnownSafe($"{nameof(result)} == null"));
        // On success the shared result is cast to a string array of option names; any other type
        // would throw InvalidCastException here.
        var stringResults = (string[]) result;
        var unrecognised = new List<string>();
        var options = new Options();
        foreach (var element in stringResults)
        {
            // Matching ignores case, so an element that differs from an Option member name only in
            // letter case still sets that flag.
            if (!Enum.TryParse<Option>(element, true, out var val))
            {
                unrecognised.Add(element);
            }
            else
            {
                // A name given twice sets the same flag twice with no further effect.
                options[val] = true;
            }
        }

        // Every bad name is collected before failing, so one error lists them all; for input
        // "a,Foo,b" where only "a" is valid, the message ends with "Foo,b".
        if (unrecognised.Any())
        {
            result = null;
            error = (ErrorCode.CommandlineOptionsError,
                SensitiveString.From(
                    $"Unrecognised Schema Compare for Oracle options: {string.Join(",", unrecognised)}"));
            return false;
        }

        result = options;
        error = default;
        return true;
    }

    /// <summary>
    /// Declared required yet given a default built from Options.Default, and "schema-options" is
    /// accepted as another key.
    /// </summary>
    public OptionMetadata Metadata { get; } = new(
        "options",
        "engine options",
        "Comma-separated list of Schema Compare for Oracle options.",
        required: true,
        defaultValueOrNull: DefaultOptionsString,
        canBeMultiValue: true,
        validValues: ValidOptions,
        alsoAccept: new[] { "schema-options" }
    );

    /// <summary>
    /// Static, so it is built before any instance's Metadata initializer reads it; it holds every
    /// Option member name in enum value order.
    /// </summary>
    private static string[] ValidOptions { get; } = Enum.GetValues<Option>().Select(x => x.ToString()).ToArray();

    /// <summary>
    /// The comma-joined form of Options.Default, reported by Metadata as the default value.
    /// </summary>
    private static string DefaultOptionsString { get; } = string.Join(",", Options.Default);
}


public class PostFilterOption : IEngineOption<DifferenceFilter>
{
    public bool TryParse(GenericOptions input, [NotNullWhen(true)] out object? result, [NotNullWhen(false)] out (ErrorCode, SensitiveString)? error)
    {
        // An absent option succeeds with a new DifferenceFilter instead of an error.
        if (!Metadata.TryGet(input, out var value))
        {
            result = new DifferenceFilter();
            error = default;
            return true;
        }

        // An option that is present but empty or whitespace is an error, unlike one that is
        // absent.
        if (string.IsNullOrWhiteSpace(value))
        {
            result = null;
            error = (ErrorCode.CommandlineOptionsError,
                SensitiveString.KnownSafe($"Engine option {Metadata.Name} ({Metadata.Key}) requires a value if specified."));
            return false;
        }

        // AssertExists runs outside the try, so whatever it does for a missing path is not turned
        // into InvalidArgument below.
        var path = new FilePath(value).AssertExists();

        try
        {
            result = DifferenceFilter.LoadFromDisk(path.Value);
        }
        catch (Exception ex)
        {
            result = null;
            // Any exception from loading becomes InvalidArgument, with its message marked Unsafe.
            error = (ErrorCode.InvalidArgument, SensitiveString.Unsafe(ex.Message));
            return false;
        }

        error = default;
        return true;
    }

    public OptionMetadata Metadata { get; } = new(
        "filter_file",
        "comparison filter",
        "The path to a Schema Compare for Oracle comparison filter. Comparison filters can be created in the Schema Compare for Oracle UI: https://docs.example/sco/viewing-the-comparison-results-148079207.html",
        required: true,
        defaultValueOrNull: null,
        canBeMultiValue: false,
        validValues: null,
        alsoAccept: new[]{ "filter-file"}
    );
}

public class PreFilterOption : IEngineOption<FilteringDataSource>
{
    /// <summary>
    /// Same flow as PostFilterOption.TryParse: absent yields a new FilteringDataSource, blank is an
    /// error, and an existing path is loaded with exceptions mapped to InvalidArgument.
    /// </summary>
    public bool TryParse(GenericOptions input, [NotNullWhen(true)] out object? result, [NotNullWhen(false)] out (ErrorCode, SensitiveString)? error)
    {
        if (!Metadata.TryGet(input, out var value))
        {
            result = new FilteringDataSource();
            error = default;
            return true;
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            result = null;
            error = (ErrorCode.CommandlineOptionsError,
                SensitiveString.KnownSafe($"Engine option {Metadata.Name} ({Metadata.Key}) requires a value if specified."));
            return false;
        }

        var path = new FilePath(value).AssertExists();

        try
        {
            result = FilteringDataSource.LoadFromDisk(path.Value);
        }
        catch (Exception ex)
        {
            result = null;
            error = (ErrorCode.InvalidArgument, SensitiveString.Unsafe(ex.Message));
            return false;
        }

        error = default;
        return true;
    }
    
    public OptionMetadata Metadata { get; } = new(
        "ignore_rules_file",
        "ignore rules",
        "The path to a Schema Compare for Oracle ignore rules file. Ignore rules can be created in the Schema Compare for Oracle UI: https://docs.example/sco/ignore-rules-syntax-and-examples-148079205.html",
        required: true,
        defaultValueOrNull: null,
        canBeMultiValue: false,
        validValues: null,
        alsoAccept: new[]{"ignore-rules-file"}
    );
}

internal class OptionsParsing
{
    /// <summary>
    /// Result of ParseModelOptions: engine flags, the schemas to read objects from, and the ignore
    /// rules filter.
    /// </summary>
    public record ModelOptions(Options Options, string[] SchemasToPopulate, FilteringDataSource Filter);

    /// <summary>
    /// Result of ParseComparisonOptions; SchemaMapping keys are source schemas and its values are
    /// target schemas.
    /// </summary>
    public record ComparisonOptions(
        Options Options,
        Dictionary<string, string> SchemaMapping,
        DifferenceFilter Filter);

    public static readonly OracleEngineOptionsOption EngineOptionsOption = new();

    public static readonly RequiredArrayOption SchemasOption = new(
        "schemas",
        "database schemas",
        "The list of schemas to populate objects from.",
        defaultValueOrNull: null);

    public static readonly RequiredArrayOption SourceSchemasOption = new(
        "source_schemas",
        "source database schemas",
        "An ordered list of schemas to compare from the source database. Must be the same length as the target schemas option",
        alsoAccept: new[] { "source-schemas" });

    public static readonly RequiredArrayOption TargetSchemasOption = new(
        "target_schemas",
        "target database schemas",
        "An ordered list of schemas to compare from the target database. Must be the same length as the source schemas option",
        alsoAccept: new[] { "target-schemas" }
    );

    public static readonly PreFilterOption PreFilterOption = new();
    public static readonly PostFilterOption PostFilterOption = new();

    public static ModelOptions ParseModelOptions(GenericOptions inputOptions)
    {
        ParseResult result = new GenericOptionsParser(
            new IEngineOption[]
            {
                EngineOptionsOption, SchemasOption, PreFilterOption
            }).Parse(inputOptions);

        var engineOptions = result.GetValue(EngineOptionsOption);
        var schemasToPopulate = result.GetValue(SchemasOption);
        var filter = result.GetValue(PreFilterOption);
        return new ModelOptions(engineOptions, schemasToPopulate, filter);
    }

    public static ComparisonOptions ParseComparisonOptions(GenericOptions inputOptions)
    {
        ParseResult result = new GenericOptionsParser(
            new IEngineOption[]
                { EngineOptionsOption, SourceSchemasOption, TargetSchemasOption, PostFilterOption }).Parse(inputOptions);

        var engineOptions = result.GetValue(EngineOptionsOption);
        var sourceSchemas = result.GetValue(SourceSchemasOption);
        var targetSchemas = result.GetValue(TargetSchemasOption);
        var filter = result.GetValue(PostFilterOption);

        // Schemas are paired by position, so the lists must have equal lengths: the source entry
        // at index i maps to the target entry at index i.
        if (sourceSchemas.Length != targetSchemas.Length)
        {
            throw new RgcException(ErrorCode.CommandlineOptionsError,
                SensitiveString.KnownSafe("source_schemas and target_schemas must contain the same number of elements"));
        }

        // Each source schema must be unique, as it keys the mapping; target schemas may repeat.
        if (sourceSchemas.Distinct().Count() != sourceSchemas.Length)
        {
            throw new RgcException(ErrorCode.CommandlineOptionsError,
                SensitiveString.KnownSafe("source_schemas must not contain the same schema twice"));
        }

        // Zip pairs entries by index, so source [A,B] with target [X,X] gives {A:X, B:X}.
        // ToDictionary throws on a repeated key, which the distinct check above rules out. Both
        // that check and ToDictionary use default case-sensitive string equality, so "a" and "A"
        // count as different schemas.
        var schemaMapping = sourceSchemas.Zip(targetSchemas).ToDictionary(x => x.Item1, x => x.Item2);
        return new ComparisonOptions(engineOptions, schemaMapping, filter);
    }
}
