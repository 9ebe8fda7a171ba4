// Stand-in for the schema-compare engine library under this engine: object model, populators,
// snapshot serializer, ignore rules, comparison filter, comparison, scripting and batch splitting.
// Written from the engine's calls; the real library is not available here.
using System.Collections;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using Devart.Data.Oracle;
using RedGate.Legacy.ProgressTasks;
using RedGate.Oracle;
using RedGate.Oracle.BatchSplitting;
using RedGate.Oracle.Common;
using RedGate.Oracle.Common.DataSources;
using RedGate.Oracle.SchemaCompare.Actions.Warnings;
using RedGate.Oracle.SchemaCompare.Comparison;
using RedGate.Oracle.SchemaCompare.ObjectModel;
using RedGate.Oracle.SchemaCompare.ObjectModel.Population;
using RedGate.Oracle.SchemaCompare.Scripters;
using RedGate.Shared.Utils;

namespace RedGate.Oracle
{
    public enum DatabaseVersion
    {
        v12_1,
    }
}

namespace RedGate.Shared.Utils
{
    public interface ICancellable
    {
        void CancelOperation();
    }

    public class Cancellable : ICancellable
    {
        protected bool Cancelled { get; private set; }

        public void CancelOperation() => Cancelled = true;
    }
}

namespace RedGate.Shared.Utils.ExtensionMethods
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }
}

namespace RedGate.Legacy.ProgressTasks
{
    public delegate void StatusEventHandler(string status);
}

namespace RedGate.Oracle.Common
{
    public interface IDatabaseIdentifier;

    public sealed class DatabaseIdentifierManual(string host, string instance, bool isSnapshot = false) : IDatabaseIdentifier;
}

namespace RedGate.Oracle.Common.DataSources
{
    public interface IDataSource;

    public interface ILiveDataSource : IDataSource
    {
        string ConnectionString { get; }
    }

    public sealed class Permissions;

    public interface IFilteringDataSource
    {
        bool IsExcluded(string schema, string name);
    }
}

namespace RedGate.Oracle.Compare.EngineController.Shared.DataSources
{
    public sealed class SnapshotDataSource : IDataSource;

    /// <summary>
    /// Ignore rules: patterns with '*' matched against SCHEMA.NAME, case ignored. A matched object is
    /// not read into a model.
    /// </summary>
    public sealed class FilteringDataSource(params string[] rules) : IFilteringDataSource
    {
        private readonly Regex[] _rules = rules
            .Select(r => new Regex("^" + Regex.Escape(r).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase)).ToArray();

        /// <summary>One rule a line; blank lines are skipped.</summary>
        public static FilteringDataSource LoadFromDisk(string path) => new(ReadLines(path));

        /// <summary>The trimmed, non-blank lines of a rules file; the comparison filter reads its file the same way.</summary>
        internal static string[] ReadLines(string path) => File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();

        public bool IsExcluded(string schema, string name) => _rules.Any(r => r.IsMatch($"{schema}.{name}"));
    }
}

namespace RedGate.Oracle.SchemaCompare.ObjectModel
{
    public sealed class Options : IEnumerable<Option>
    {
        private readonly HashSet<Option> _set = [];

        public static Options Default => new() { [Option.IgnoreWhiteSpace] = true };

        public bool this[Option option]
        {
            get => _set.Contains(option);
            set
            {
                if (value) _set.Add(option);
                else _set.Remove(option);
            }
        }

        public IEnumerator<Option> GetEnumerator() => _set.Order().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum Option
    {
        IgnoreWhiteSpace,
        IgnoreCase,
    }

    /// <summary>The object types, in the order in which a deployment creates them.</summary>
    public enum ObjectType
    {
        Sequence, Table, Index, View, Synonym, Type, Package, PackageBody, Function, Procedure, Trigger,
    }

    public interface IDatabaseObject
    {
        string FullyQualifiedName { get; }
    }

