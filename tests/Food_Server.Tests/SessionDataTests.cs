/*
 * Tests the WaitingEXE session layer against the test database: sign-in results for valid, expired
 * and failing credentials or hosts, and the edit cycle of a query result. The result's bound
 * DataTable is edited directly, and Insert, Update, Delete and Reject write changes back or
 * discard them. After each step Column reads the real table through a separate connection.
 */
using System.Data;
using WaitingEXE.Session;
using WaitingEXE.SQLData;
using Xunit;

namespace Food_Server.Tests
{
    public class SessionDataTests
    {
        public SessionDataTests()
        {
            TestSupport.ResetDb();
        }

        [Fact]
        public void SignInReportsAvailableExpiredAndNotConnected()
        {
            // Staff was seeded at level 2 with today's expiry, so the account is Available.
            var account = SessionAuth.Auth("localhost", TestSupport.Db, "staff", "pw", "0", "AG001", "01");
            Assert.Equal(AccountState.Available, account.State);
            Assert.Equal(2, account.Level);
            Assert.Equal("식당", account.Company);

            // The 'old' row expired yesterday, which gives Expired rather than NotConnected.
            Assert.Equal(AccountState.Expired, SessionAuth.Auth("localhost", TestSupport.Db, "old", "pw", "0", "AG001", "02").State);
            Assert.Equal(AccountState.NotConnected, SessionAuth.Auth("localhost", TestSupport.Db, "staff", "wrong", "0", "AG001", "01").State);
            // A different loopback host with valid credentials also reports NotConnected.
            Assert.Equal(AccountState.NotConnected, SessionAuth.Auth("127.0.0.2", TestSupport.Db, "staff", "pw", "0", "AG001", "01").State);
        }

        [Fact]
        public void QueryResultIsWrittenBack()
        {
            var conn = new MySqlSessionConnection(TestSupport.SignIn(1));
            var result = conn.SqlDataTableExecute("SELECT c_index, c_name FROM company ORDER BY c_index");
            var table = (DataTable)result.BindingSource.DataSource;
            string Names() => TestSupport.Column("SELECT c_name FROM company ORDER BY c_index");

            table.Rows.Add(2, "둘");
            Assert.True(result.HasChanged());
            // Insert returns the number of rows written and accepts the changes, so HasChanged
            // turns false.
            Assert.Equal(1, result.Insert(table, true, null));
            Assert.False(result.HasChanged());
            Assert.Equal("한빛전자,둘", Names());

            table.Rows[1]["c_name"] = "셋";
            Assert.Equal(1, result.Update(null));
            table.Rows[0]["c_name"] = "바뀜";
            // Reject discards only the unsaved rename, so row 0 keeps its stored name.
            result.Reject();
            Assert.Equal("한빛전자", table.Rows[0]["c_name"]);
            Assert.Equal("한빛전자,셋", Names());

            // The row at index 1 is deleted, which leaves only the seeded company.
            Assert.Equal(1, result.Delete(1, true, null));
            Assert.Equal("한빛전자", Names());

            TestSupport.Sql("INSERT INTO company VALUES (5, '밖')");
            result.ReloadData();
            // ReloadData picks up the row inserted by another connection, giving 2 rows.
            Assert.Equal(2, result.BindingSource.Count);

            var transaction = conn.BeginTransaction();
            table.Rows.Add(6, "안");
            result.Insert(table, true, transaction);
            // The insert inside the transaction is already visible in the binding source.
            Assert.Equal(3, result.BindingSource.Count);
            transaction.Rollback();
            result.ReloadData();
            conn.Close();
            // After the rollback, the row inserted inside the transaction is gone from the
            // database.
            Assert.Equal("한빛전자,밖", Names());
        }
    }
}
