/*
 * Runs the live jobs end to end: scripts are run into a database kept as a JSON file by
 * OracleConnection, the database is modelled to a file, and the files are compared or turned into
 * a deployment script. Each NewDatabase call names a fresh database, so tests share no objects.
 */
using Devart.Data.Oracle;
using RedGate.GarvoRia.CompareEngineApi.Output;
using RedGate.GarvoRia.DomainTypes;
using RedGate.GarvoRia.DomainTypes.Options;

namespace Tests;

public class LiveJobTests
{
    private readonly Host _host = new();

    private const string Objects = """
        CREATE TABLE app.orders (id NUMBER);
        CREATE SEQUENCE app.order_seq START WITH 1;

        CREATE OR REPLACE PROCEDURE app.add_order AS
        BEGIN
          INSERT INTO app.orders VALUES (app.order_seq.NEXTVAL);
        END;
        /
        """;

    [Fact]
    public void RunScriptThenModelLiveShowsTheObjectsAsAdditionsToAnEmptyModel()
    {
        var url = Host.NewDatabase();
        _host.RunScript(url, Objects);
        // OpenSessions rises on Open and falls on Dispose, so zero here means the script left no
        // connection open.
        Assert.Equal(0, OracleConnection.OpenSessions);
        var empty = Host.File(_host.Engine.ModelDefault(Host.Options("schemas=APP")).FileContents.Contents);
        var schemas = new[] { "source_schemas=APP", "target_schemas=APP" };

        // The live model is the source and the empty model the target, so every object comes out
        // as an Addition.
        var differences = _host.Compare(_host.ModelLive(url, "schemas=APP"), empty, schemas);

        Assert.All(differences, d => Assert.Equal("Addition", d.ComparisonStatus));
        // The expected SQL has the unquoted names folded to upper case and OR REPLACE gone, while
        // the body keeps its case as written.
        Assert.Equal(
            [
                "CREATE PROCEDURE APP.ADD_ORDER AS\nBEGIN\n  INSERT INTO app.orders VALUES (app.order_seq.NEXTVAL);\nEND;\n/",
                "CREATE SEQUENCE APP.ORDER_SEQ START WITH 1;",
                "CREATE TABLE APP.ORDERS (id NUMBER);",
            ],
            differences.Select(d => d.ObjectInSource!.Sql));

        // The rules file holds a blank line and the pattern app.add_*, which is expected to leave
        // out ADD_ORDER despite the different case.
        var ignoreRules = Host.File("\napp.add_*\n");
        var filtered = _host.Compare(_host.ModelLive(url, "schemas=APP", $"ignore_rules_file={ignoreRules.Value}"), empty, schemas);
        Assert.Equal(["ORDER_SEQ", "ORDERS"], filtered.Select(d => d.ObjectInSource!.Name));
    }

    [Fact]
    public void CompareMapsSchemasAndReportsEachKindOfDifference()
    {
        var (source, target) = (Host.NewDatabase(), Host.NewDatabase());
        _host.RunScript(source, "CREATE TABLE src.same (id NUMBER);\nCREATE TABLE src.changed (id NUMBER);\nCREATE VIEW src.added AS SELECT 1 x FROM dual;");
        // The target's SAME differs only by a doubled space and CHANGED only by the case of ID, so
        // the statuses below expect whitespace ignored but case compared by default.
        _host.RunScript(target, "CREATE TABLE tgt.same (id  NUMBER);\nCREATE TABLE tgt.changed (ID NUMBER);\nCREATE TABLE tgt.removed (id NUMBER);");
        var (sourceModel, targetModel) = (_host.ModelLive(source, "schemas=SRC"), _host.ModelLive(target, "schemas=TGT"));
        string[] mapping = ["source_schemas=SRC", "target_schemas=TGT"];

        var differences = _host.Compare(sourceModel, targetModel, mapping);

        // Order sorts the strings, so the engine's order does not matter; matched objects are
        // named by their source schema.
        Assert.Equal(
            ["Addition SRC.ADDED", "Deletion TGT.REMOVED", "Equal SRC.SAME", "Modification SRC.CHANGED"],
            differences.Select(d => $"{d.ComparisonStatus} {(d.ObjectInSource ?? d.ObjectInTarget)!.SchemaName}.{(d.ObjectInSource ?? d.ObjectInTarget)!.Name}").Order());
        Assert.Equal(differences.Select(d => d.DifferenceId), _host.Compare(sourceModel, targetModel, mapping).Select(d => d.DifferenceId));
        Assert.Equal(4, differences.Select(d => d.DifferenceId).Distinct().Count());

        var viewFilter = Host.File("View\n");
        Assert.DoesNotContain(_host.Compare(sourceModel, targetModel, [..mapping, $"filter_file={viewFilter.Value}"]), d => d.ObjectInSource?.ObjectType == "View");
        Assert.All(_host.Compare(sourceModel, targetModel, [..mapping, "options=IgnoreWhiteSpace,IgnoreCase"]).Where(d => d.ObjectInTarget?.Name == "CHANGED"),
            d => Assert.Equal("Equal", d.ComparisonStatus));
    }