    /// <summary>A schema object: its definition is the text that follows SCHEMA.NAME in its CREATE statement.</summary>
    public abstract class SchemaObject : IDatabaseObject
    {
        public string Schema { get; private set; } = "";
        public string Name { get; private set; } = "";
        public string Definition { get; private set; } = "";
        public string FullyQualifiedName => $"{Schema}.{Name}";
        public ObjectType ObjectType => Enum.Parse<ObjectType>(GetType().Name);

        /// <summary>The type as Oracle spells it, such as PACKAGE BODY.</summary>
        public string OracleTypeName => Regex.Replace(GetType().Name, "(?<=.)([A-Z])", " $1").ToUpperInvariant();

        /// <summary>Makes the object of the class that the type names.</summary>
        public static SchemaObject Create(string type, string schema, string name, string definition)
        {
            var objectType = Enum.Parse<ObjectType>(type);
            var o = (SchemaObject)Activator.CreateInstance(typeof(SchemaObject).Assembly.GetType($"{typeof(SchemaObject).Namespace}.{objectType}")!)!;
            (o.Schema, o.Name, o.Definition) = (schema, name, definition);
            return o;
        }
    }

    public sealed class Table : SchemaObject;
    public sealed class View : SchemaObject;
    public sealed class Index : SchemaObject;
    public sealed class Sequence : SchemaObject;
    public sealed class Synonym : SchemaObject;
    public sealed class Procedure : SchemaObject;
    public sealed class Function : SchemaObject;
    public sealed class Package : SchemaObject;
    public sealed class PackageBody : SchemaObject;
    public sealed class Trigger : SchemaObject;
    public sealed class Type : SchemaObject;

    public sealed record Dependency;

    public interface ISchemaCompareDatabase
    {
        DatabaseVersion Version { get; }
        IReadOnlyCollection<string> Schemas { get; }
        IReadOnlyList<SchemaObject> Objects { get; }
        IEnumerable<Dependency> Dependencies { get; }
    }

    public sealed class SchemaCompareDatabase(IEnumerable<string> schemas, DatabaseVersion version) : ISchemaCompareDatabase
    {
        private readonly List<SchemaObject> _objects = [];

        public DatabaseVersion Version { get; set; } = version;
        public IReadOnlyCollection<string> Schemas { get; } = schemas.ToArray();
        public IReadOnlyList<SchemaObject> Objects => _objects;
        public IEnumerable<Dependency> Dependencies => [];

        /// <summary>Adds an object of one of this database's schemas, unless the ignore rules exclude it.</summary>
        public void AddObject(IFilteringDataSource filter, string type, string schema, string name, string definition)
        {
            if (Schemas.Contains(schema) && !filter.IsExcluded(schema, name))
                _objects.Add(SchemaObject.Create(type, schema, name, definition));
        }
    }

    public interface IPopulator : IDisposable
    {
        ISchemaCompareDatabase Database { get; }
        void Populate();
        void SetDependencies(IEnumerable<Dependency> objs) { }
        void IDisposable.Dispose() { }
    }

    public interface IDependenciesPopulator
    {
        bool CanProcessDependencies { get; }
        IEnumerable<Dependency> GetDependencies(IEnumerable<string> schemas);
    }

    /// <summary>The database that a snapshot is read into.</summary>
    public sealed class SnapshotPopulator(IDataSource dataSource, IEnumerable<string> schemas, IFilteringDataSource filteringDataSource, Options options)
    {
        public SchemaCompareDatabase Database { get; } = new(schemas, DatabaseVersion.v12_1);
        public IFilteringDataSource FilteringDataSource => filteringDataSource;
        public StatusEventHandler Status { get; set; } = _ => { };
    }
}

namespace RedGate.Oracle.SchemaCompare.ObjectModel.Filter
{
    /// <summary>The comparison filter: the object types, one a line, whose differences are left out.</summary>
    public sealed class DifferenceFilter(params string[] types)
    {
        public static DifferenceFilter LoadFromDisk(string path)
        {
            var types = RedGate.Oracle.Compare.EngineController.Shared.DataSources.FilteringDataSource.ReadLines(path);
            foreach (var type in types)
                if (!Enum.GetNames<ObjectType>().Contains(type))
                    throw new InvalidDataException($"Unknown object type in comparison filter: {type}");
            return new(types);
        }

