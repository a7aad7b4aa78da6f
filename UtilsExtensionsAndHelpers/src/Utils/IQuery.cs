using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace UtilsExtensionsAndHelpers.Utils {

    /// <summary>
    /// Implementations hold resources, so dispose each one after use. The "ForOne" methods map only
    /// the first row through conversionAction. The "ForMany" methods map every row. The "NoResult"
    /// methods ignore any rows returned. The Sql and Procedure variants take the same text, but the
    /// Procedure variants treat it as a stored procedure name. Parameters are passed as
    /// SqlParameter objects rather than being joined into the text.
    /// </summary>
    public interface IQuery : IDisposable {
        
        /// <summary>
        /// Convenience method that allows you to execute an sql statement and return the first row as an obj of T
        /// </summary>
        /// <typeparam name="T">The return type</typeparam>
        /// <param name="sql">The sql string or procedure name</param>
        /// <param name="conversionAction">Allows you to specify a dynamic fucntion that converts an IRow into T</param>
        T ExecuteSqlForOne<T>(string sql, Func<IRow, T> conversionAction);

        /// <summary>
        /// Convenience method that allows you to execute an sql statement plus some parameters and return the first row as an obj of T
        /// </summary>
        /// <typeparam name="T">The return type</typeparam>
        /// <param name="sql">The sql string or procedure name</param>
        /// <param name="parameters">The parameters passed with the sql</param>
        /// <param name="conversionAction">Allows you to specify a dynamic fucntion that converts an IRow into T</param>
        T ExecuteSqlForOne<T>(string sql, IEnumerable<SqlParameter> parameters, Func<IRow, T> conversionAction);

        /// <summary>
        /// Convenience method that allows you to execute a stored procedure and return the first row as an obj of T
        /// </summary>
        /// <typeparam name="T">The return type</typeparam>
        /// <param name="sql">The sql string or procedure name</param>
        /// <param name="conversionAction">Allows you to specify a dynamic fucntion that converts an IRow into T</param>
        T ExecuteProcedureForOne<T>(string sql, Func<IRow, T> conversionAction);

        /// <summary>
        /// Convenience method that allows you to execute a stored procedure plus some parameters and return the first row as an obj of T
        /// </summary>
        /// <typeparam name="T">The return type</typeparam>
        /// <param name="sql">The sql string or procedure name</param>
        /// <param name="parameters">The parameters passed with the sql</param>
        /// <param name="conversionAction">Allows you to specify a dynamic fucntion that converts an IRow into T</param>
        T ExecuteProcedureForOne<T>(string sql, IEnumerable<SqlParameter> parameters, Func<IRow, T> conversionAction);

        /// <summary>
        /// Convenience method that allows you to execute an sql statement and return an IEnumerable of T
        /// </summary>
        /// <typeparam name="T">The return type</typeparam>
        /// <param name="sql">The sql string or procedure name</param>
        /// <param name="conversionAction">Allows you to specify a dynamic fucntion that converts an IRow into T</param>
        IEnumerable<T> ExecuteSqlForMany<T>(string sql, Func<IRow, T> conversionAction);

        /// <summary>
        /// Convenience method that allows you to execute an sql statement plus some parameters and return an an IEnumerable of T
        /// </summary>
        /// <typeparam name="T">The return type</typeparam>
        /// <param name="sql">The sql string or procedure name</param>
        /// <param name="conversionAction">Allows you to specify a dynamic fucntion that converts an IRow into T</param>
        IEnumerable<T> ExecuteSqlForMany<T>(string sql, IEnumerable<SqlParameter> parameters, Func<IRow, T> conversionAction);

        /// <summary>
        /// Convenience method that allows you to execute a stored procedure and return an IEnumerable of T
        /// </summary>
        /// <typeparam name="T">The return type</typeparam>
        /// <param name="sql">The sql string or procedure name</param>
        /// <param name="conversionAction">Allows you to specify a dynamic fucntion that converts an IRow into T</param>
        IEnumerable<T> ExecuteProcedureForMany<T>(string sql, Func<IRow, T> conversionAction);

        /// <summary>
        /// Convenience method that allows you to execute a stored procedure plus some parameters and return an an IEnumerable of T
        /// </summary>
        /// <typeparam name="T">The return type</typeparam>
        /// <param name="sql">The sql string or procedure name</param>
        /// <param name="conversionAction">Allows you to specify a dynamic fucntion that converts an IRow into T</param>
        IEnumerable<T> ExecuteProcedureForMany<T>(string sql, IEnumerable<SqlParameter> parameters, Func<IRow, T> conversionAction);

        /// <summary>
        /// Convenience method that allows you to execute an sql statement and returns no results
        /// </summary>
        /// <param name="sql">The sql string or procedure name</param>
        void ExecuteSqlNoResult(string sql);

        /// <summary>
        /// Convenience method that allows you to execute an sql statement plus some parameters and returns no results
        /// </summary>
        /// <param name="sql">The sql string or procedure name</param>
        void ExecuteSqlNoResult(string sql, IEnumerable<SqlParameter> parameters);

        /// <summary>
        /// Convenience method that allows you to execute a stored procedure and returns no results
        /// </summary>
        /// <param name="sql">The sql string or procedure name</param>
        void ExecuteProcedureNoResult(string sql);

        /// <summary>
        /// Convenience method that allows you to execute a stored procedure plus some parameters and returns no results
        /// </summary>
        /// <param name="sql">The sql string or procedure name</param>
        void ExecuteProcedureNoResult(string sql, IEnumerable<SqlParameter> parameters);
    }
}
