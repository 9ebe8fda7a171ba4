/*
 * Wraps an Oracle schema-compare object model behind the ICompareEngine API. ModelDefault and
 * ModelLive populate a database model, either empty or read from a live connection, then serialize
 * it to a binary snapshot. That snapshot is base64-encoded and stored in a JSON OracleModel.
 * Compare and GenerateScript reverse this through DeserializeSnapshot and run a
 * DatabaseComparison; its differences become either engine Difference records with scripted SQL or
 * a deployment script with warnings. ModelLive and RunScript call _licenseDevart.EnsureDone before
 * building a connection, and ToConnectionString turns a JDBC URL plus credentials into a Devart
 * connection string.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Devart.Data.Oracle;
using RedGate.Oracle;
using RedGate.Oracle.BatchSplitting;
using RedGate.Oracle.Common;
using RedGate.Oracle.Common.DataSources;
using RedGate.Oracle.SchemaCompare.Comparison;
using RedGate.Oracle.SchemaCompare.ObjectModel;
using RedGate.Oracle.SchemaCompare.ObjectModel.Population;
using RedGate.Oracle.SchemaCompare.ObjectModel.Serializer;
using RedGate.Oracle.SchemaCompare.Scripters;
using RedGate.GarvoRia.Api;
using RedGate.GarvoRia.CompareEngineApi.Engine;
using RedGate.GarvoRia.CompareEngineApi.Output;
using RedGate.GarvoRia.DomainTypes;
using RedGate.GarvoRia.DomainTypes.Options;
using RedGate.GarvoRia.EngineShared.ConnectionStrings;
using RedGate.GarvoRia.Error;
using RedGate.GarvoRia.FileSystem;
using RedGate.GarvoRia.Reporting;
using RedGate.GarvoRia.Telemetry;
using RedGate.Shared.Utils.ExtensionMethods;

namespace GarvoRia.SchemaCompareOracle;

/// <summary>
/// Minimal implementation of compare engine API
/// </summary>
/// <param name="logger"></param>
public class SchemaCompareOracle(IRgcLogger logger) : ICompareEngine
{
  /// <summary>
  /// Read only by ToConnectionString, which logs each connection string conversion through it.
  /// </summary>
  private IRgcLogger Logger { get; } = logger;
  /// <summary>
  /// Activation object for the Oracle client library; ModelLive and RunScript both call EnsureDone
  /// on it before any connection string is used.
  /// </summary>
  private readonly DoOnce _licenseDevart = new ActivateDevart();
  /// <summary>
  /// Max over the enum picks the member with the highest underlying value, so an empty model is
  /// built for the newest version the enum declares.
  /// </summary>
  private DatabaseVersion DefaultDatabaseVersion => Enum.GetValues<DatabaseVersion>().Max();

  /// <summary>
  /// Builds a model of an empty database with no connection, using the schemas, filter and engine
  /// options parsed from the generic options. The result has the same JSON shape as ModelLive, so
  /// Compare can read either.
  /// </summary>
  public ModelResult ModelDefault(
    GenericOptions options
  )
  {
    var parsedOptions = OptionsParsing.ParseModelOptions(options);

    using IPopulator populator = new EmptyPopulator(
      schemasToPopulate: parsedOptions.SchemasToPopulate,
      dataFilter: parsedOptions.Filter,
      databaseVersion: DefaultDatabaseVersion,
      options: parsedOptions.Options);

    // Populate must run before populator.Database is serialized below, since the serializer writes
    // whatever the populator holds at that point.
    populator.Populate();

    var serializer = new DatabaseSerializer();
    var stream = new MemoryStream();
    serializer.Write(stream, populator.Database);

    // The serializer writes binary data, so it is base64-encoded to fit in a JSON string;
    // DeserializeSnapshot decodes it with Convert.FromBase64String.
    var base64DatabaseSnapshot = Convert.ToBase64String(stream.ToArray());

    // Produces JSON such as {"database-engine":"oracle","Snapshot":"<base64>"}; Snapshot has no
    // JsonPropertyName, so its C# name is used as the key.
    return new(
      FileContents: new(
        JsonSerializer.Serialize(
          new OracleModel(
            DatabaseEngine: "oracle",
            Snapshot: base64DatabaseSnapshot)
        )),
      FurData: GetFurDataForDatabase()
    );
  }


  /// <summary>
  /// Returns the file text unchanged; the contents are not parsed here and the options are not
  /// read, so a malformed model only fails later in DeserializeSnapshot.
  /// </summary>
  public FileContents ModelFile(
    ExistingFilePath filePath,
    GenericOptions options
  )
  {
    string modelContent = File.ReadAllText(filePath.Value);
    return new(modelContent);
  }

  /// <summary>
  /// All work runs synchronously and the finished result is wrapped in Task.FromResult, so the
  /// caller is blocked for the whole population.
  /// </summary>
  public Task<ModelResult> ModelLive(
    ConnectionInfo connectionInfo,
    GenericModelLiveOptions options,
    IRgcProgressReporter progress
  )
  {
    _licenseDevart.EnsureDone();


    // A null username becomes an empty user id here, while ToConnectionString keeps whatever user
    // the JDBC URL already carries.
    var liveDataSource = new LiveDataSource(
      ToConnectionString(connectionInfo.JdbcUrl, connectionInfo.Username, connectionInfo.Password),
      connectionInfo.Username ?? "");

    OptionsParsing.ModelOptions parsedOptions = OptionsParsing.ParseModelOptions(options.AsGenericOptions());


    var adapterFactory = new LiveDatabaseAdapterFactory();

    // The return sits inside the using block, so the populator is disposed only after its Database
    // has been serialized into the result.
    using (var populator = new LivePopulator(
             dataSource: liveDataSource,
             schemasToPopulate: parsedOptions.SchemasToPopulate,
             options: parsedOptions.Options,
             isDbaPermissions: false,
             isSettingIdentifiersRequired: true,
             dataFilter: parsedOptions.Filter,
             adapterFactory: adapterFactory))
    {
      populator.Initialize(Array.Empty<ObjectType>());
      // ReSharper disable once MethodHasAsyncOverload
      populator.Populate();

      // Same serialization steps as ModelDefault; keep the two in step, because
      // DeserializeSnapshot expects exactly this encoding.
      var serializer = new DatabaseSerializer();
      var stream = new MemoryStream();
      serializer.Write(stream, populator.Database);

      var base64DatabaseSnapshot = Convert.ToBase64String(stream.ToArray());

      return Task.FromResult(new ModelResult(
        FileContents: new(
          JsonSerializer.Serialize(
            new OracleModel(
              DatabaseEngine: "oracle",
              Snapshot: base64DatabaseSnapshot)
          )),
        FurData: GetFurDataForDatabase()));
    }
  }

  public ModelResult ModelFolder(
    ExistingFolderPath sourceFolder,
    GenericOptions options,
    IRgcProgressReporter progress
  )
  {
    // Every call throws; GetMetadata does not list this operation.
    throw new RgcException(ErrorCode.Unknown, SensitiveString.KnownSafe("model-folder command is not supported for Schema Compare for Oracle"));
  }


  /// <summary>
  /// Wire format of a model file: the engine tag is written under "database-engine" and the base64
  /// snapshot under "Snapshot".
  /// </summary>
  private record OracleModel(
    [property: JsonPropertyName("database-engine")]
    string DatabaseEngine,
    string Snapshot);

  /// <summary>
  /// Source and target are each populated only for their own side of the schema mapping. The
  /// comparison then pairs them through that same mapping.
  /// </summary>
  public ComparisonResult Compare(
    ExistingFilePath sourceFile,
    ExistingFilePath targetFile,
    GenericOptions options,
    IRgcProgressReporter progress
  )
  {
    var parsedOptions = OptionsParsing.ParseComparisonOptions(options);

    // Keys are the source schema names and Values the mapped target names. A mapping {A: B} loads
    // schema A from the source snapshot and schema B from the target.
    var sourceSchemas = parsedOptions.SchemaMapping.Keys;
    var targetSchemas = parsedOptions.SchemaMapping.Values;

    var sourceContents = File.ReadAllText(sourceFile.Value);
    var source = DeserializeSnapshot(parsedOptions.Options, sourceContents, sourceSchemas);

    var targetContents = File.ReadAllText(targetFile.Value);
    var target = DeserializeSnapshot(parsedOptions.Options, targetContents, targetSchemas);

    var comparison = new DatabaseComparison(
      source,
      target,
      schemaMappings: parsedOptions.SchemaMapping,
      options: parsedOptions.Options);

    // Compare must finish before the comparison is enumerated below, since the query reads its
    // results.
    comparison.Compare();

    // Both sides carry the same engine-name entry, so the prefixes are what keep the two sets of
    // keys distinct when they are combined.
    var sourceFur = FurSupport.ApplyPrefixToFurData("source", GetFurDataForDatabase());
    var targetFur = FurSupport.ApplyPrefixToFurData("target", GetFurDataForDatabase());

    // The filter checks the source object when there is one, otherwise the target object. Equal
    // objects are kept too, because ConvertDifference maps Equal to DifferenceType.Equal.
    return new(
      [..
        from o in comparison
        where !parsedOptions.Filter.ObjectShouldBeFilteredOut(o.ObjectInSource ?? o.ObjectInTarget)
        select ConvertDifference(parsedOptions.Options, o)
      ],
      FurSupport.CombineFurData(sourceFur, targetFur));
  }

  /// <summary>
  /// Works from model contents rather than file paths, and reads the schema mapping and engine
  /// options from the deployment options.
  /// </summary>
  public ScriptGenerationResult GenerateScript(
    FileContents sourceModel,
    FileContents targetModel,
    GenericDeploymentOptions options,
    IRgcProgressReporter progress
  )
  {
    var parsedOptions = OptionsParsing.ParseComparisonOptions(options);

    var source = DeserializeSnapshot(parsedOptions.Options, sourceModel.Contents, parsedOptions.SchemaMapping.Keys);
    var target = DeserializeSnapshot(parsedOptions.Options, targetModel.Contents, parsedOptions.SchemaMapping.Values);

    var comparison = new DatabaseComparison(
      source,
      target,
      schemaMappings: parsedOptions.SchemaMapping,
      options: parsedOptions.Options);

    comparison.Compare();
    // Every difference, including equal ones, is marked for inclusion, so the script covers the
    // whole comparison.
    comparison.ForEach(x =>
    {
      x.Include = true;
    });
    var adapterFactory = new LiveDatabaseAdapterFactory();
    var actions = new RedGate.Oracle.SchemaCompare.Actions.SyncActions(
      comparison,
      adapterFactory,
      null,
      null,
      false);

    // The action steps run in this fixed sequence, and the script and warnings are read only after
    // GenerateActions has run.
    actions.CalculateDependencies();
    actions.FindSyncIssues();
    actions.PrepareActions();
    actions.GenerateActions();
    var content = actions.Script.GetScript(false);
    
    var warnings = actions.Warnings.Select(FormatWarning).ToArray();

    // Same prefixed fur data as Compare, attached to the generated script.
    var sourceFur = FurSupport.ApplyPrefixToFurData("source", GetFurDataForDatabase());
    var targetFur = FurSupport.ApplyPrefixToFurData("target", GetFurDataForDatabase());

    return new(
      new(
        Value: content,
        Warnings: warnings),
      FurSupport.CombineFurData(sourceFur, targetFur));
  }

  /// <summary>
  /// Builds messages of the form "&lt;Severity&gt;: &lt;qualified name&gt; - &lt;description&gt;",
  /// using the warning type name as the identifier.
  /// </summary>
  private static DeploymentWarning FormatWarning(RedGate.Oracle.SchemaCompare.Actions.Warnings.Warning warning)
  {
    string warningFullyQualifiedName = RedGate.Oracle.SchemaCompare.Actions.Warnings.Warning.GetWarningFullyQualifiedName(warning);
    string message = $"{warning.Severity}: {warningFullyQualifiedName} - {RedGate.Oracle.SchemaCompare.Actions.Warnings.Warning.GetWarningDescription(warning)}";
    // Schema Compare Oracle does not (yet) report correctness category.
    return new(warning.WarningType.ToString(), message, 0);
  }

  public ScriptCollection GenerateFolder(
    FileContents sourceModel,
    GenericOptions options,
    IRgcProgressReporter progress
  )
  {
    throw new RgcException(ErrorCode.Unknown, SensitiveString.KnownSafe("Generate folder operation is not supported for Schema Compare for Oracle"));
  }

  public ScriptCollection GenerateGoalFolder(
    FileContents sourceModel,
    FileContents targetModel,
    GenericDeploymentOptions options,
    IRgcProgressReporter progress
  )
  {
    throw new RgcException(ErrorCode.Unknown, SensitiveString.KnownSafe("Generate goal folder operation is not supported for Schema Compare for Oracle"));
  }

  /// <summary>
  /// Statements run one by one on a single open connection with no surrounding transaction. If
  /// ExecuteNonQuery throws, the loop stops there: earlier statements stay applied, and the using
  /// disposes the connection.
  /// </summary>
  public Task<FurData> RunScript(
    ConnectionInfo target,
    ScriptFile sql,
    GenericOptions options,
    IRgcProgressReporter progress
  )
  {
    _licenseDevart.EnsureDone();
    using var con = new OracleConnection(ToConnectionString(target.JdbcUrl, target.Username, target.Password));
    con.Open();
    // The splitter breaks the script into separate statements, so each command below runs exactly
    // one of them.
    var batchSplitter = new BatchSplitter(sql.ScriptContents);
    var batches = batchSplitter.SplitScriptIntoStatements(false);
    foreach (var batch in batches)
    {
      using var cmd = con.CreateCommand();
      cmd.CommandText = batch;
      cmd.ExecuteNonQuery();
    }

    return Task.FromResult(FurData.None);
  }

  /// <summary>
  /// Object type names here are compared against runtime type names, which is why ConvertDifference
  /// uses GetType().Name. "UserPrivileges`1" is how .NET names a generic type with one type
  /// parameter.
  /// </summary>
  public EngineMetadata GetMetadata()
  {
    ObjectTypeMetadata[] supportedObjectTypes =
    [
      new(
        Name: "CheckConstraint",
        DisplayName: "Check constraint",
        DisplayNamePlural: "Check constraints"),
      new(
        Name: "Cluster",
        DisplayName: "Cluster",
        DisplayNamePlural: "Clusters"),
      new(
        Name: "Column",
        DisplayName: "Column",
        DisplayNamePlural: "Columns"),
      new(
        Name: "DatabaseLink",
        DisplayName: "Database link",
        DisplayNamePlural: "Database links"),
      new(
        Name: "ForeignKeyConstraint",
        DisplayName: "Foreign key constraint",
        DisplayNamePlural: "Foreign key constraints"),
      new(
        Name: "Function",
        DisplayName: "Function",
        DisplayNamePlural: "Functions"),
      new(
        Name: "IlmPolicy",
        DisplayName: "ILM policy",
        DisplayNamePlural: "ILM policies"),
      new(
        Name: "Index",
        DisplayName: "Index",
        DisplayNamePlural: "Indexes"),
      new(
        Name: "IndexConstraint",
        DisplayName: "Index constraint",
        DisplayNamePlural: "Index constraints"),
      new(
        Name: "Indextype",
        DisplayName: "Index type",
        DisplayNamePlural: "Index types"),
      new(
        Name: "Job",
        DisplayName: "Job",
        DisplayNamePlural: "Jobs"),
      new(
        Name: "LogGroup",
        DisplayName: "Log group",
        DisplayNamePlural: "Log groups"),
      new(
        Name: "MaterializedView",
        DisplayName: "Materialized view",
        DisplayNamePlural: "Materialized views"),
      new(
        Name: "MaterializedViewLog",
        DisplayName: "Materialized view log",
        DisplayNamePlural: "Materialized view logs"),
      new(
        Name: "NestedTable",
        DisplayName: "Nested table",
        DisplayNamePlural: "Nested tables"),
      new(
        Name: "Operator",
        DisplayName: "Operator",
        DisplayNamePlural: "Operators"),
      new(
        Name: "Package",
        DisplayName: "Package",
        DisplayNamePlural: "Packages"),
      new(
        Name: "PackageBody",
        DisplayName: "Package body",
        DisplayNamePlural: "Package bodies"),
      new(
        Name: "PeriodFor",
        DisplayName: "Period for",
        DisplayNamePlural: "Periods for"),
      new(
        Name: "Procedure",
        DisplayName: "Procedure",
        DisplayNamePlural: "Procedures"),
      new(
        Name: "PublicSynonym",
        DisplayName: "Public synonym",
        DisplayNamePlural: "Public synonyms"),
      new(
        Name: "Queue",
        DisplayName: "Queue",
        DisplayNamePlural: "Queues"),
      new(
        Name: "QueueTable",
        DisplayName: "Queue table",
        DisplayNamePlural: "Queue tables"),
      new(
        Name: "Role",
        DisplayName: "Role",
        DisplayNamePlural: "Roles"),
      new(
        Name: "Schedule",
        DisplayName: "Schedule",
        DisplayNamePlural: "Schedules"),
      new(
        Name: "Sequence",
        DisplayName: "Sequence",
        DisplayNamePlural: "Sequences"),
      new(
        Name: "Synonym",
        DisplayName: "Synonym",
        DisplayNamePlural: "Synonyms"),
      new(
        Name: "Table",
        DisplayName: "Table",
        DisplayNamePlural: "Tables"),
      new(
        Name: "Transformation",
        DisplayName: "Transformation",
        DisplayNamePlural: "Transformations"),
      new(
        Name: "Trigger",
        DisplayName: "Trigger",
        DisplayNamePlural: "Triggers"),
      new(
        Name: "Type",
        DisplayName: "Type",
        DisplayNamePlural: "Types"),
      new(
        Name: "User",
        DisplayName: "User",
        DisplayNamePlural: "Users",
        IsCategoryObject: true),
      new(
        Name: "UserObjectPrivileges",
        DisplayName: "User object privileges",
        DisplayNamePlural: "User object privileges"),
      new(
        Name: "UserPrivileges`1",
        DisplayName: "User privileges",
        DisplayNamePlural: "User privileges"),
      new(
        Name: "View",
        DisplayName: "View",
        DisplayNamePlural: "Views"),
      new(
        Name: "ViewConstraint",
        DisplayName: "View constraint",
        DisplayNamePlural: "View constraints"),
    ];

    // Lists which parsed options each command accepts. Print and GenerateScript take none of these
    // options.
    OptionsPerCommand optionsPerCommand = new(
      ModelDefault:
      [
        OptionsParsing.SchemasOption.Metadata,
        OptionsParsing.EngineOptionsOption.Metadata,
        OptionsParsing.PreFilterOption.Metadata,
      ],
      Compare:
      [
        OptionsParsing.SourceSchemasOption.Metadata,
        OptionsParsing.TargetSchemasOption.Metadata,
        OptionsParsing.EngineOptionsOption.Metadata,
        OptionsParsing.PostFilterOption.Metadata,
      ],
      Print:
      [
      ],
      GenerateScript:
      [
      ]);

    // Only ModelLive and Compare are advertised, even though more ICompareEngine methods have
    // bodies.
    return new(
      Commands:
      SupportedOperations.ModelLive |
      SupportedOperations.Compare,
      SupportedObjects:
      supportedObjectTypes,
      Options:
      optionsPerCommand);
  }

  /// <summary>
  /// Parses the JDBC thin URL into a connection model and overrides its user and password only when
  /// they are given. It then converts the model to Devart form and renders it, and each stage
  /// throws if its conversion reports errors.
  /// </summary>
  internal string ToConnectionString(
    string jdbcUrl,
    string? username,
    string? password)
  {
    var jdbcConverter = new RedGate.ConnectionStringConverter.StringConverters.Oracle.JdbcOracleThinConnectionStringConverter();
    var modelConverter = new RedGate.ConnectionStringConverter.ModelConverters.Oracle.DevartOracleToJdbcOracleConverter();
    var devartConverter = new RedGate.ConnectionStringConverter.StringConverters.Oracle.DevartOracleConnectionStringConverter();
    var source = jdbcConverter.FromConnectionString(jdbcUrl).ResultOrThrowIfErrors();
    // Null credentials leave the values parsed from the URL in place. For example, a URL carrying
    // user "scott" with a null username still connects as scott.
    if (username != null)
      source.User = username;
    if (password != null)
      source.Password = password;
    var result = modelConverter.Convert(source).ResultOrThrowIfErrors();
    // A client id already set by the conversion is kept; the default is applied only when it is
    // null.
    result.ClientId ??= "Example Client";
    var devartConnectionString = devartConverter.ToConnectionString(result).ResultOrThrowIfErrors();
    // Both strings are wrapped with SensitiveString.Unsafe, as the Devart string can contain the
    // password set above.
    ConnectionStringConversionLogging.LogConnectionStringConversion(Logger, sourceConnectionString: SensitiveString.Unsafe(jdbcUrl), targetConnectionString: SensitiveString.Unsafe(devartConnectionString));
    return devartConnectionString;
  }

  /// <summary>
  /// Returns a fresh dictionary on every call, so the prefixing in Compare and GenerateScript never
  /// shares state between the two sides.
  /// </summary>
  private static FurData GetFurDataForDatabase()
    => new(new Dictionary<string, string>
      {
        ["engine-name"] = "oracle",
      });

  private static Difference ConvertDifference(
    Options options,
    ISchemaObjectDifference schemaObjectDifference)
  {
    // The type comes from the runtime type of whichever object exists. It is null only when
    // neither side has an object.
    var objectType = (schemaObjectDifference.ObjectInSource ?? schemaObjectDifference.ObjectInTarget)?.GetType().Name;
    var sourceFullyQualifiedName = (schemaObjectDifference.ObjectInSource as IDatabaseObject)?.FullyQualifiedName;
    var targetFullyQualifiedName = (schemaObjectDifference.ObjectInTarget as IDatabaseObject)?.FullyQualifiedName;

    // The id is built from both qualified names and the type, so an object present on one side
    // only still gets an id from the other.
    var differenceId = RedGate.GarvoRia.EngineShared.Comparison.DifferenceIdChooser.GenerateId(sourceFullyQualifiedName, targetFullyQualifiedName, objectType);
    // An object only in the source becomes an Addition and one only in the target a Deletion. Any
    // other status throws.
    var differenceType = schemaObjectDifference.ComparisonStatus switch
    {
      ComparisonStatus.InSourceOnly => DifferenceType.Addition,
      ComparisonStatus.NotEqual => DifferenceType.Modification,
      ComparisonStatus.Equal => DifferenceType.Equal,
      ComparisonStatus.InTargetOnly => DifferenceType.Deletion,
      _ => throw RgcAssertions.UnhandledException(SensitiveString.KnownSafe("Unsupported comparison status"))
    };

    ObjectWithSql? objectInSource = null;
    ObjectWithSql? objectInTarget = null;

    if (schemaObjectDifference.ObjectInSource is { } sourceObject)
    {
      // Objects are always scripted for DatabaseVersion.v12_1, whatever version the snapshot or
      // DefaultDatabaseVersion names.
      var sql = ObjectScripter.ScriptObject(sourceObject, new ScriptInformation(options, DatabaseVersion.v12_1)).ToString();

      objectInSource = new(
        ObjectType: sourceObject.GetType().Name,
        Name: sourceObject.Name,
        SchemaName: sourceObject.Schema,
        Sql: sql
      );
    }

    if (schemaObjectDifference.ObjectInTarget is { } targetObject)
    {
      var sql = ObjectScripter.ScriptObject(targetObject, new ScriptInformation(options, DatabaseVersion.v12_1)).ToString();

      objectInTarget = new(
        ObjectType: targetObject.GetType().Name,
        Name: targetObject.Name,
        SchemaName: targetObject.Schema,
        Sql: sql
      );
    }

    return new(
      DifferenceId: differenceId,
      ComparisonStatus: differenceType.ToString(),
      ObjectInSource: objectInSource,
      ObjectInTarget: objectInTarget
    );
  }

  /// <summary>
  /// Reads the JSON written by ModelDefault or ModelLive and decodes the base64 snapshot. It then
  /// repopulates a database limited to the given schemas; invalid base64 makes
  /// Convert.FromBase64String throw a FormatException.
  /// </summary>
  private static ISchemaCompareDatabase DeserializeSnapshot(
    Options options,
    string fileContents,
    IReadOnlyCollection<string> schemas
  )
  {
    // This is the reverse of the code in ModelLive above
    var model = JsonSerializer.Deserialize<OracleModel>(fileContents)!;
    var stream = new MemoryStream(Convert.FromBase64String(model.Snapshot));
    var dataSource = new SnapshotStreamDataSource(stream, schemas);
    // Compare reads whole snapshots, so no ignore rules apply here; the version comes from the
    // snapshot stream itself.
    IPopulator populator = SnapshotStreamPopulator.Create(
      dataSource,
      schemas,
      new RedGate.Oracle.Compare.EngineController.Shared.DataSources.FilteringDataSource(),
      options);
    // Populate fills populator.Database, which is returned as the comparison input for this side.
    populator.Populate();

    return populator.Database;
  }

  /// <summary>
  /// Minimal live data source handing LivePopulator a connection string and user id.
  /// </summary>
  internal sealed class LiveDataSource : ILiveDataSource
  {
    public LiveDataSource(string connectionString, string userId)
    {
      ConnectionString = connectionString;
      UserId = userId;
    }

    /// <summary>
    /// Returns fixed literal host and instance strings, whatever the connection string says.
    /// </summary>
    public IDatabaseIdentifier GetDatabaseIdentifier()
      => new DatabaseIdentifierManual(host: "host", instance: "instance");

    public string ConnectionString { get; }

    public string UserId { get; }

    /// <summary>
    /// Always null; ModelLive also passes isDbaPermissions: false, so population runs without DBA
    /// permission details.
    /// </summary>
    public Permissions? PermissionsDba => null;
  }
}
