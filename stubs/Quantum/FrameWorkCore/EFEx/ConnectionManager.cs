// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx), which can't be had: declared from its uses in src/.

namespace Quantum.FrameWorkCore.EFEx
{
    using global::System;
    using global::System.Data.Common;
    using global::System.Globalization;
    using global::MySqlConnector;

    /// <summary>
    /// Makes the (closed) database connections of the warehouses. Every warehouse database is
    /// MySQL or MariaDB, reached through MySqlConnector.
    /// </summary>
    public static class ConnectionManager
    {
        /// <summary>
        /// A connection to the warehouse database on server (host, or host:port) with the login;
        /// port is used when given (any number type or text), otherwise 3306.
        /// </summary>
        public static DbConnection CreateConection(string server, string database, string userId, string password,
            object databaseType, object port, string characterSet)
        {
            if (databaseType != null)
            {
                var type = Convert.ToString(databaseType, CultureInfo.InvariantCulture)?.Trim();
                if (!string.IsNullOrEmpty(type) && (type.IndexOf("oracle", StringComparison.OrdinalIgnoreCase) >= 0
                    || type.IndexOf("sqlserver", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("mssql", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    throw new NotSupportedException($"Database type '{type}' is not served; the warehouse databases are MySQL/MariaDB.");
                }
            }
            var builder = new MySqlConnectionStringBuilder
            {
                Database = database ?? string.Empty,
                UserID = userId ?? string.Empty,
                Password = password ?? string.Empty,
                CharacterSet = string.IsNullOrWhiteSpace(characterSet) ? "utf8mb4" : characterSet,
                AllowUserVariables = true,
                ConvertZeroDateTime = true,
            };
            var host = server ?? "localhost";
            uint portNumber = 3306;
            int colon = host.LastIndexOf(':');
            if (colon > 0 && uint.TryParse(host.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var hostPort))
            {
                portNumber = hostPort;
                host = host.Substring(0, colon);
            }
            if (port != null && uint.TryParse(Convert.ToString(port, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) && p > 0)
            {
                portNumber = p;
            }
            builder.Server = host;
            builder.Port = portNumber;
            return new MySqlConnection(builder.ConnectionString);
        }

        /// <summary>
        /// A connection from a connection string, or from the name of one: the environment
        /// variable ConnectionStrings__{name} (the ASP.NET Core configuration form).
        /// </summary>
        public static DbConnection CreateConection(string connectionStringOrName)
        {
            if (string.IsNullOrWhiteSpace(connectionStringOrName))
            {
                throw new ArgumentException("No connection string or name given.", nameof(connectionStringOrName));
            }
            var text = connectionStringOrName;
            if (text.IndexOf('=') < 0)
            {
                text = Environment.GetEnvironmentVariable("ConnectionStrings__" + connectionStringOrName)
                    ?? Environment.GetEnvironmentVariable("ConnectionStrings:" + connectionStringOrName);
                if (string.IsNullOrEmpty(text))
                {
                    throw new ArgumentException($"No connection string named '{connectionStringOrName}' (environment variable ConnectionStrings__{connectionStringOrName}).");
                }
            }
            return new MySqlConnection(text);
        }

        /// <summary>A new, closed connection to the same database as the given one.</summary>
        public static DbConnection Clone(DbConnection connection)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (connection is MySqlConnection my)
            {
                return my.Clone();
            }
            if (connection is ICloneable cloneable)
            {
                return (DbConnection)cloneable.Clone();
            }
            return new MySqlConnection(connection.ConnectionString);
        }
    }
}
