/*
 * Runs MsSqlQuery and Query through SqlClient against a TdsServer that each test instance creates
 * and disposes, so every fact starts with its own server and tables. Most steps build a new
 * MsSqlQuery for a single call, so a call that kept its pooled connection would stall the next
 * one, and each fact therefore also checks that connections are released. The facts cover
 * parameterised statements with typed getters, procedures made with CREATE PROCEDURE, a connection
 * kept open across calls, SQL errors, and Query's per-call, bound-reader and Rebind forms.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using SqlServerStandIn;
using UtilsExtensionsAndHelpers.Utils.Implimentations;
using Xunit;

namespace UtilsExtensionsAndHelpers.Tests
{
    /// <summary>
    /// MsSqlQuery and Query against the SQL Server stand-in, started here on a free port.
    /// </summary>
    public class MsSqlQueryTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new test class instance for each fact, so CreateItems can create the
        /// Items table in two facts without the second CREATE clashing.
        /// </summary>
        private readonly TdsServer _server = new TdsServer(0);

        /// <summary>
        /// With one pooled connection, a call that does not release its connection makes the next
        /// call time out.
        /// </summary>
        private string ConnectionString
        {
            // Port is read from the running server. Connect Timeout=2 caps the wait for the single
            // pooled connection at about two seconds, so a leaked connection fails fast.
            get { return "Data Source=127.0.0.1," + _server.Port + ";Encrypt=false;User ID=test;Password=test;Max Pool Size=1;Connect Timeout=2"; }
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        /// <summary>
        /// Creates Items and inserts two rows: 1 apple 1.25 active and 2 pear 2.50 inactive, both
        /// with the same Added time and a DBNull Stock.
        /// </summary>
        private void CreateItems()
        {
            new MsSqlQuery(ConnectionString).ExecuteSqlNoResult("CREATE TABLE Items (Id INT, Name NVARCHAR(50), Price DECIMAL(10,2), Added DATETIME, Active BIT, Stock BIGINT)");
            // Each array holds id, name, price and active in that order, and item[0] to item[3]
            // map onto the parameters in that order.
            foreach (var item in new[] { new object[] { 1, "apple", 1.25m, true }, new object[] { 2, "pear", 2.50m, false } })
                new MsSqlQuery(ConnectionString).ExecuteSqlNoResult(
                    "INSERT INTO Items VALUES (@id, @name, @price, @added, @active, @stock)",
                    new[] { new SqlParameter("@id", item[0]), new SqlParameter("@name", item[1]), new SqlParameter("@price", item[2]),
                        new SqlParameter("@added", new DateTime(2024, 1, 2, 3, 4, 5)), new SqlParameter("@active", item[3]), new SqlParameter("@stock", DBNull.Value) });
        }

        [Fact]
        public void SqlStatementsRunWithParametersAndTypedGetters()
        {
            CreateItems();

            // ORDER BY Id fixes the order, so the names come back apple then pear.
            var names = new MsSqlQuery(ConnectionString).ExecuteSqlForMany("SELECT Name FROM Items ORDER BY Id", row => row.GetString("Name")).ToList();
            Assert.Equal(new[] { "apple", "pear" }, names);

            // Reads every column of row 2 into one anonymous object through the typed getters,
            // each looked up by column name.
            var item = new MsSqlQuery(ConnectionString).ExecuteSqlForOne("SELECT * FROM Items WHERE Id = @id", new[] { new SqlParameter("@id", 2) },
                row => new { Id = row.GetInt32("Id"), Price = row.GetDecimal("Price"), Added = row.GetDateTime("Added"), Active = row.GetBoolean("Active"),
                    Stock = row.GetNullableInt64("Stock"), NullStock = row.IsDBNull("Stock"), Name = row.GetString("Name") });
            Assert.Equal(2, item.Id);
            Assert.Equal(2.50m, item.Price);
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), item.Added);
            Assert.False(item.Active);
            // Stock was inserted as DBNull, so the nullable getter gives null and IsDBNull agrees.
            Assert.Null(item.Stock);
            Assert.True(item.NullStock);
            Assert.Equal("pear", item.Name);
        }

        [Fact]
        public void ProceduresMadeWithCreateProcedureRunWithTheirParameters()
        {
            CreateItems();
            // Procedures are created by ordinary SQL calls, and the runs below look them up by
            // name.
            new MsSqlQuery(ConnectionString).ExecuteSqlNoResult("CREATE PROCEDURE RenameItem @id INT, @name NVARCHAR(50) AS UPDATE Items SET Name = @name WHERE Id = @id");
            new MsSqlQuery(ConnectionString).ExecuteSqlNoResult("CREATE PROCEDURE GetItem @id INT AS SELECT Name FROM Items WHERE Id = @id");
            new MsSqlQuery(ConnectionString).ExecuteSqlNoResult("CREATE PROCEDURE ListItems AS SELECT Id FROM Items ORDER BY Id DESC");

            // Renames item 1 from apple to quince, which GetItem then reads back.
            new MsSqlQuery(ConnectionString).ExecuteProcedureNoResult("RenameItem", new[] { new SqlParameter("@id", 1), new SqlParameter("@name", "quince") });

            Assert.Equal("quince", new MsSqlQuery(ConnectionString).ExecuteProcedureForOne("GetItem", new[] { new SqlParameter("@id", 1) }, row => row.GetString("Name")));
            Assert.Equal(new[] { 2, 1 }, new MsSqlQuery(ConnectionString).ExecuteProcedureForMany("ListItems", row => row.GetInt32("Id")).ToList());
            // Calling a procedure that was never created comes back as a SqlException.
            Assert.Throws<SqlException>(() => new MsSqlQuery(ConnectionString).ExecuteProcedureNoResult("Missing"));
        }

        [Fact]
        public void PersistentConnectionServesSeveralCalls()
        {
            // The test owns the connection, and MsSqlQuery uses it for every call. The inner using
            // disposes the query before the connection.
            using (var connection = new SqlConnection(ConnectionString))
            using (var query = new MsSqlQuery(connection, 30, true))
            {
                query.ExecuteSqlNoResult("CREATE TABLE Counts (Value INT)");
                query.ExecuteSqlNoResult("INSERT INTO Counts VALUES (@value)", new[] { new SqlParameter("@value", 7) });
                Assert.Equal(7, query.ExecuteSqlForOne("SELECT SUM(Value) AS Total FROM Counts", row => row.GetInt32("Total")));
                // Still Open after three calls, so the calls did not close the shared connection.
                Assert.Equal(System.Data.ConnectionState.Open, connection.State);
            }
        }

        [Fact]
        public void BadSqlThrowsSqlException()
        {
            // The misspelt keyword makes the server reject the batch, and the message must mention
            // a syntax error.
            var error = Assert.Throws<SqlException>(() => new MsSqlQuery(ConnectionString).ExecuteSqlNoResult("SELEC 1"));
            Assert.Contains("syntax error", error.Message);
        }

        [Fact]
        public void QueryRunsByConnectionStringAndRebinds()
        {
            var runner = new Query();
            // A null parameter array is accepted for a statement without parameters.
            runner.ExecuteNoResult(ConnectionString, "CREATE TABLE Notes (Id INT, Body NVARCHAR(100))", null);
            runner.ExecuteNoResult(ConnectionString, "INSERT INTO Notes VALUES (@id, @body)", new[] { new SqlParameter("@id", 1), new SqlParameter("@body", "first") });
            runner.ExecuteNoResult(ConnectionString, "INSERT INTO Notes VALUES (@id, @body)", new[] { new SqlParameter("@id", 2), new SqlParameter("@body", DBNull.Value) });

            // Row 2's Body is DBNull, which GetString returns as null.
            Assert.Equal(new[] { "first", null }, runner.ExecuteForMany(ConnectionString, "SELECT Body FROM Notes ORDER BY Id", null, row => row.GetString("Body")));
            Assert.Equal(2, runner.ExecuteForOne(ConnectionString, "SELECT COUNT(*) AS Total FROM Notes", null, row => row.GetInt32("Total")));

            var bound = new Query();
            // SetConstructorArgs binds SQL to a parameterless Query, after which Read and the
            // getters work on it like a reader.
            bound.SetConstructorArgs(ConnectionString, "SELECT Body FROM Notes WHERE Id = 1");
            Assert.True(bound.Read());
            Assert.Equal("first", bound.GetString("Body"));
            // Disposed explicitly before the next Query is built, which matters with only one
            // pooled connection.
            bound.Dispose();

            using (var query = new Query(ConnectionString, "SELECT Id, Body FROM Notes WHERE Id >= @from ORDER BY Id", new[] { new SqlParameter("@from", 1) }))
            {
                Assert.True(query.Read());
                Assert.Equal(1, query.GetInt32("Id"));
                Assert.True(query.Read());
                Assert.Null(query.GetString("Body"));
                Assert.False(query.Read());

                // Rebind reruns the same SQL with @from = 2, so Read succeeds again after having
                // returned false, and this time yields only note 2.
                query.Rebind(new[] { new SqlParameter("@from", 2) });
                Assert.True(query.Read());
                Assert.Equal(2, query.GetNullableInt32("Id"));
                Assert.False(query.Read());
            }
        }
    }
}