        public bool ObjectShouldBeFilteredOut(SchemaObject? o) => o != null && types.Contains(o.GetType().Name);
    }
}

namespace RedGate.Oracle.SchemaCompare.ObjectModel.Population
{
    public sealed class EmptyPopulator(string[] schemasToPopulate, IFilteringDataSource dataFilter, DatabaseVersion databaseVersion, Options options) : IPopulator
    {
        public ISchemaCompareDatabase Database { get; } = new SchemaCompareDatabase(schemasToPopulate, databaseVersion);

        public void Populate() { }
    }

    public sealed class LiveDatabaseAdapterFactory
    {
        public OracleConnection CreateConnection(string connectionString) => new(connectionString);
    }

    /// <summary>Reads the objects of the schemas to populate from a live database.</summary>
    public sealed class LivePopulator(ILiveDataSource dataSource, string[] schemasToPopulate, Options options, bool isDbaPermissions,
        bool isSettingIdentifiersRequired, IFilteringDataSource dataFilter, LiveDatabaseAdapterFactory adapterFactory) : IPopulator
    {
        private ObjectType[] _objectTypes = [];
        private readonly SchemaCompareDatabase _database = new(schemasToPopulate, DatabaseVersion.v12_1);

        public ISchemaCompareDatabase Database => _database;

        /// <summary>No object types means all of them.</summary>
        public void Initialize(params ObjectType[] objectTypes) => _objectTypes = objectTypes;

        public void Populate()
        {
            using var connection = adapterFactory.CreateConnection(dataSource.ConnectionString);
            connection.Open();
            foreach (var o in connection.ReadObjects())
                if (_objectTypes.Length == 0 || _objectTypes.Contains(Enum.Parse<ObjectType>(o.Type)))
                    _database.AddObject(dataFilter, o.Type, o.Schema, o.Name, o.Definition);
        }
    }
}

namespace RedGate.Oracle.SchemaCompare.ObjectModel.Serializer
{
    /// <summary>Writes a database as GZip-compressed JSON and reads that JSON back.</summary>
    public sealed class DatabaseSerializer : Cancellable
    {
        private sealed record SnapshotObject(string Type, string Schema, string Name, string Definition);

        private sealed record Snapshot(DatabaseVersion Version, IReadOnlyCollection<string> Schemas, SnapshotObject[] Objects);

        public void Write(Stream stream, ISchemaCompareDatabase database)
        {
            using var gzip = new GZipStream(stream, CompressionLevel.Optimal, leaveOpen: true);
            JsonSerializer.Serialize(gzip, new Snapshot(database.Version, database.Schemas,
                database.Objects.Select(o => new SnapshotObject(o.GetType().Name, o.Schema, o.Name, o.Definition)).ToArray()));
        }

        /// <summary>Reads decompressed JSON into the database: the objects of its schemas that the filter keeps.</summary>
        public void Read(Stream stream, SchemaCompareDatabase database, IFilteringDataSource filter)
        {
            var snapshot = JsonSerializer.Deserialize<Snapshot>(stream)!;
            database.Version = snapshot.Version;
            foreach (var o in snapshot.Objects)
            {
                if (Cancelled)
                    throw new OperationCanceledException();
                database.AddObject(filter, o.Type, o.Schema, o.Name, o.Definition);
            }
        }
    }
}

namespace RedGate.Oracle.SchemaCompare.Comparison
{
    public enum ComparisonStatus
    {
        Equal,
        NotEqual,
        InSourceOnly,
        InTargetOnly,
    }

