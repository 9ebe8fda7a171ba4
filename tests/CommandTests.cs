/*
 * Checks the engine's answers that need no database: its advertised metadata, the pass-through of
 * a model file, the refusal of folder commands, and the rejection of bad options with an error
 * code and a reason. Every test uses the Host of its own instance, which turns "key=value" strings
 * into options and text into temporary files.
 */
using RedGate.GarvoRia.Api;
using RedGate.GarvoRia.DomainTypes;
using RedGate.GarvoRia.DomainTypes.Options;
using RedGate.GarvoRia.Error;
using RedGate.GarvoRia.FileSystem;

namespace Tests;

public class CommandTests
{
    private readonly Host _host = new();

    [Fact]
    public void MetadataAdvertisesOperationsObjectTypesAndOptions()
    {
        var metadata = _host.Engine.GetMetadata();

        // Assert.Equal on the combined flags fails if any further operation is advertised, not
        // only if one of these two is missing.
        Assert.Equal(SupportedOperations.ModelLive | SupportedOperations.Compare, metadata.Commands);
        Assert.Contains(metadata.SupportedObjects, o => o is { Name: "PackageBody", DisplayNamePlural: "Package bodies" });
        // The keys are compared in order, so a reordering of the compare options fails this test.
        Assert.Equal(["source_schemas", "target_schemas", "options", "filter_file"], metadata.Options.Compare.Select(o => o.Key));
        Assert.Equal("IgnoreWhiteSpace", metadata.Options.ModelDefault.Single(o => o.Key == "options").DefaultValue);
    }

    [Fact]
    public void ModelFileReturnsTheFileAsItIs()
    {
        const string model = """{"database-engine":"oracle","Snapshot":"abc"}""";

        Assert.Equal(model, _host.Engine.ModelFile(Host.File(model), Host.Options()).Contents);
    }

    [Fact]
    public void FolderCommandsAreNotSupported()
    {
        var model = new FileContents("{}");
        var deployment = new GenericDeploymentOptions(new Dictionary<string, string>());

        foreach (var command in new Action[]
                 {
                     () => _host.Engine.ModelFolder(new ExistingFolderPath(Path.GetTempPath()), Host.Options(), _host),
                     () => _host.Engine.GenerateFolder(model, Host.Options(), _host),
                     () => _host.Engine.GenerateGoalFolder(model, model, deployment, _host),
                 })
            Assert.Contains("not supported", Assert.Throws<RgcException>(command).Message);
    }

    [Fact]
    public void OptionsAreRefusedWithTheirReason()
    {
        var anyFile = Host.File("");
        object Model(params string[] options) => _host.Engine.ModelDefault(Host.Options(options));
        object Compare(params string[] options) => _host.Engine.Compare(anyFile, anyFile, Host.Options(options), _host);
        void Refused(ErrorCode code, string reason, Func<object> command)
        {
            var e = Assert.Throws<RgcException>(command);
            Assert.Equal(code, e.ErrorCode);
            Assert.Contains(reason, e.Message);
        }

        // Only the unknown names are expected in the message, joined by a comma in the order
        // given; IgnoreCase is accepted, so it is left out.
        Refused(ErrorCode.CommandlineOptionsError, "options: foo,bar", () => Model("schemas=APP", "options=foo,IgnoreCase,bar"));
        Refused(ErrorCode.CommandlineOptionsError, "options: baz", () => Model("schemas=APP", "schema-options=baz"));
        // A value of a single space is expected to count as missing, just as the empty value after
        // "filter-file=" below does.
        Refused(ErrorCode.CommandlineOptionsError, "requires a value", () => Model("schemas=APP", "ignore_rules_file= "));
        Refused(ErrorCode.CommandlineOptionsError, "requires a value", () => Compare("source_schemas=A", "target_schemas=B", "filter-file="));
        Refused(ErrorCode.FileNotFound, "no-such-file", () => Model("schemas=APP", "ignore_rules_file=no-such-file"));
        // One target schema for two source schemas is refused, since the test expects both lists
        // to hold the same number of names.
        Refused(ErrorCode.CommandlineOptionsError, "same number", () => Compare("source_schemas=A,B", "target_schemas=X"));
    }
}
