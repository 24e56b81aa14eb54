// Stand-in for SQL Server Compact's ADO.NET provider (System.Data.SqlServerCe), which no registry
// serves for this platform. Each class hands its work on to SQLite through Mono.Data.Sqlite: the
// connection string's Data Source names the file and its other parts are ignored, and the SQL that
// the callers give is passed on unchanged. Only the members that the library calls are here.
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public enum RepairOption
    {
        RecoverCorruptedRows
    }

    public class SqlCeException : DbException
    {
        public SqlCeException(SqliteException inner) : base(inner.Message, inner)
        {
            NativeError = (int)inner.ErrorCode;
        }

        public int NativeError { get; private set; }

        internal static T Run<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (SqliteException e)
            {
                throw new SqlCeException(e);
            }
        }
    }

    public class SqlCeConnection : IDisposable
    {
        internal SqliteConnection Sqlite;

        public SqlCeConnection()
        {
        }

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; set; }

        public ConnectionState State
        {
            get { return Sqlite == null ? ConnectionState.Closed : Sqlite.State; }
        }

        /// <summary>
        /// The file named by Data Source; SQLite opens it natively, where MONO_IOMAP does not
        /// reach, so backslashes become the platform's separator.
        /// </summary>
        internal static string FileName(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            return ((string)builder["Data Source"]).Trim().Replace('\\', Path.DirectorySeparatorChar);
        }

        public void Open()
        {
            Close();
            // Like SQL Server Compact, opening a missing file fails instead of creating it.
            var builder = new SqliteConnectionStringBuilder { DataSource = FileName(ConnectionString), FailIfMissing = true };
            Sqlite = new SqliteConnection(builder.ConnectionString);
            SqlCeException.Run(() => { Sqlite.Open(); return 0; });
        }

        public void Close()
        {
            if (Sqlite != null)
            {
                Sqlite.Dispose();
                Sqlite = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        public SqlCeTransaction BeginTransaction()
        {
            return new SqlCeTransaction(SqlCeException.Run(() => Sqlite.BeginTransaction()));
        }
    }

    public class SqlCeTransaction
    {
        internal readonly SqliteTransaction Sqlite;

        internal SqlCeTransaction(SqliteTransaction sqlite)
        {
            Sqlite = sqlite;
        }

        public void Commit()
        {
            SqlCeException.Run(() => { Sqlite.Commit(); return 0; });
        }

        public void Rollback()
        {
            SqlCeException.Run(() => { Sqlite.Rollback(); return 0; });
        }
    }

    public class SqlCeParameterCollection
    {
        private readonly SqliteCommand command;

        internal SqlCeParameterCollection(SqliteCommand command)
        {
            this.command = command;
        }

        /// <summary>
        /// SQLite stores each value with the type it has, so the SQL Server type is not needed.
        /// </summary>
        public DbParameter Add(string parameterName, SqlDbType type)
        {
            var parameter = new SqliteParameter(parameterName);
            command.Parameters.Add(parameter);
            return parameter;
        }
    }

    public class SqlCeCommand : IDisposable
    {
        private readonly SqliteCommand command = new SqliteCommand();

        public SqlCeCommand()
        {
            Parameters = new SqlCeParameterCollection(command);
        }

        public SqlCeCommand(string commandText, SqlCeConnection connection) : this()
        {
            CommandText = commandText;
            Connection = connection;
        }

        public string CommandText
        {
            get { return command.CommandText; }
            set { command.CommandText = value; }
        }

        public CommandType CommandType
        {
            get { return command.CommandType; }
            set { command.CommandType = value; }
        }

        public SqlCeConnection Connection { get; set; }

        public SqlCeTransaction Transaction
        {
            set { command.Transaction = value.Sqlite; }
        }

        public SqlCeParameterCollection Parameters { get; private set; }

        private SqliteCommand Prepared()
        {
            command.Connection = Connection.Sqlite;
            return command;
        }

        public int ExecuteNonQuery()
        {
            return SqlCeException.Run(() => Prepared().ExecuteNonQuery());
        }

        public object ExecuteScalar()
        {
            return SqlCeException.Run(() => Prepared().ExecuteScalar());
        }

        public SqlCeDataReader ExecuteReader()
        {
            return new SqlCeDataReader(SqlCeException.Run(() => Prepared().ExecuteReader()));
        }

        public void Dispose()
        {
            command.Dispose();
        }
    }

    public class SqlCeDataReader : IDisposable
    {
        private readonly SqliteDataReader reader;

        internal SqlCeDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public bool Read()
        {
            return SqlCeException.Run(() => reader.Read());
        }

        /// <summary>The column's value by name, matched without regard to case.</summary>
        public object this[string name]
        {
            get { return reader[name]; }
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }

    public class SqlCeEngine : IDisposable
    {
        private readonly string connectionString;

        public SqlCeEngine(string connectionString)
        {
            this.connectionString = connectionString;
        }

        private static object Execute(string connectionString, string sql)
        {
            using (var connection = new SqlCeConnection(connectionString))
            using (var command = new SqlCeCommand(sql, connection))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        /// <summary>Creates an empty database file.</summary>
        public void CreateDatabase()
        {
            SqliteConnection.CreateFile(SqlCeConnection.FileName(connectionString));
        }

        /// <summary>Rebuilds the file from the rows that can still be read.</summary>
        public void Repair(string connectionString, RepairOption option)
        {
            Execute(connectionString ?? this.connectionString, "VACUUM");
        }

        public bool Verify()
        {
            return "ok".Equals(Execute(connectionString, "PRAGMA integrity_check"));
        }

        /// <summary>Compacts the database and, where the destination names another file, copies it there.</summary>
        public void Compact(string destinationConnectionString)
        {
            Execute(connectionString, "VACUUM");
            string source = Path.GetFullPath(SqlCeConnection.FileName(connectionString));
            string destination = Path.GetFullPath(SqlCeConnection.FileName(destinationConnectionString ?? connectionString));
            if (source != destination)
            {
                File.Copy(source, destination, true);
            }
        }

        public void Dispose()
        {
        }
    }
}
