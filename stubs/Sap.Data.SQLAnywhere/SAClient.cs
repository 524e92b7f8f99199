// Replacement for SQL Anywhere's ADO.NET provider (Sap.Data.SQLAnywhere), handing on to Npgsql
// and PostgreSQL. It takes SQL Anywhere connection strings (UID, PWD, ENG or servername as
// host[:port], DBF as the database name, Pooling) and the SQL Anywhere dialect of the given SQL
// (see SADialect), and reports a unique-key violation as SAException with NativeError -193.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Npgsql;

namespace Sap.Data.SQLAnywhere
{
    public sealed class SAConnection : DbConnection
    {
        private string connectionString;

        internal NpgsqlConnection Inner { get; private set; }

        public SAConnection() : this(string.Empty) { }

        public SAConnection(string connectionString)
        {
            Inner = new NpgsqlConnection();
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get { return connectionString; }
            set { connectionString = value ?? string.Empty; Inner.ConnectionString = ToNpgsql(connectionString); }
        }

        /// <summary>Maps the SQL Anywhere keys onto Npgsql's; unqualified table names resolve in qbadmingroup.</summary>
        internal static string ToNpgsql(string saConnectionString)
        {
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder();
            builder.SearchPath = "qbadmingroup";
            foreach (string part in saConnectionString.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0)
                    continue;
                string value = part.Substring(eq + 1).Trim().Trim('"');
                switch (part.Substring(0, eq).Trim().ToUpperInvariant())
                {
                    case "UID": case "USERID": builder.Username = value; break;
                    case "PWD": case "PASSWORD": builder.Password = value; break;
                    case "DBF": case "DATABASEFILE": builder.Database = value; break;
                    case "POOLING": builder.Pooling = bool.Parse(value); break;
                    case "ENG": case "SERVERNAME":
                        string[] hostPort = value.Split(':');
                        builder.Host = hostPort[0];
                        if (hostPort.Length > 1)
                            builder.Port = int.Parse(hostPort[1]);
                        break;
                }
            }
            return builder.ConnectionString;
        }

        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }
        protected override DbProviderFactory DbProviderFactory { get { return SAFactory.Instance; } }

        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
        public override void Close() { Inner.Close(); }

        public override void Open()
        {
            try { Inner.Open(); }
            catch (NpgsqlException e) { throw SAException.From(e); }
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new SATransaction(this, Inner.BeginTransaction(isolationLevel));
        }

        protected override DbCommand CreateDbCommand() { return new SACommand { Connection = this }; }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SATransaction : DbTransaction
    {
        private readonly SAConnection connection;

        internal NpgsqlTransaction Inner { get; private set; }

        internal SATransaction(SAConnection connection, NpgsqlTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        public override IsolationLevel IsolationLevel { get { return Inner.IsolationLevel; } }
        protected override DbConnection DbConnection { get { return connection; } }
        public override void Commit() { Inner.Commit(); }
        public override void Rollback() { Inner.Rollback(); }
    }

    public sealed class SACommand : DbCommand
    {
        private readonly SAParameterCollection parameters = new SAParameterCollection();

        public SACommand() { CommandText = string.Empty; }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbTransaction DbTransaction { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return parameters; } }

        /// <summary>
        /// Cancel and Prepare do nothing in this stub, whereas SQL Anywhere's provider tries to
        /// cancel a running command and prepares the statement on the server.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return new SAParameter(); }

        /// <summary>Builds the Npgsql command: dialect translated, '?' bound in order, named parameters by name.</summary>
        private NpgsqlCommand ToNpgsql()
        {
            int positional;
            string sql = SADialect.Translate(CommandText, out positional);
            NpgsqlCommand command = new NpgsqlCommand(sql, ((SAConnection)DbConnection).Inner);
            SATransaction transaction = DbTransaction as SATransaction;
            if (transaction != null)
                command.Transaction = transaction.Inner;
            if (CommandTimeout > 0)
                command.CommandTimeout = CommandTimeout;
            for (int i = 0; i < parameters.Count; i++)
            {
                SAParameter p = (SAParameter)parameters[i];
                string name = i < positional ? SADialect.PositionalName(i) : p.ParameterName.TrimStart('@', ':');
                NpgsqlParameter np = new NpgsqlParameter(name, p.Value ?? DBNull.Value);
                if (p.DbTypeSet)
                    np.DbType = p.DbType;
                np.Direction = p.Direction;
                command.Parameters.Add(np);
            }
            return command;
        }

        public override int ExecuteNonQuery()
        {
            return Run(command => command.ExecuteNonQuery());
        }

        public override object ExecuteScalar()
        {
            return Run(command => command.ExecuteScalar());
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return Run(command => new SADataReader(command.ExecuteReader()));
        }

        /// <summary>Runs the Npgsql command, reporting its errors as SAException.</summary>
        private T Run<T>(Func<NpgsqlCommand, T> execute)
        {
            try
            {
                using (NpgsqlCommand command = ToNpgsql())
                    return execute(command);
            }
            catch (NpgsqlException e) { throw SAException.From(e); }
        }
    }

    public sealed class SAParameter : DbParameter
    {
        private DbType dbType = DbType.String;

        public SAParameter() { ParameterName = string.Empty; Direction = ParameterDirection.Input; }

        public SAParameter(string parameterName, object value) : this()
        {
            ParameterName = parameterName;
            Value = value;
        }

        internal bool DbTypeSet { get; private set; }

        public override DbType DbType { get { return dbType; } set { dbType = value; DbTypeSet = true; } }
        public override ParameterDirection Direction { get; set; }
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; }
        public override object Value { get; set; }
        public override void ResetDbType() { dbType = DbType.String; DbTypeSet = false; }
    }

    public sealed class SAParameterCollection : DbParameterCollection
    {
        private readonly List<DbParameter> items = new List<DbParameter>();

        public override int Count { get { return items.Count; } }
        public override object SyncRoot { get { return items; } }
        public override int Add(object value) { items.Add((DbParameter)value); return items.Count - 1; }
        public override void AddRange(Array values) { foreach (object value in values) Add(value); }
        public override void Clear() { items.Clear(); }
        public override bool Contains(object value) { return items.Contains((DbParameter)value); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((System.Collections.ICollection)items).CopyTo(array, index); }
        public override System.Collections.IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public override int IndexOf(object value) { return items.IndexOf((DbParameter)value); }
        public override int IndexOf(string parameterName) { return items.FindIndex(p => p.ParameterName == parameterName); }
        public override void Insert(int index, object value) { items.Insert(index, (DbParameter)value); }
        public override void Remove(object value) { items.Remove((DbParameter)value); }
        public override void RemoveAt(int index) { items.RemoveAt(index); }
        public override void RemoveAt(string parameterName) { items.RemoveAt(IndexOf(parameterName)); }
        protected override DbParameter GetParameter(int index) { return items[index]; }
        protected override DbParameter GetParameter(string parameterName) { return items[IndexOf(parameterName)]; }
        protected override void SetParameter(int index, DbParameter value) { items[index] = value; }
        protected override void SetParameter(string parameterName, DbParameter value) { items[IndexOf(parameterName)] = value; }
    }

    [Serializable]
    public sealed class SAException : DbException
    {
        /// <summary>SQL Anywhere's code for "primary key for table is not unique".</summary>
        public const int PrimaryKeyNotUnique = -193;

        public SAException(string message, int nativeError, Exception inner) : base(message, inner)
        {
            NativeError = nativeError;
        }

        public int NativeError { get; private set; }

        internal static SAException From(NpgsqlException e)
        {
            PostgresException pe = e as PostgresException;
            // A unique violation (SQLSTATE 23505) maps to -193 as in SQL Anywhere. Every other
            // error carries Npgsql's ErrorCode rather than the SQL Anywhere SQLCODE that the real
            // provider reports in NativeError.
            int code = pe != null && pe.SqlState == "23505" ? PrimaryKeyNotUnique : e.ErrorCode;
            return new SAException(e.Message, code, e);
        }
    }

    public sealed class SAFactory : DbProviderFactory, IServiceProvider
    {
        public static readonly SAFactory Instance = new SAFactory();

        public override DbConnection CreateConnection() { return new SAConnection(); }
        public override DbCommand CreateCommand() { return new SACommand(); }
        public override DbParameter CreateParameter() { return new SAParameter(); }

        public object GetService(Type serviceType)
        {
            return serviceType == typeof(System.Data.Common.DbProviderServices) ? SAProviderServices.Instance : null;
        }
    }
}
