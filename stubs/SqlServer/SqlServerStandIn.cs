// STAND-IN for Microsoft SQL Server, which cannot run here. It is not the project's code.
// An ADO.NET provider registered under the invariant name "System.Data.SqlClient" (call Register()).
// Each database is a SQLite file "<name>.sqlite" in the folder that the connection string's
// "Data Source" names; "Initial Catalog" is the current database. BatchRunner runs the T-SQL.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class SqlServerFactory : DbProviderFactory
    {
        public static readonly SqlServerFactory Instance = new SqlServerFactory();

        /// <summary>Registers this stand-in as the "System.Data.SqlClient" provider.</summary>
        public static void Register()
        {
            DbProviderFactories.RegisterFactory("System.Data.SqlClient", Instance);
        }

        public override DbConnection CreateConnection() { return new StandInConnection(); }
        public override DbCommand CreateCommand() { return new StandInCommand(); }
        /// <summary>
        /// Parameters are SqliteParameter objects here, not the SqlParameter that SqlClient's
        /// factory creates.
        /// </summary>
        public override DbParameter CreateParameter() { return new SqliteParameter(); }
        public override DbDataAdapter CreateDataAdapter() { return new StandInDataAdapter(); }
    }

    /// <summary>The error SQL Server would report.</summary>
    public sealed class StandInSqlException : DbException
    {
        public StandInSqlException(string message, Exception inner = null) : base(message, inner) { }
    }

    public sealed class StandInConnection : DbConnection
    {
        private string connectionString = "";
        private string folder = ".";
        private string database = "master";
        private ConnectionState state = ConnectionState.Closed;
        private readonly HashSet<string> attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal SqliteConnection Sqlite;
        internal SqliteTransaction SqliteTx;
        internal StandInTransaction PendingTx;

        public override string ConnectionString
        {
            get { return connectionString; }
            set
            {
                connectionString = value ?? "";
                DbConnectionStringBuilder b = new DbConnectionStringBuilder { ConnectionString = connectionString };
                folder = Get(b, "Data Source") ?? Get(b, "Server") ?? ".";
                database = Get(b, "Initial Catalog") ?? Get(b, "Database") ?? "master";
            }
        }

        private static string Get(DbConnectionStringBuilder b, string key)
        {
            object v;
            return b.TryGetValue(key, out v) ? v.ToString() : null;
        }

        public override string Database { get { return database; } }
        public override string DataSource { get { return folder; } }
        /// <summary>
        /// A fixed text, whatever database is open, unlike SqlClient, which reports the server's
        /// own version.
        /// </summary>
        public override string ServerVersion { get { return "11.00 (SQLite stand-in)"; } }
        public override ConnectionState State { get { return state; } }
        /// <summary>
        /// Only the name is stored: an unknown database gives no error here, unlike SqlClient,
        /// which throws for an unknown database or a closed connection.
        /// </summary>
        public override void ChangeDatabase(string databaseName) { database = databaseName; }

        /// <summary>
        /// Open on an already open connection does not throw here as in SqlClient, and a missing
        /// Initial Catalog database is not checked until a statement attaches it.
        /// </summary>
        public override void Open()
        {
            Directory.CreateDirectory(folder);
            Sqlite = new SqliteConnection("Data Source=:memory:;Pooling=False");
            Sqlite.Open();
            SqlFunctions.Register(Sqlite);
            state = ConnectionState.Open;
        }

        public override void Close()
        {
            if (Sqlite != null) Sqlite.Dispose();
            Sqlite = null;
            SqliteTx = null;
            attached.Clear();
            state = ConnectionState.Closed;
        }

        /// <summary>
        /// The isolation level is ignored, and a second call replaces the pending transaction,
        /// where SqlClient throws because it does not support parallel transactions.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            PendingTx = new StandInTransaction(this);
            return PendingTx;
        }

        protected override DbCommand CreateDbCommand() { return new StandInCommand { Connection = this }; }

        /// <summary>File of a database, found without regard to case; null when there is none.</summary>
        internal string DatabaseFile(string name)
        {
            string wanted = name + ".sqlite";
            return Directory.GetFiles(folder, "*.sqlite")
                .FirstOrDefault(f => string.Equals(Path.GetFileName(f), wanted, StringComparison.OrdinalIgnoreCase));
        }

        internal IEnumerable<string> DatabaseNames()
        {
            return new[] { "master" }.Concat(Directory.GetFiles(folder, "*.sqlite").Select(Path.GetFileNameWithoutExtension));
        }

        internal void CreateDatabase(string name)
        {
            if (DatabaseFile(name) != null) throw new StandInSqlException("Database '" + name + "' already exists.");
            using (SqliteConnection c = new SqliteConnection("Data Source=" + Path.Combine(folder, name + ".sqlite") + ";Pooling=False"))
            {
                c.Open();
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA user_version = 1";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Attaches a database under its own name and returns that name quoted.</summary>
        internal string Attach(string name)
        {
            if (!attached.Contains(name))
            {
                string file = DatabaseFile(name);
                if (file == null) throw new StandInSqlException("Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
                if (SqliteTx != null) throw new StandInSqlException("The stand-in cannot open database '" + name + "' inside a transaction that began without it.");
                using (SqliteCommand cmd = Sqlite.CreateCommand())
                {
                    cmd.CommandText = "ATTACH DATABASE @file AS " + Quote(name);
                    cmd.Parameters.AddWithValue("@file", file);
                    cmd.ExecuteNonQuery();
                }
                attached.Add(name);
            }
            return Quote(name);
        }

        internal static string Quote(string name) { return "\"" + name.Replace("\"", "\"\"") + "\""; }

        /// <summary>A transaction begins in SQLite at the first statement that runs in it.</summary>
        internal void BeginPendingTransaction()
        {
            if (PendingTx != null && SqliteTx == null && !PendingTx.Ended) SqliteTx = Sqlite.BeginTransaction();
        }
    }

    public sealed class StandInTransaction : DbTransaction
    {
        private readonly StandInConnection connection;
        internal bool Ended;

        internal StandInTransaction(StandInConnection connection) { this.connection = connection; }

        protected override DbConnection DbConnection { get { return connection; } }
        public override IsolationLevel IsolationLevel { get { return IsolationLevel.ReadCommitted; } }

        public override void Commit() { End(true); }
        public override void Rollback() { End(false); }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !Ended) End(false);
            base.Dispose(disposing);
        }

        private void End(bool commit)
        {
            if (Ended) throw new InvalidOperationException("This transaction has completed; it is no longer usable.");
            Ended = true;
            if (connection.SqliteTx != null)
            {
                if (commit) connection.SqliteTx.Commit(); else connection.SqliteTx.Rollback();
                connection.SqliteTx.Dispose();
                connection.SqliteTx = null;
            }
            connection.PendingTx = null;
        }
    }

    public sealed class StandInCommand : DbCommand
    {
        private readonly StandInParameterCollection parameters = new StandInParameterCollection();

        public override string CommandText { get; set; }
        /// <summary>
        /// Never applied, and its default is 0 here where SqlCommand starts at 30.
        /// </summary>
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return parameters; } }
        /// <summary>
        /// Stored but never checked, whereas SqlClient throws when the connection has a pending
        /// local transaction that the command does not name.
        /// </summary>
        protected override DbTransaction DbTransaction { get; set; }
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return new SqliteParameter(); }

        private BatchRunner Run()
        {
            StandInConnection connection = Connection as StandInConnection;
            if (connection == null || connection.State != ConnectionState.Open)
                throw new InvalidOperationException("ExecuteNonQuery requires an open and available Connection.");
            BatchRunner batch = new BatchRunner(connection, parameters.Items);
            batch.Execute(CommandText);
            return batch;
        }

        public override int ExecuteNonQuery() { return Run().RecordsAffected; }

        public override object ExecuteScalar()
        {
            ResultSet first = Run().Results.FirstOrDefault();
            return first == null || first.Rows.Count == 0 ? null : first.Rows[0][0];
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            BatchRunner batch = Run();
            // The behavior flags, CloseConnection among them, are ignored; all result sets are
            // already read whole, unlike SqlClient, which honours the flags and streams rows.
            return new StandInDataReader(batch.Results, batch.RecordsAffected);
        }
    }

    /// <summary>
    /// Adds nothing to DbDataAdapter.
    /// </summary>
    public sealed class StandInDataAdapter : DbDataAdapter
    {
    }

    internal sealed class StandInParameterCollection : DbParameterCollection
    {
        internal readonly List<DbParameter> Items = new List<DbParameter>();

        public override int Count { get { return Items.Count; } }
        public override object SyncRoot { get { return Items; } }
        public override int Add(object value) { Items.Add((DbParameter)value); return Items.Count - 1; }
        public override void AddRange(Array values) { foreach (object v in values) Add(v); }
        public override void Clear() { Items.Clear(); }
        public override bool Contains(object value) { return Items.Contains((DbParameter)value); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((ICollection)Items).CopyTo(array, index); }
        public override IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
        protected override DbParameter GetParameter(int index) { return Items[index]; }
        protected override DbParameter GetParameter(string parameterName) { return Items[IndexOf(parameterName)]; }
        public override int IndexOf(object value) { return Items.IndexOf((DbParameter)value); }
        public override int IndexOf(string parameterName)
        {
            return Items.FindIndex(p => string.Equals(p.ParameterName.TrimStart('@'), parameterName.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
        }
        public override void Insert(int index, object value) { Items.Insert(index, (DbParameter)value); }
        public override void Remove(object value) { Items.Remove((DbParameter)value); }
        public override void RemoveAt(int index) { Items.RemoveAt(index); }
        public override void RemoveAt(string parameterName) { Items.RemoveAt(IndexOf(parameterName)); }
        protected override void SetParameter(int index, DbParameter value) { Items[index] = value; }
        protected override void SetParameter(string parameterName, DbParameter value) { Items[IndexOf(parameterName)] = value; }
    }

    /// <summary>One result set, read whole, with the .NET types SQL Server would give.</summary>
    internal sealed class ResultSet
    {
        public readonly List<string> Names = new List<string>();
        public readonly List<Type> Types = new List<Type>();
        public readonly List<string> TypeNames = new List<string>();
        public readonly List<object[]> Rows = new List<object[]>();
    }

    internal sealed class StandInDataReader : DbDataReader
    {
        private readonly List<ResultSet> results;
        private readonly int recordsAffected;
        private int set;
        private int row = -1;
        private bool closed;

        public StandInDataReader(List<ResultSet> results, int recordsAffected)
        {
            this.results = results;
            this.recordsAffected = recordsAffected;
        }

        private ResultSet Current { get { return set < results.Count ? results[set] : new ResultSet(); } }
        private object[] CurrentRow { get { return Current.Rows[row]; } }

        public override int FieldCount { get { return Current.Names.Count; } }
        public override bool HasRows { get { return Current.Rows.Count > 0; } }
        public override bool IsClosed { get { return closed; } }
        public override int RecordsAffected { get { return recordsAffected; } }
        public override int Depth { get { return 0; } }
        public override object this[int ordinal] { get { return GetValue(ordinal); } }
        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }
        public override bool Read() { return ++row < Current.Rows.Count; }
        public override bool NextResult() { row = -1; return ++set < results.Count; }
        /// <summary>
        /// Only sets the flag: Read and the getters still work after Close, unlike SqlDataReader,
        /// which throws.
        /// </summary>
        public override void Close() { closed = true; }
        public override string GetName(int ordinal) { return Current.Names[ordinal]; }
        public override int GetOrdinal(string name) { return Current.Names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)); }
        public override Type GetFieldType(int ordinal) { return Current.Types[ordinal]; }
        public override string GetDataTypeName(int ordinal) { return Current.TypeNames[ordinal]; }
        public override object GetValue(int ordinal) { return CurrentRow[ordinal]; }
        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            Array.Copy(CurrentRow, values, n);
            return n;
        }
        public override bool IsDBNull(int ordinal) { return CurrentRow[ordinal] == DBNull.Value; }
        public override bool GetBoolean(int ordinal) { return (bool)GetValue(ordinal); }
        public override byte GetByte(int ordinal) { return (byte)GetValue(ordinal); }
        public override char GetChar(int ordinal) { return (char)GetValue(ordinal); }
        public override DateTime GetDateTime(int ordinal) { return (DateTime)GetValue(ordinal); }
        public override decimal GetDecimal(int ordinal) { return (decimal)GetValue(ordinal); }
        public override double GetDouble(int ordinal) { return (double)GetValue(ordinal); }
        public override float GetFloat(int ordinal) { return (float)GetValue(ordinal); }
        public override Guid GetGuid(int ordinal) { return (Guid)GetValue(ordinal); }
        public override short GetInt16(int ordinal) { return (short)GetValue(ordinal); }
        public override int GetInt32(int ordinal) { return (int)GetValue(ordinal); }
        public override long GetInt64(int ordinal) { return (long)GetValue(ordinal); }
        public override string GetString(int ordinal) { return (string)GetValue(ordinal); }
        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
        /// <summary>
        /// GetBytes and GetChars always throw here, though SqlDataReader supports them.
        /// </summary>
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { throw new NotSupportedException(); }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { throw new NotSupportedException(); }
    }
}