    [Fact]
    public void GenerateScriptWarnsOfDataLossAndItsScriptMakesTheTargetEqual()
    {
        var (source, target) = (Host.NewDatabase(), Host.NewDatabase());
        _host.RunScript(source, Objects.Replace("(id NUMBER)", "(id NUMBER, note VARCHAR2(20))"));
        _host.RunScript(target, "CREATE TABLE app.orders (id NUMBER);\nCREATE VIEW app.old AS SELECT 1 x FROM dual;");
        var sourceModel = new FileContents(File.ReadAllText(_host.ModelLive(source, "schemas=APP").Value));
        var options = new GenericDeploymentOptions(Host.Options("source_schemas=APP", "target_schemas=APP").Values);

        var result = _host.Engine.GenerateScript(sourceModel, new(File.ReadAllText(_host.ModelLive(target, "schemas=APP").Value)), options, _host);

        // ORDERS is expected to be rebuilt by a DROP, which raises the single DataLoss warning;
        // dropping the view OLD raises none.
        Assert.Contains("DROP TABLE APP.ORDERS;", result.Script.Value);
        Assert.Equal("DataLoss", Assert.Single(result.Script.Warnings).Code);
        Assert.StartsWith("High: APP.ORDERS - ", result.Script.Warnings[0].Message);
        _host.RunScript(target, result.Script.Value);
        var after = _host.Compare(Host.File(sourceModel.Contents), _host.ModelLive(target, "schemas=APP"), "source_schemas=APP", "target_schemas=APP");
        // ORDERS, ORDER_SEQ and ADD_ORDER remain and are all Equal, so the view OLD is gone.
        Assert.Equal(3, after.Count);
        Assert.All(after, d => Assert.Equal("Equal", d.ComparisonStatus));
    }

    [Fact]
    public void LiveJobsStopOnABadUrlOrARefusedStatement()
    {
        Assert.Throws<FormatException>(() => _host.ModelLive("jdbc:mysql://localhost/app", "schemas=APP"));

        var url = Host.NewDatabase();
        // The second CREATE of app.first lacks OR REPLACE, so the driver refuses it with ORA-00955
        // and the script stops there.
        var e = Assert.Throws<OracleException>(() => _host.RunScript(url,
            "CREATE TABLE app.first (id NUMBER);\nCREATE TABLE app.first (id NUMBER);\nCREATE TABLE app.last (id NUMBER);"));
        Assert.StartsWith("ORA-00955", e.Message);
        // The connection is released even though a statement failed.
        Assert.Equal(0, OracleConnection.OpenSessions);
        // Only FIRST is expected, so app.last never ran; the database compared with itself gives
        // one difference.
        var left = _host.Compare(_host.ModelLive(url, "schemas=APP"), _host.ModelLive(url, "schemas=APP"), "source_schemas=APP", "target_schemas=APP");
        Assert.Equal("FIRST", Assert.Single(left).ObjectInSource!.Name);
    }
}
