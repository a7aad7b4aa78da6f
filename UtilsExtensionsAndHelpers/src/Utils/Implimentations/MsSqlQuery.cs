/*
 * Runs SQL text or stored procedures against SQL Server and hands each result row to a
 * caller-supplied conversion function. The public constructors only record a connection, a timeout
 * and a persistence flag. Each Execute method then builds a short-lived inner instance through the
 * protected constructor. That instance opens the connection if needed, executes the command and
 * holds the reader, and it is what the converter receives as IRow. Row getters look up column
 * ordinals by name and cache them per instance. After each call the outer instance disposes itself
 * unless persistence was requested, which releases the connection only when it was built from a
 * string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace UtilsExtensionsAndHelpers.Utils.Implimentations
{
    public class MsSqlQuery : IQuery, IDisposable, IRow
    {
        private SqlConnection _connection;
        private SqlCommand _command;
        private SqlDataReader _reader;
        /// <summary>
        /// True only when this instance created the connection from a connection string; inner
        /// per-call instances leave it false, so disposing them keeps the shared connection.
        /// </summary>
        private bool _closeConnection;
        /// <summary>
        /// Passed to CommandTimeout in seconds; the default of 0 lets a command wait without limit.
        /// </summary>
        private int _timeOut;
        private bool _usePersistentConnection;
        /// <summary>
        /// Ordinals cached by column name for the current reader; the dictionary compares names
        /// case-sensitively, so "Id" and "ID" each get their own entry.
        /// </summary>
        private readonly Dictionary<string, int> _columns = new Dictionary<string, int>();

        #region IDisposable Members
        /// <summary>
        /// Releases the reader, then the command, then the connection only if this instance owns
        /// it; a connection supplied by the caller is left as it is. Each field is set to null, so
        /// a repeated call does nothing more.
        /// </summary>
        public void Dispose()
        {
            if (_reader != null)
            {
                _reader.Dispose();
                _reader = null;
            }

            if (_command != null)
            {
                _command.Dispose();
                _command = null;
            }

            if (_closeConnection && _connection != null)
            {
                _connection.Dispose();
                _connection = null;
            }
        }
        #endregion

        #region Constructors
        public MsSqlQuery(string connectionString)
            : this(connectionString, 0) { }

        public MsSqlQuery(string connectionString, int timeOut)
            : this(connectionString, timeOut, false) { }

        /// <summary>
        /// The connection built here from the string belongs to this instance, so Dispose releases it.
        /// </summary>
        public MsSqlQuery(string connectionString, int timeOut, bool usePersistentConnection)
            : this(new SqlConnection(connectionString), timeOut, usePersistentConnection) { _closeConnection = true; }


        public MsSqlQuery(SqlConnection connection)
            : this(connection, 0) { }

        public MsSqlQuery(SqlConnection connection, int timeOut)
            : this(connection, timeOut, false) { }

        /// <summary>
        /// Only records its arguments; nothing is opened until an Execute method runs.
        /// </summary>
        public MsSqlQuery(SqlConnection connection, int timeOut, bool usePersistentConnection)
        {
            if (connection == null) throw new ArgumentNullException("connection");

            _connection = connection;
            _timeOut = timeOut;
            _usePersistentConnection = usePersistentConnection;
        }

        /// <summary>
        /// Builds the per-call instance: it reuses the outer instance's connection, runs the
        /// command at once and keeps the open reader, so Read and the getters work only on
        /// instances made here.
        /// </summary>
        protected MsSqlQuery(SqlConnection connection, string sql, int timeOut, CommandType commandType, IEnumerable<SqlParameter> parameters)
        {
            _connection = connection;
            _timeOut = timeOut;

            if (_connection == null) throw new ArgumentNullException("connection");
            if (sql == null) throw new ArgumentNullException("sql");

            // Open throws when the connection is already open, as on a later call over a
            // persistent connection; the catch lets that call go on with the open connection and
            // passes on any other failure to open.
            try
            {
                _closeConnection = false;
                _connection.Open();
            }
            catch
            {
                if (_connection.State != ConnectionState.Open) throw;
                _closeConnection = false;
            }

            _command = new SqlCommand(sql, _connection);
            _command.CommandType = commandType;
            _command.CommandTimeout = timeOut;

            // Null means the command has no parameters; otherwise they are attached before
            // ExecuteReader so the command runs with them.
            if (parameters == null)
            {
                _reader = _command.ExecuteReader();
            }
            else
            {
                _command.Prepare();
                _command.Parameters.AddRange(parameters.ToArray());
                _reader = _command.ExecuteReader();
            }
        }
        #endregion



        #region IQuery Members
        public T ExecuteSqlForOne<T>(string sql, Func<IRow, T> conversionAction)
        {
            return ExecuteSqlForOne(sql, null, conversionAction);
        }

        /// <summary>
        /// Reads every row and keeps only the last converted value, so three rows return the third
        /// row's result, and no rows return default(T), such as null or 0.
        /// </summary>
        public T ExecuteSqlForOne<T>(string sql, IEnumerable<SqlParameter> parameters, Func<IRow, T> conversionAction)
        {
            T result = default(T);
            using (MsSqlQuery query = new MsSqlQuery(_connection, sql, _timeOut, CommandType.Text, parameters))
            {
                while (query.Read())
                {
                    result = conversionAction(query);
                }
            }

            // Unless persistent, the outer instance disposes itself after the call, which releases
            // an owned connection; the inner using block has already released the reader and
            // command.
            if (!_usePersistentConnection)
            {
                Dispose();
            }

            return result;
        }

        public T ExecuteProcedureForOne<T>(string procedureName, Func<IRow, T> conversionAction)
        {
            return ExecuteProcedureForOne(procedureName, null, conversionAction);
        }

        /// <summary>
        /// Works like the SQL form, but the name is run with CommandType.StoredProcedure, so
        /// parameters bind to the procedure's declared parameters by name.
        /// </summary>
        public T ExecuteProcedureForOne<T>(string procedureName, IEnumerable<SqlParameter> parameters, Func<IRow, T> conversionAction)
        {
            T result = default(T);
            using (MsSqlQuery query = new MsSqlQuery(_connection, procedureName, _timeOut, CommandType.StoredProcedure, parameters))
            {
                while (query.Read())
                {
                    result = conversionAction(query);
                }
            }

            if (!_usePersistentConnection)
            {
                Dispose();
            }

            return result;
        }

        public IEnumerable<T> ExecuteSqlForMany<T>(string sql, Func<IRow, T> conversionAction)
        {
            return ExecuteSqlForMany(sql, null, conversionAction);
        }

        /// <summary>
        /// As an iterator, nothing runs until enumeration starts, and the reader stays open while
        /// the caller consumes items. The converter must read what it needs during its own call,
        /// because the row advances for the next item. The inner query is disposed when enumeration
        /// ends or the enumerator is disposed, but the self-dispose below runs only if enumeration
        /// reaches the end.
        /// </summary>
        public IEnumerable<T> ExecuteSqlForMany<T>(string sql, IEnumerable<SqlParameter> parameters, Func<IRow, T> conversionAction)
        {
            using (MsSqlQuery query = new MsSqlQuery(_connection, sql, _timeOut, CommandType.Text, parameters))
            {
                while (query.Read())
                {
                    yield return conversionAction(query);
                }
            }

            if (!_usePersistentConnection)
            {
                Dispose();
            }
        }

        public IEnumerable<T> ExecuteProcedureForMany<T>(string procedureName, Func<IRow, T> conversionAction)
        {
            return ExecuteProcedureForMany(procedureName, null, conversionAction);
        }

        /// <summary>
        /// Streams converted rows lazily with the same lifetime rules as ExecuteSqlForMany, but for
        /// a stored procedure.
        /// </summary>
        public IEnumerable<T> ExecuteProcedureForMany<T>(string procedureName, IEnumerable<SqlParameter> parameters, Func<IRow, T> conversionAction)
        {
            using (MsSqlQuery query = new MsSqlQuery(_connection, procedureName, _timeOut, CommandType.StoredProcedure, parameters))
            {
                while (query.Read())
                {
                    yield return conversionAction(query);
                }
            }

            if (!_usePersistentConnection)
            {
                Dispose();
            }
        }

        public void ExecuteSqlNoResult(string sql)
        {
            ExecuteSqlNoResult(sql, null);
        }
        /// <summary>
        /// The statement executes when the inner reader is opened; the Read result is ignored.
        /// </summary>
        public void ExecuteSqlNoResult(string sql, IEnumerable<SqlParameter> parameters)
        {
            using (MsSqlQuery query = new MsSqlQuery(_connection, sql, _timeOut, CommandType.Text, parameters))
            {
                query.Read();
            }

            if (!_usePersistentConnection)
            {
                Dispose();
            }
        }

        public void ExecuteProcedureNoResult(string procedureName)
        {
            ExecuteProcedureNoResult(procedureName, null);
        }

        /// <summary>
        /// Runs the stored procedure for its side effects only, then self-disposes unless
        /// persistent.
        /// </summary>
        public void ExecuteProcedureNoResult(string procedureName, IEnumerable<SqlParameter> parameters)
        {
            using (MsSqlQuery query = new MsSqlQuery(_connection, procedureName, _timeOut, CommandType.StoredProcedure, parameters))
            {
                query.Read();
            }

            if (!_usePersistentConnection)
            {
                Dispose();
            }
        }

        /// <summary>
        /// Maps a column name to its ordinal and asks the reader only on the first use of each
        /// name; GetOrdinal throws if the result set has no such column.
        /// </summary>
        public int this[string column]
        {
            get
            {
                if (!_columns.ContainsKey(column)) _columns[column] = _reader.GetOrdinal(column);
                return _columns[column];
            }
        }

        /// <summary>
        /// These plain getters pass the value straight through and throw on a database null.
        /// GetString is the exception and returns null for one.
        /// </summary>
        public bool GetBoolean(string column) { return _reader.GetBoolean(this[column]); }

        public byte GetByte(string column) { return _reader.GetByte(this[column]); }

        public DateTime GetDateTime(string column) { return _reader.GetDateTime(this[column]); }

        public decimal GetDecimal(string column) { return _reader.GetDecimal(this[column]); }

        public double GetDouble(string column) { return _reader.GetDouble(this[column]); }

        public float GetFloat(string column) { return _reader.GetFloat(this[column]); }

        public short GetInt16(string column) { return _reader.GetInt16(this[column]); }

        public int GetInt32(string column) { return _reader.GetInt32(this[column]); }

        public long GetInt64(string column) { return _reader.GetInt64(this[column]); }

        public string GetString(string column) { return _reader.IsDBNull(this[column]) ? null : _reader.GetString(this[column]); }

        public bool IsDBNull(string column) { return _reader.IsDBNull(this[column]); }

        /// <summary>
        /// Advances the inner reader and returns false once the rows are exhausted, which ends the
        /// Execute loops.
        /// </summary>
        public bool Read() { return _reader.Read(); }


        /// <summary>
        /// The nullable variants check IsDBNull first and return null for a database null instead
        /// of throwing.
        /// </summary>
        public bool? GetNullableBoolean(string column) { return _reader.IsDBNull(this[column]) ? (bool?)null : _reader.GetBoolean(this[column]); }

        public byte? GetNullableByte(string column) { return _reader.IsDBNull(this[column]) ? (byte?)null : _reader.GetByte(this[column]); }

        public DateTime? GetNullableDateTime(string column) { return _reader.IsDBNull(this[column]) ? (DateTime?)null : _reader.GetDateTime(this[column]); }

        public decimal? GetNullableDecimal(string column) { return _reader.IsDBNull(this[column]) ? (decimal?)null : _reader.GetDecimal(this[column]); }

        public double? GetNullableDouble(string column) { return _reader.IsDBNull(this[column]) ? (double?)null : _reader.GetDouble(this[column]); }

        public float? GetNullableFloat(string column) { return _reader.IsDBNull(this[column]) ? (float?)null : _reader.GetFloat(this[column]); }

        public short? GetNullableInt16(string column) { return _reader.IsDBNull(this[column]) ? (short?)null : _reader.GetInt16(this[column]); }

        public int? GetNullableInt32(string column) { return _reader.IsDBNull(this[column]) ? (int?)null : _reader.GetInt32(this[column]); }

        public long? GetNullableInt64(string column) { return _reader.IsDBNull(this[column]) ? (long?)null : _reader.GetInt64(this[column]); }
        #endregion
    }
}