    public interface ISchemaObjectDifference
    {
        SchemaObject? ObjectInSource { get; }
        SchemaObject? ObjectInTarget { get; }
        ComparisonStatus ComparisonStatus { get; }
        bool Include { get; set; }
    }

    public sealed class SchemaObjectDifference(SchemaObject? objectInSource, SchemaObject? objectInTarget, ComparisonStatus status) : ISchemaObjectDifference
    {
        public SchemaObject? ObjectInSource => objectInSource;
        public SchemaObject? ObjectInTarget => objectInTarget;
        public ComparisonStatus ComparisonStatus => status;
        public bool Include { get; set; }
    }

    /// <summary>Pairs the objects of one type and name, a source schema with the target schema that it maps to.</summary>
    public sealed class DatabaseComparison(ISchemaCompareDatabase source, ISchemaCompareDatabase target,
        Dictionary<string, string> schemaMappings, Options options) : IEnumerable<ISchemaObjectDifference>
    {
        private readonly List<ISchemaObjectDifference> _differences = [];

        public IReadOnlyDictionary<string, string> SchemaMappings => schemaMappings;

        public void Compare()
        {
            var unmatched = target.Objects.ToList();
            foreach (var s in source.Objects)
            {
                var t = unmatched.FirstOrDefault(o => o.GetType() == s.GetType() && o.Name == s.Name
                    && schemaMappings.TryGetValue(s.Schema, out var schema) && o.Schema == schema);
                unmatched.Remove(t!);
                var status = t == null ? ComparisonStatus.InSourceOnly
                    : Normalise(s.Definition).Equals(Normalise(t.Definition),
                        options[Option.IgnoreCase] ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                        ? ComparisonStatus.Equal : ComparisonStatus.NotEqual;
                _differences.Add(new SchemaObjectDifference(s, t, status));
            }
            _differences.AddRange(unmatched.Select(t => new SchemaObjectDifference(null, t, ComparisonStatus.InTargetOnly)));
            _differences.Sort((a, b) => string.CompareOrdinal(Key(a), Key(b)));
        }

        private string Normalise(string definition)
            => options[Option.IgnoreWhiteSpace] ? Regex.Replace(definition, @"\s+", " ").Trim() : definition;

        private static string Key(ISchemaObjectDifference d)
            => (d.ObjectInSource ?? d.ObjectInTarget) is { } o ? $"{o.GetType().Name} {o.FullyQualifiedName}" : "";

        public IEnumerator<ISchemaObjectDifference> GetEnumerator() => _differences.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace RedGate.Oracle.SchemaCompare.Scripters
{
    public sealed record ScriptInformation(Options Options, DatabaseVersion Version);

    public static class ObjectScripter
    {
        /// <summary>The object's CREATE statement, ended as BatchSplitter splits it.</summary>
        public static string ScriptObject(SchemaObject o, ScriptInformation information)
            => BatchSplitter.Terminate($"CREATE {o.OracleTypeName} {o.FullyQualifiedName}{o.Definition}");
    }
}

namespace RedGate.Oracle.SchemaCompare.Actions
{
    public sealed class Script(IReadOnlyList<string> statements)
    {
        /// <summary>The whole script. The stand-in writes no comments, so the flag changes nothing.</summary>
        public string GetScript(bool includeComments) => string.Join("\n\n", statements) + "\n";
    }

    /// <summary>The statements that make the target like the source, for the included differences.</summary>
    public sealed class SyncActions(DatabaseComparison comparison, LiveDatabaseAdapterFactory adapterFactory,
        StatusEventHandler? status, ICancellable? cancellable, bool transactional)
    {
        private sealed record SyncAction(bool IsDrop, SchemaObject SchemaObject);

        private List<SyncAction> _actions = [];
        private List<string> _statements = [];

        public List<Warning> Warnings { get; } = [];
        public Script Script { get; private set; } = new([]);

        /// <summary>Drops come first, in reverse creation order; creates follow, in creation order.</summary>
        public void CalculateDependencies()
        {
            foreach (var d in comparison.Where(d => d.Include))
            {
                if (d.ObjectInTarget != null && d.ComparisonStatus is ComparisonStatus.InTargetOnly or ComparisonStatus.NotEqual)
                    _actions.Add(new(true, d.ObjectInTarget));
                if (d.ObjectInSource is { } s && d.ComparisonStatus is ComparisonStatus.InSourceOnly or ComparisonStatus.NotEqual)
                    _actions.Add(new(false, SchemaObject.Create(s.GetType().Name, comparison.SchemaMappings[s.Schema], s.Name, s.Definition)));
            }
            _actions = _actions.OrderBy(a => !a.IsDrop).ThenBy(a => a.IsDrop ? -(int)a.SchemaObject.ObjectType : (int)a.SchemaObject.ObjectType).ToList();
        }

        public void FindSyncIssues()
            => Warnings.AddRange(_actions.Where(a => a.IsDrop && a.SchemaObject is Table).Select(a => new Warning(Severity.High, WarningType.DataLoss, a.SchemaObject)));

        public void PrepareActions()
            => _statements = _actions.Select(a => a.IsDrop
                ? BatchSplitter.Terminate($"DROP {a.SchemaObject.OracleTypeName} {a.SchemaObject.FullyQualifiedName}")
                : ObjectScripter.ScriptObject(a.SchemaObject, new ScriptInformation(new Options(), DatabaseVersion.v12_1))).ToList();

        public void GenerateActions() => Script = new Script(_statements);
    }
}

namespace RedGate.Oracle.SchemaCompare.Actions.Warnings
{
    public enum Severity
    {
        High,
    }

    public enum WarningType
    {
        DataLoss,
    }

    public sealed class Warning(Severity severity, WarningType warningType, SchemaObject o)
    {
        public Severity Severity => severity;
        public WarningType WarningType => warningType;

        public static string GetWarningFullyQualifiedName(Warning warning) => warning.DroppedObject.FullyQualifiedName;

        public static string GetWarningDescription(Warning warning)
            => $"the {warning.DroppedObject.OracleTypeName.ToLowerInvariant()} is dropped, and the data in it is lost";

        private SchemaObject DroppedObject => o;
    }
}

namespace RedGate.Oracle.BatchSplitting
{
    /// <summary>
    /// Splits a script into statements: a plain statement ends at a ';' that ends a line; a PL/SQL
    /// unit ends at a line that holds only '/'.
    /// </summary>
    public sealed class BatchSplitter(string script)
    {
        private static readonly Regex PlSqlUnit = new(
            @"^\s*(CREATE\s+(OR\s+REPLACE\s+)?(PROCEDURE|FUNCTION|PACKAGE|TRIGGER|TYPE)\b|BEGIN\b|DECLARE\b)", RegexOptions.IgnoreCase);

        /// <summary>Ends a statement as this splitter splits it.</summary>
        public static string Terminate(string statement) => PlSqlUnit.IsMatch(statement) ? statement + "\n/" : statement + ";";

        public IEnumerable<string> SplitScriptIntoStatements(bool keepTerminators)
        {
            var statement = "";
            foreach (var line in script.Split('\n').Select(l => l.TrimEnd('\r')))
            {
                if (statement.Length == 0 && line.Trim().Length == 0)
                    continue;
                if (line.Trim() == "/" && PlSqlUnit.IsMatch(statement))
                {
                    yield return keepTerminators ? statement + "\n/" : statement;
                    statement = "";
                    continue;
                }
                statement += (statement.Length == 0 ? "" : "\n") + line;
                if (line.TrimEnd().EndsWith(';') && !PlSqlUnit.IsMatch(statement))
                {
                    var ended = statement.TrimEnd();
                    yield return keepTerminators ? ended : ended[..^1];
                    statement = "";
                }
            }
            if (statement.Trim().Length > 0)
                yield return statement;
        }
    }
}
