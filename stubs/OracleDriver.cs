// Stand-in for the Devart Oracle driver, and for the Oracle server behind it: each database is one
// JSON file of its objects in the folder that ORACLE_STANDIN_DIR names (the system's temp folder
// when it is unset). A connection string that carries a licence key is refused, as a licence
// server's stand-in always refuses. Written from the engine's calls; the real driver is not
// available here.
using System.Data.Common;
using System.Text.Json;
using System.Text.RegularExpressions;
using RedGate.Oracle.SchemaCompare.ObjectModel;

namespace Devart.Data.Oracle
{
    public sealed class OracleException(string message) : Exception(message);

    /// <summary>A stored object; Type is its class name in the object model, such as PackageBody.</summary>
    public sealed record OracleObject(string Type, string Schema, string Name, string Definition);

    public sealed class OracleConnection(string connectionString) : IDisposable
    {
        private static int _openSessions;
        private string? _path;

        /// <summary>The server's sessions: each opened connection holds one until it is disposed.</summary>
        public static int OpenSessions => _openSessions;

        public void Open()
        {
            var settings = new DbConnectionStringBuilder { ConnectionString = connectionString };
            if (settings.ContainsKey("License Key"))
                throw new OracleException("The licence server refused the licence key.");
            if (!settings.TryGetValue("Server", out var server))
                throw new OracleException("ORA-12560: no server was given.");
            settings.TryGetValue("Port", out var port);
            var database = settings.TryGetValue("Service Name", out var service) ? service : settings.TryGetValue("Sid", out var sid) ? sid : "";
            var folder = Environment.GetEnvironmentVariable("ORACLE_STANDIN_DIR") is { Length: > 0 } dir ? dir : Path.GetTempPath();
            Directory.CreateDirectory(folder);
            _path = Path.Combine(folder, $"oracle-{server}-{port}-{database}.json");
            Interlocked.Increment(ref _openSessions);
        }

        public OracleCommand CreateCommand() => new(this);

        /// <summary>The objects that the database holds, in the order in which they were created.</summary>
        public List<OracleObject> ReadObjects()
        {
            var path = _path ?? throw new InvalidOperationException("The connection is not open.");
            return File.Exists(path) ? JsonSerializer.Deserialize<List<OracleObject>>(File.ReadAllText(path))! : [];
        }

        internal void Save(List<OracleObject> objects) => File.WriteAllText(_path!, JsonSerializer.Serialize(objects));

        public void Dispose()
        {
            if (_path != null)
                Interlocked.Decrement(ref _openSessions);
            _path = null;
        }
    }

    /// <summary>Runs one statement: CREATE [OR REPLACE] of an object, or DROP of one.</summary>
    public sealed class OracleCommand(OracleConnection connection) : IDisposable
    {
        private const string Identifier = @"(""[^""]+""|[\w$#]+)";
        private static readonly Regex Create = new(
            $@"^\s*CREATE\s+(?<replace>OR\s+REPLACE\s+)?(?<type>PACKAGE\s+BODY|\w+)\s+(?<schema>{Identifier})\.(?<name>{Identifier})(?<definition>.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Drop = new(
            $@"^\s*DROP\s+(?<type>PACKAGE\s+BODY|\w+)\s+(?<schema>{Identifier})\.(?<name>{Identifier})",
            RegexOptions.IgnoreCase);

        public string CommandText { get; set; } = "";

        public int ExecuteNonQuery()
        {
            var objects = connection.ReadObjects();
            var create = Create.Match(CommandText);
            var match = create.Success ? create : Drop.Match(CommandText);
            if (!match.Success)
                throw new OracleException("ORA-00900: invalid SQL statement");
            var type = Enum.GetNames<ObjectType>().FirstOrDefault(
                    n => n.Equals(Regex.Replace(match.Groups["type"].Value, @"\s+", ""), StringComparison.OrdinalIgnoreCase))
                ?? throw new OracleException(create.Success ? "ORA-00901: invalid CREATE command" : "ORA-00950: invalid DROP option");
            var (schema, name) = (Name(match.Groups["schema"].Value), Name(match.Groups["name"].Value));
            var index = objects.FindIndex(o => o.Type == type && o.Schema == schema && o.Name == name);
            if (create.Success && index >= 0 && !create.Groups["replace"].Success)
                throw new OracleException("ORA-00955: name is already used by an existing object");
            if (!create.Success && index < 0)
                throw new OracleException($"ORA-04043: object {schema}.{name} does not exist");

            var created = new OracleObject(type, schema, name, match.Groups["definition"].Value.TrimEnd());
            if (!create.Success)
                objects.RemoveAt(index);
            else if (index >= 0)
                objects[index] = created;
            else
                objects.Add(created);
            connection.Save(objects);
            return 0;
        }

        public void Dispose() { }

        /// <summary>Oracle folds an unquoted name to upper case and keeps a quoted one as it is.</summary>
        private static string Name(string identifier) => identifier.StartsWith('"') ? identifier.Trim('"') : identifier.ToUpperInvariant();
    }
}
