/*
 * Runs SqliteQuery, which takes SqlClient's SqlParameter objects, against a test.db file in a temp
 * folder that each test instance creates and deletes in Dispose. The facts cover statements, the
 * procedure-style calls (which here take SQL text), a query kept across calls, and the exception
 * type for bad SQL. The missing WAL file at the end shows that every short-lived query released
 * its connection.
 */
using System;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using UtilsExtensionsAndHelpers.Utils.Implimentations;
using Xunit;

namespace UtilsExtensionsAndHelpers.Tests
{
    public class SqliteQueryTests : IDisposable
    {
        /// <summary>
        /// xUnit creates an instance per fact, so each fact starts with its own empty folder and
        /// database.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

        private string ConnectionString
        {
            get { return "Data Source=" + Path.Combine(_folder, "test.db"); }
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void StatementsAndProceduresRunWithSqlParameters()
        {
            // The WAL file is removed when the last connection to the database is released.
            new SqliteQuery(ConnectionString).ExecuteSqlNoResult("PRAGMA journal_mode=WAL");
            new SqliteQuery(ConnectionString).ExecuteSqlNoResult("CREATE TABLE Items (Id INT, Name TEXT, Price REAL, Stock INT)");
            // Prices come from id * 1.5, giving 1.5 and 3.0; Stock stays DBNull for both rows.
            foreach (var id in new[] { 1, 2 })
                new SqliteQuery(ConnectionString).ExecuteSqlNoResult("INSERT INTO Items VALUES (@id, @name, @price, @stock)",
                    new[] { new SqlParameter("@id", id), new SqlParameter("@name", "item" + id), new SqlParameter("@price", id * 1.5), new SqlParameter("@stock", DBNull.Value) });

            Assert.Equal(new[] { "item1", "item2" }, new SqliteQuery(ConnectionString).ExecuteSqlForMany("SELECT Name FROM Items ORDER BY Id", row => row.GetString("Name")).ToList());

            var item = new SqliteQuery(ConnectionString).ExecuteSqlForOne("SELECT * FROM Items WHERE Id = @id", new[] { new SqlParameter("@id", 2) },
                row => new { Id = row.GetInt32("Id"), Price = row.GetDouble("Price"), Stock = row.GetNullableInt32("Stock"), NoStock = row.IsDBNull("Stock") });
            Assert.Equal(2, item.Id);
            // Row 2's price: 2 * 1.5 = 3.0.
            Assert.Equal(3.0, item.Price);
            Assert.Null(item.Stock);
            Assert.True(item.NoStock);

            // ExecuteProcedureNoResult runs plain UPDATE text here, setting item 1's Stock to 9.
            new SqliteQuery(ConnectionString).ExecuteProcedureNoResult("UPDATE Items SET Stock = @stock WHERE Id = @id", new[] { new SqlParameter("@stock", 9), new SqlParameter("@id", 1) });
            Assert.Equal(9, new SqliteQuery(ConnectionString).ExecuteProcedureForOne("SELECT Stock FROM Items WHERE Id = @id", new[] { new SqlParameter("@id", 1) }, row => row.GetNullableInt32("Stock")));
            Assert.Equal(new[] { 2, 1 }, new SqliteQuery(ConnectionString).ExecuteProcedureForMany("SELECT Id FROM Items ORDER BY Id DESC", row => row.GetInt32("Id")).ToList());
            // Checked only after the last call has returned.
            Assert.False(File.Exists(Path.Combine(_folder, "test.db-wal")));
        }

        [Fact]
        public void PersistentConnectionServesSeveralCalls()
        {
            // Built from the connection string with true; the using block disposes the query after
            // its three calls.
            using (var query = new SqliteQuery(ConnectionString, 30, true))
            {
                query.ExecuteSqlNoResult("CREATE TABLE Counts (Value INT)");
                query.ExecuteSqlNoResult("INSERT INTO Counts VALUES (@value)", new[] { new SqlParameter("@value", 7) });
                Assert.Equal(7, query.ExecuteSqlForOne("SELECT SUM(Value) AS Total FROM Counts", row => row.GetInt32("Total")));
            }
        }

        [Fact]
        public void BadSqlThrowsSQLiteException()
        {
            // SQLite reports the misspelt keyword as SQLiteException, not the SqlException that
            // SqlClient raises.
            Assert.Throws<SQLiteException>(() => new SqliteQuery(ConnectionString).ExecuteSqlNoResult("SELEC 1"));
        }
    }
}
