/*
 * Runs SQL through a SQLite connection and maps each result row to a caller value through the IRow
 * getters. The public constructors only hold the connection, time-out and persistence flag. Each
 * Execute method builds a second, short-lived SqliteQuery through the protected constructor, which
 * opens the connection and runs the command at once. It then reads rows from that inner instance
 * and disposes it. When the persistent flag is false, the outer instance then disposes itself, so
 * the connection it owns is closed after one call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Linq;

namespace UtilsExtensionsAndHelpers.Utils.Implimentations
{
    public class SqliteQuery : IQuery, IDisposable, IRow
    {
        /// <summary>
        /// Shared by the outer instance and every inner query it creates; only the instance that
        /// owns it disposes it.
        /// </summary>
        private SQLiteConnection _connection;
        private SQLiteCommand _command;
        private SQLiteDataReader _reader;
        /// <summary>
        /// Set to true only by the connection-string constructor, whose body runs after the chained
        /// constructors. Dispose therefore closes only a connection this class created, never one
        /// the caller passed in.
        /// </summary>
        private bool _closeConnection;
        private readonly int _timeOut;
        /// <summary>
        /// When false, each Execute call ends with Dispose. An owned connection is then set to
        /// null, and a later call on the same instance throws ArgumentNullException from the
        /// protected constructor.
        /// </summary>
        private readonly bool _usePersistentConnection;

        /// <summary>
        /// Releases the reader, then the command, then the owned connection, nulling each field so
        /// a repeated call does nothing.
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

        public SqliteQuery(string connectionString) :
            this(connectionString, 0) { }

        public SqliteQuery(string connectionString, int timeOut) :
            this(connectionString, timeOut, false) { }

        /// <summary>
        /// The connection is created here but not opened; opening happens per query in the
        /// protected constructor.
        /// </summary>
        public SqliteQuery(string connectionString, int timeOut, bool usePersistentConnection) :
            this(new SQLiteConnection(connectionString), timeOut, usePersistentConnection) { _closeConnection = true; }

        public SqliteQuery(SQLiteConnection connection) :
            this(connection, 0) { }

        public SqliteQuery(SQLiteConnection connection, int timeOut) :
            this(connection, timeOut, false) { }

        public SqliteQuery(SQLiteConnection connection, int timeOut, bool usePersistentConnection)
        {
            if (null == connection) throw new ArgumentNullException("connection");
            _connection = connection;
            _timeOut = timeOut;
            _usePersistentConnection = usePersistentConnection;
        }

        /// <summary>
        /// Executes at construction: the reader is already open when the constructor returns, so
        /// the caller only has to call Read. Used only by the Execute methods as the inner per-call
        /// query.
        /// </summary>
        protected SqliteQuery(SQLiteConnection connection, string sql, int timeOut, CommandType commandType, IEnumerable<SqlParameter> parameters)
        {
            _connection = connection;
            _timeOut = timeOut;

            if (_connection == null) throw new ArgumentNullException("connection");
            if (sql == null) throw new ArgumentNullException("sql");

            // An exception from Open is swallowed only when the connection is already open, so that
            // connection is reused; any other failure to open is passed on.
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

            // The time-out passed to the public constructors ends up here; the short constructors
            // pass 0.
            _command = new SQLiteCommand(sql, _connection)
            {
                CommandType = commandType,
                CommandTimeout = timeOut
            };

            // A null list skips Prepare, while an empty list goes through the prepared path with
            // no parameters added.
            if (parameters == null)
            {
                _reader = _command.ExecuteReader();
            }
            else
            {
                _command.Prepare();
                foreach (var parameter in parameters)
                    _command.Parameters.Add(new SQLiteParameter(parameter.ParameterName, parameter.Value));
                _reader = _command.ExecuteReader();
            }
        }

        public T ExecuteSqlForOne<T>(string sql, Func<IRow, T> conversionAction)
        {
            return ExecuteSqlForOne(sql, null, conversionAction);
        }

        /// <summary>
        /// Every row is converted, and the value from the last row wins. For example, three rows
        /// give the conversion of the third row, and no rows give default(T), such as null or 0.
        /// </summary>
        public T ExecuteSqlForOne<T>(string sql, IEnumerable<SqlParameter> parameters, Func<IRow, T> conversionAction)
        {
            T value = default(T);
            // The inner query is disposed before the outer Dispose runs, so its reader and command
            // are closed before an owned connection is.
            using (var query = new SqliteQuery(_connection, sql, _timeOut, CommandType.Text, parameters))
            {
                while (query.Read())
                {
                    value = conversionAction(query);
                }
            }
            if (!_usePersistentConnection)
            {
                Dispose();
            }
            return value;
        }
        public T ExecuteProcedureForOne<T>(string procedureName, Func<IRow, T> conversionAction)
        {
            return ExecuteProcedureForOne(procedureName, null, conversionAction);
        }

        /// <summary>
        /// Follows the same path as ExecuteSqlForOne, with the procedure name run as command text.
        /// </summary>
        public T ExecuteProcedureForOne<T>(string procedureName, IEnumerable<SqlParameter> parameters, Func<IRow, T> conversionAction)
        {
            T value = default(T);
            using (var query = new SqliteQuery(_connection, procedureName, _timeOut, CommandType.Text, parameters))
            {
                while (query.Read())
                {
                    value = conversionAction(query);
                }
            }
            if (!_usePersistentConnection)
            {
                Dispose();
            }
            return value;
        }

        public IEnumerable<T> ExecuteSqlForMany<T>(string sql, Func<IRow, T> conversionAction)
        {
            return ExecuteSqlForMany(sql, null, conversionAction);
        }

        /// <summary>
        /// An iterator, so no SQL runs until the result is enumerated, and enumerating it twice
        /// runs the query twice. A persistent instance is still needed if the caller enumerates
        /// more than once.
        /// </summary>
        public IEnumerable<T> ExecuteSqlForMany<T>(string sql, IEnumerable<SqlParameter> parameters, Func<IRow, T> conversionAction)
        {
            SqliteQuery query = null;
            try
            {
                query = new SqliteQuery(_connection, sql, _timeOut, CommandType.Text, parameters);
                while (query.Read())
                {
                    yield return conversionAction(query);
                }
            }
            finally
            {
                // Runs even when the consumer stops early, so the inner reader is always closed
                // once enumeration ends or the enumerator is disposed.
                if (query != null) query.Dispose();
            }
            // Reached only when every row has been read; an early break or exception skips it, so
            // the outer instance is not disposed in that case.
            if (!_usePersistentConnection)
            {
                Dispose();
            }
        }

        public IEnumerable<T> ExecuteProcedureForMany<T>(string procedureName, Func<IRow, T> conversionAction)
        {
            return ExecuteProcedureForMany(procedureName, null, conversionAction);
        }

        public IEnumerable<T> ExecuteProcedureForMany<T>(string procedureName, IEnumerable<SqlParameter> parameters, Func<IRow, T> conversionAction)
        {
            SqliteQuery query = null;
            try
            {
                // Same lazy pattern as ExecuteSqlForMany, with the procedure name as command text.
                query = new SqliteQuery(_connection, procedureName, _timeOut, CommandType.Text, parameters);
                while (query.Read())
                {
                    yield return conversionAction(query);
                }
            }
            finally
            {
                if (query != null) query.Dispose();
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

        public void ExecuteSqlNoResult(string sql, IEnumerable<SqlParameter> parameters)
        {
            // The statement runs when the inner constructor opens the reader. The single Read only
            // advances to a first row if there is one, and its result is ignored.
            using (var query = new SqliteQuery(_connection, sql, _timeOut, CommandType.Text, parameters))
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

        public void ExecuteProcedureNoResult(string procedureName, IEnumerable<SqlParameter> parameters)
        {
            using (var query = new SqliteQuery(_connection, procedureName, _timeOut, CommandType.Text, parameters))
            {
                query.Read();
            }
            if (!_usePersistentConnection)
            {
                Dispose();
            }
        }

        /// <summary>
        /// Caches column ordinals by name per instance. Because each query has its own instance,
        /// the cache never mixes columns from different result sets.
        /// </summary>
        private readonly Dictionary<string, int> _columns = new Dictionary<string, int>();
        public int this[string column]
        {
            get
            {
                // The first lookup of a name asks the reader for its ordinal, and later lookups
                // come from the dictionary. Keys are case-sensitive, so "Id" and "ID" get separate
                // entries.
                if (!_columns.ContainsKey(column)) _columns[column] = _reader.GetOrdinal(column);
                return _columns[column];
            }
        }
        public bool GetBoolean(string column)
        {
            return _reader.GetBoolean(this[column]);
        }
        public byte GetByte(string column)
        {
            return _reader.GetByte(this[column]);
        }
        public DateTime GetDateTime(string column)
        {
            return _reader.GetDateTime(this[column]);
        }
        public decimal GetDecimal(string column)
        {
            return _reader.GetDecimal(this[column]);
        }
        public double GetDouble(string column)
        {
            return _reader.GetDouble(this[column]);
        }
        public float GetFloat(string column)
        {
            return _reader.GetFloat(this[column]);
        }
        public short GetInt16(string column)
        {
            return _reader.GetInt16(this[column]);
        }
        public int GetInt32(string column)
        {
            return _reader.GetInt32(this[column]);
        }
        public long GetInt64(string column)
        {
            return _reader.GetInt64(this[column]);
        }
        public string GetString(string column)
        {
            // Unlike the other non-nullable getters, this one returns null for a database NULL
            // instead of calling the reader's getter.
            return _reader.IsDBNull(this[column]) ? null : _reader.GetString(this[column]);
        }

        public bool IsDBNull(string column)
        {
            return _reader.IsDBNull(this[column]);
        }

        /// <summary>
        /// Advances the inner query's reader. The IRow getters read from the current row, so they
        /// are only meaningful after Read returns true.
        /// </summary>
        public bool Read()
        {
            return _reader.Read();
        }
        /// <summary>
        /// Each nullable getter checks IsDBNull first and returns null for a NULL column. Otherwise
        /// it reads the value with the matching typed getter, resolving the ordinal through the
        /// cache both times.
        /// </summary>
        public bool? GetNullableBoolean(string column)
        {
            return _reader.IsDBNull(this[column]) ? null : _reader.GetBoolean(this[column]);
        }
        public byte? GetNullableByte(string column)
        {
            return _reader.IsDBNull(this[column]) ? null : _reader.GetByte(this[column]);
        }
        public DateTime? GetNullableDateTime(string column)
        {
            return _reader.IsDBNull(this[column]) ? null : _reader.GetDateTime(this[column]);
        }
        public decimal? GetNullableDecimal(string column)
        {
            return _reader.IsDBNull(this[column]) ? null : _reader.GetDecimal(this[column]);
        }
        public double? GetNullableDouble(string column)
        {
            return _reader.IsDBNull(this[column]) ? null : _reader.GetDouble(this[column]);
        }
        public float? GetNullableFloat(string column)
        {
            return _reader.IsDBNull(this[column]) ? null : _reader.GetFloat(this[column]);
        }
        public short? GetNullableInt16(string column)
        {
            return _reader.IsDBNull(this[column]) ? null : _reader.GetInt16(this[column]);
        }

        public int? GetNullableInt32(string column)
        {
            return _reader.IsDBNull(this[column]) ? null : _reader.GetInt32(this[column]);
        }
        public long? GetNullableInt64(string column)
        {
            return _reader.IsDBNull(this[column]) ? null : _reader.GetInt64(this[column]);
        }
    }
}
