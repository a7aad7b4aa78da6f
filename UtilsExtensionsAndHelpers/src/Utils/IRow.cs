/*
 * Read-only, column-name-keyed access to one result row, the input that IQuery's conversion
 * delegates turn into a T; each value-type getter has a Nullable counterpart.
 */
using System;

namespace UtilsExtensionsAndHelpers.Utils {
    public interface IRow {
        /// <summary>
        /// The indexer takes a column name and yields an int.
        /// </summary>
        int this[string column] {
            get;
        }
        bool GetBoolean(string column);
        byte GetByte(string column);
        DateTime GetDateTime(string column);
        Decimal GetDecimal(string column);
        double GetDouble(string column);
        float GetFloat(string column);
        Int16 GetInt16(string column);
        int GetInt32(string column);
        Int64 GetInt64(string column);
        string GetString(string column);
        bool IsDBNull(string column);
        
        /// <summary>
        /// string has no Nullable variant because Nullable&lt;T&gt; accepts only value types.
        /// </summary>
        Nullable<bool> GetNullableBoolean(string column);
        Nullable<byte> GetNullableByte(string column);
        Nullable<DateTime> GetNullableDateTime(string column);
        Nullable<Decimal> GetNullableDecimal(string column);
        Nullable<double> GetNullableDouble(string column);
        Nullable<float> GetNullableFloat(string column);
        Nullable<Int16> GetNullableInt16(string column);
        Nullable<int> GetNullableInt32(string column);
        Nullable<Int64> GetNullableInt64(string column);
    }
}
