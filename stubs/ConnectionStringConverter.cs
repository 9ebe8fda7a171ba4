// Stand-in for the connection-string converter: JDBC Oracle thin URLs to Devart Oracle connection
// strings. Written from the engine's calls; the real converter is not available here.
using System.Data.Common;
using System.Text.RegularExpressions;
using RedGate.ConnectionStringConverter.Models.Oracle;

namespace RedGate.ConnectionStringConverter.Models.Oracle
{
    /// <summary>A converted value, or the errors that stopped the conversion.</summary>
    public sealed record ConversionResult<T>(T? Value, IReadOnlyList<string> Errors) where T : class
    {
        public T ResultOrThrowIfErrors() => Errors.Count == 0 && Value != null
            ? Value
            : throw new FormatException($"Connection string conversion failed: {string.Join("; ", Errors)}");
    }

    public sealed record JdbcOracleThinModel(string Host, string Port, string? Sid, string? ServiceName)
    {
        public string? User { get; set; }
        public string? Password { get; set; }
    }

    public sealed record DevartOracleModel(string Server, string Port, string? Sid, string? ServiceName, string? User, string? Password)
    {
        public string? ClientId { get; set; }
    }
}

namespace RedGate.ConnectionStringConverter.StringConverters.Oracle
{
    public sealed class JdbcOracleThinConnectionStringConverter
    {
        private static readonly Regex Url = new(
            @"^jdbc:oracle:thin:(?:(?<user>[^/@]*)/(?<password>[^@]*))?@(?://(?<host>[^:/]+):(?<port>\d+)/(?<service>.+)|(?<host>[^:/]+):(?<port>\d+):(?<sid>.+))$",
            RegexOptions.IgnoreCase);

        /// <summary>Reads jdbc:oracle:thin:[user/password]@host:port:SID or @//host:port/service.</summary>
        public ConversionResult<JdbcOracleThinModel> FromConnectionString(string jdbcUrl)
        {
            var m = Url.Match(jdbcUrl);
            if (!m.Success)
                return new(null, ["Not a JDBC Oracle thin URL: expected jdbc:oracle:thin:@host:port:SID or jdbc:oracle:thin:@//host:port/service"]);
            string? Group(string name) => m.Groups[name].Success ? m.Groups[name].Value : null;
            return new(new(Group("host")!, Group("port")!, Group("sid"), Group("service")) { User = Group("user"), Password = Group("password") }, []);
        }
    }

    public sealed class DevartOracleConnectionStringConverter
    {
        /// <summary>Writes the model as a key=value;... connection string.</summary>
        public ConversionResult<string> ToConnectionString(DevartOracleModel model)
        {
            var builder = new DbConnectionStringBuilder { ["Direct"] = "True", ["Server"] = model.Server, ["Port"] = model.Port };
            foreach (var (key, value) in new[] { ("Sid", model.Sid), ("Service Name", model.ServiceName), ("User Id", model.User),
                         ("Password", model.Password), ("Client Id", model.ClientId) })
                if (value != null)
                    builder[key] = value;
            return new(builder.ConnectionString, []);
        }
    }
}

namespace RedGate.ConnectionStringConverter.ModelConverters.Oracle
{
    public sealed class DevartOracleToJdbcOracleConverter
    {
        public ConversionResult<DevartOracleModel> Convert(JdbcOracleThinModel jdbc)
            => new(new(jdbc.Host, jdbc.Port, jdbc.Sid, jdbc.ServiceName, jdbc.User, jdbc.Password), []);
    }
}
