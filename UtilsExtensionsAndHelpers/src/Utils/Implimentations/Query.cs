/*
 * Runs one SQL Server command and exposes its result rows through typed getters that take a column
 * name. Every constructor, and SetConstructorArgs after the parameterless one, opens the
 * connection, builds the command and executes it right away, so an instance already holds a live
 * reader. Callers advance with Read and then fetch values, and each name's column ordinal is
 * cached after its first lookup. Dispose releases the reader and the command, and releases the
 * connection only when this instance created it from a connection string. Each Execute helper
 * opens its own separate Query, drains it into a result and disposes it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;

namespace UtilsExtensionsAndHelpers.Utils.Implimentations
{
    public class Query : IRow, IDisposable
    {
        /// <summary>
        /// Maps a column name to its reader ordinal and is filled lazily by the indexer. The
        /// default comparer is case-sensitive, so "Id" and "ID" get separate entries. Neither
        /// Rebind nor SetConstructorArgs clears it, so cached ordinals assume the same column
        /// layout.
        /// </summary>
        private readonly Dictionary<string, int> _columns = new Dictionary<string, int>();
        /// <summary>
        /// True only when this instance built the connection itself, and Dispose uses it to decide
        /// whether the connection is disposed too.
        /// </summary>
        private bool _closeConnection;
        private SqlConnection _connection;
        private SqlCommand _command;
        private SqlDataReader _reader;

        // No-op overload
        public Query(){}

        public Query(string connectionString, string sql) : this(connectionString, sql, null){}

        public Query(string connectionString, string sql, IEnumerable<SqlParameter> parameters) : this(connectionString, sql, CommandType.Text, parameters){}

        public Query(string connectionString, string sql, CommandType commandType, IEnumerable<SqlParameter> parameters) : this(new SqlConnection(connectionString), sql, commandType, parameters)
        {
            // This constructor owns the connection it built from the string. The flag is set here,
            // after the chained constructor has already reset it to false.
            CloseConnection = true;
        }

        public Query(SqlConnection connection, string sql) : this(connection, sql, null){}

        public Query(SqlConnection connection, string sql, IEnumerable<SqlParameter> parameters) : this(connection, sql, CommandType.Text, parameters){}

        /// <summary>
        /// Every constructor ends up here, so creating an instance opens the connection and
        /// executes the command immediately.
        /// </summary>
        public Query(SqlConnection connection, string sql, CommandType commandType, IEnumerable<SqlParameter> parameters)
        {
            SetConstructorArgs(connection, sql, commandType, parameters);
        }

        public void SetConstructorArgs(string connectionString, string sql)
        {
            SetConstructorArgs(connectionString, sql, null);
        }

        public void SetConstructorArgs(string connectionString, string sql, IEnumerable<SqlParameter> parameters)
        {
            SetConstructorArgs(connectionString, sql, CommandType.Text, parameters);
        }

        public void SetConstructorArgs(string connectionString, string sql, CommandType commandType, IEnumerable<SqlParameter> parameters)
        {
            SetConstructorArgs(new SqlConnection(connectionString), sql, commandType, parameters);
            // Follows the same ownership rule as the matching constructor, setting the flag after
            // the delegated call has reset it.
            CloseConnection = true;
        }

        public void SetConstructorArgs(SqlConnection connection, string sql)
        {
            SetConstructorArgs(connection, sql, null);
        }

        public void SetConstructorArgs(SqlConnection connection, string sql, IEnumerable<SqlParameter> parameters)
        {
            SetConstructorArgs(connection, sql, CommandType.Text, parameters);
        }

        public void SetConstructorArgs(SqlConnection connection, string sql, CommandType commandType, IEnumerable<SqlParameter> parameters)
        {
            // The connection must not be open yet, because Open is called on it unconditionally
            // and SqlConnection.Open throws InvalidOperationException on an already open
            // connection.
            if(connection == null) throw new ArgumentNullException("Connection");
            if(sql == null) throw new ArgumentNullException("sql");

            // Set to false because a caller-supplied connection belongs to the caller. Only the
            // string-based constructors and overloads turn ownership back on, and they do it after
            // this call returns.
            CloseConnection = false;

            Connection = connection;
            Connection.Open();

            Command = new SqlCommand(sql, Connection);
            Command.CommandType = commandType;

            // Without parameters the command runs directly. Otherwise the parameter array is
            // attached before execution, so values bind to placeholders such as @id.
            if(parameters == null)
            {
                Reader = Command.ExecuteReader();
            }
            else
            {
                Command.Prepare();
                Command.Parameters.AddRange(parameters.ToArray());
                Reader = Command.ExecuteReader();
            }
        }

        public T ExecuteForOne<T>(string connection, string sql, IEnumerable<SqlParameter> parameters, Func<IRow, T> conversionAction)
        {
            return ExecuteForOne(connection, sql, CommandType.Text, parameters, conversionAction);
        }

        /// <summary>
        /// This runs on a new, separate Query and never uses this instance's state.
        /// conversionAction is called for every row and each result replaces the last, so rows A,
        /// B, C return the converted C. With zero rows the result is default(T), which is null for
        /// reference types and 0 for int.
        /// </summary>
        public T ExecuteForOne<T>(string connection, string sql, CommandType commandType, IEnumerable<SqlParameter> parameters, Func<IRow, T> conversionAction)
        {
            T retval = default(T);

            using(var query = new Query(connection, sql, commandType, parameters))
            {
                while (query.Read())
                {
                    retval = conversionAction(query);
                }
            }

            return retval;
        }

        public IEnumerable<T> ExecuteForMany<T>(string connection, string sql, IEnumerable<SqlParameter> parameters, Func<IRow, T> conversionAction)
        {
            return ExecuteForMany(connection, sql, CommandType.Text, parameters, conversionAction);
        }

        /// <summary>
        /// The whole list is built before returning, so every row is read and the inner Query is
        /// disposed before the caller enumerates. For that reason conversionAction must copy values
        /// out rather than keep the IRow.
        /// </summary>
        public IEnumerable<T> ExecuteForMany<T>(string connection, string sql, CommandType commandType, IEnumerable<SqlParameter> parameters, Func<IRow, T> conversionAction)
        {
            var retval = new List<T>();

            using(var query = new Query(connection, sql, commandType, parameters))
            {
                while (query.Read())
                {
                    var current = conversionAction(query);
                    retval.Add(current);
                }
            }

            return retval;
        }

        public void ExecuteNoResult(string connection, string sql, IEnumerable<SqlParameter> parameters)
        {
            ExecuteNoResult(connection, sql, CommandType.Text, parameters);
        }

        /// <summary>
        /// The command already executes inside the constructor, so the single Read only moves to a
        /// first row if there is one, and any rows are discarded.
        /// </summary>
        public void ExecuteNoResult(string connection, string sql, CommandType commandType, IEnumerable<SqlParameter> parameters)
        {
            using (var query = new Query(connection, sql, commandType, parameters))
            {
                query.Read();
            }
        }

        /// <summary>
        /// Re-executes the same command text on the still-open connection with new values, for
        /// example running one SELECT for id 1 and then for id 2. The old reader is disposed first
        /// because SqlConnection allows only one open reader at a time unless MARS is enabled.
        /// </summary>
        public void Rebind(IEnumerable<SqlParameter> parameters)
        {
            if(parameters == null) throw new ArgumentNullException("parameters");

            if(_reader != null)
                _reader.Dispose();

            _command.Parameters.Clear();
            _command.Parameters.AddRange(parameters.ToArray());
            _reader = _command.ExecuteReader();
        }

        private bool CloseConnection
        {
            get { return _closeConnection; }
            set { _closeConnection = value; }
        }

        private SqlConnection Connection
        {
            get { return _connection; }
            set { _connection = value; }
        }

        private SqlCommand Command
        {
            get { return _command; }
            set { _command = value; }
        }

        private SqlDataReader Reader
        {
            get { return _reader; }
            set { _reader = value; }
        }


        /// <summary>
        /// Returns the column ordinal, not the value. The first lookup for a name calls GetOrdinal,
        /// which throws IndexOutOfRangeException for an unknown column, and later lookups come from
        /// the dictionary.
        /// </summary>
        public int this[string column]
        {
            get
            {
                if (!_columns.ContainsKey(column))
                    _columns[column] = _reader.GetOrdinal(column);
                return _columns[column];
            }
        }


        /// <summary>
        /// Releases the reader, then the command, then the owned connection. Fields are set to null
        /// so a second Dispose does nothing. A caller-supplied connection stays open afterwards and
        /// closing it is the caller's job.
        /// </summary>
        public virtual void Dispose()
        {
            if (_reader != null)
            {
                _reader.Dispose();
                _reader = null;
            }

            if (Command != null)
            {
                Command.Dispose();
                Command = null;
            }

            if (CloseConnection && Connection != null)
            {
                Connection.Dispose();
                Connection = null;
            }
        }

        /// <summary>
        /// Like the other typed getters, this reads the current row, so Read must have returned
        /// true first. Columns that can hold NULL should go through IsDBNull or a nullable variant.
        /// </summary>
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

        public Int16 GetInt16(string column)
        {
            return _reader.GetInt16(this[column]);
        }

        public Int32 GetInt32(string column)
        {
            return _reader.GetInt32(this[column]);
        }

        public Int64 GetInt64(string column)
        {
            return _reader.GetInt64(this[column]);
        }

        public string GetString(string column)
        {
            // Unlike the other non-nullable getters, this maps a database NULL to a C# null, since
            // string can hold one.
            if (_reader.IsDBNull(this[column]))
                return null;
            return _reader.GetString(this[column]);
        }

        public bool IsDBNull(string column)
        {
            return _reader.IsDBNull(this[column]);
        }

        /// <summary>
        /// Returns false once the rows are used up, after which the getters must not be called.
        /// </summary>
        public bool Read()
        {
            return _reader.Read();
        }

        public bool? GetNullableBoolean(string column)
        {
            // The NULL check comes first because SqlDataReader's typed getters throw on NULL
            // values. The second this[column] call is served from the cache, so GetOrdinal runs
            // once per name.
            if (_reader.IsDBNull(this[column]))
                return null;

            return _reader.GetBoolean(this[column]);
        }

        public byte? GetNullableByte(string column)
        {
            if (_reader.IsDBNull(this[column]))
                return null;

            return _reader.GetByte(this[column]);
        }

        public DateTime? GetNullableDateTime(string column)
        {
            if (_reader.IsDBNull(this[column]))
                return null;

            return _reader.GetDateTime(this[column]);
        }

        public decimal? GetNullableDecimal(string column)
        {
            if (_reader.IsDBNull(this[column]))
                return null;

            return _reader.GetDecimal(this[column]);
        }

        public double? GetNullableDouble(string column)
        {
            if (_reader.IsDBNull(this[column]))
                return null;

            return _reader.GetDouble(this[column]);
        }

        public float? GetNullableFloat(string column)
        {
            if (_reader.IsDBNull(this[column]))
                return null;

            return _reader.GetFloat(this[column]);
        }

        public Int16? GetNullableInt16(string column)
        {
            if (_reader.IsDBNull(this[column]))
                return null;

            return _reader.GetInt16(this[column]);
        }

        public Int32? GetNullableInt32(string column)
        {
            if (_reader.IsDBNull(this[column]))
                return null;

            return _reader.GetInt32(this[column]);
        }

        public Int64? GetNullableInt64(string column)
        {
            // For a bigint column, NULL yields null and 42 yields 42.
            if (_reader.IsDBNull(this[column]))
                return null;

            return _reader.GetInt64(this[column]);
        }
        
    }
}
