/*
 * Shared fixtures for the UI tests: a MariaDB database rebuilt and seeded per test, config.ini
 * written beside the test binaries, reflection helpers for private fields and methods, and a
 * message pump that lets WinForms run between assertions. Reader starts one virtual serial reader
 * per instance through a bash script and exposes a pair of linked paths. The program opens one
 * path, and Scan writes card lines to the other. Because these helpers share one database, one
 * config file and the global session, tests must run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using WaitingEXE.Session;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Food_Server.Tests
{
    /// <summary>MariaDB on localhost, config.ini, the virtual card reader and the UI pump.</summary>
    static class TestSupport
    {
        public const string Db = "food_test";
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        public static void Sql(string sql, params object[] values)
        {
            // Statements that mention DATABASE connect to the mysql schema, because the test
            // database may have been dropped by the same statement.
            using (var conn = new MySqlConnection("Server=localhost;Uid=root;Pwd=YOUR_DB_PASSWORD;Charset=utf8;Database=" + (sql.Contains("DATABASE") ? "mysql" : Db)))
            using (var cmd = new MySqlCommand(sql, conn))
            {
                // Values bind in order as @p0, @p1 and so on.
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>A fresh database: agent AG001/01 'staff' (password pw), company, team and cards.</summary>
        public static void ResetDb()
        {
            // Dropping and recreating the database gives each test empty tables before the schema
            // and seed rows are loaded.
            Sql("DROP DATABASE IF EXISTS " + Db + "; CREATE DATABASE " + Db);
            Sql(File.ReadAllText(Path.Combine(Dir, "schema.sql")));
            // Staff expires today and 'old' expired yesterday, so sign-in can report both
            // Available and Expired. Cards with no authcard row exercise the no-balance and
            // non-prepaid cases.
            Sql("INSERT INTO auth VALUES ('AG001','01','staff','pw',2,'식당',CURDATE(),'1'), ('AG001','02','old','pw',2,'식당',CURDATE() - INTERVAL 1 DAY,'1');" +
                "INSERT INTO company VALUES (1,'한빛전자'); INSERT INTO c_team VALUES (1,10,'생산팀');" +
                "INSERT INTO members (code,c_index,ct_index,membername,membercard,card_type,lastuseddate) VALUES " +
                "('AG001',1,10,'김선불','0000000001',1,'2026-01-02 12:00:00'), ('AG001',1,10,'이후불','0000000002',0,NULL), " +
                "('AG001',1,10,'박잔액','0000000003',1,NULL), ('AG001',1,10,'최없음','0000000004',1,NULL), ('AG001',1,10,'정헥스','0010597059',1,NULL);" +
                "INSERT INTO authcard VALUES ('0000000001',50000,12000,'2026-03-04 08:30:00'), ('0000000003',0,0,NULL), ('0010597059',10000,0,NULL)");
        }

        /// <summary>The first column of a query's rows, joined with commas.</summary>
        public static string Column(string sql)
        {
            // This query runs through the account in SessionCenter.Shared, so SignIn must have
            // been called first.
            var result = new WaitingEXE.SQLData.MySqlSessionConnection(SessionCenter.Shared.Account).SqlDataTableExecute(sql);
            return string.Join(",", ((System.Data.DataTable)result.BindingSource.DataSource).Rows.Cast<System.Data.DataRow>().Select(r => r[0]));
        }

        public static SessionAccount SignIn(long level)
        {
            // Every auth row gets the requested level before sign-in, so the returned account
            // carries that level.
            Sql("UPDATE auth SET level = @p0", level);
            var account = SessionAuth.Auth("localhost", Db, "staff", "pw", "0", "AG001", "01");
            Assert.Equal(AccountState.Available, account.State);
            // The account is stored globally because forms and Column read the session from
            // SessionCenter.
            return SessionCenter.Shared.Account = account;
        }

        /// <summary>config.ini beside the tests with the network check pointed at this machine.</summary>
        public static void Config(string port, string readerType = "DEFAULT", string targetIP = "127.0.0.1", string meal = "Enabled=false")
        {
            // Each call replaces the whole file. Meal is written as raw lines under MEAL_READER,
            // so callers can pass any set of keys.
            File.WriteAllText(Path.Combine(Dir, "config.ini"), string.Format(
                "[SERIAL]\nPortName={0}\nBaudRate=9600\nReaderType={1}\n[NETWORK]\nTargetIP={2}\n[MEAL_READER]\n{3}\n",
                port, readerType, targetIP, meal));
        }

        public static object Get(object o, string field)
        {
            var type = o.GetType();
            while (type.GetField(field, BindingFlags.NonPublic | BindingFlags.Instance) == null) type = type.BaseType;
            return type.GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static object Call(object o, string method, params object[] args)
        {
            // Passing a Type calls a static method with a null target; passing an instance calls
            // on that object.
            var type = o as Type ?? o.GetType();
            return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).Invoke(o is Type ? null : o, args);
        }

        public static string Text(Form form, string label)
        {
            return ((Label)Get(form, label)).Text;
        }

        /// <summary>Runs the UI message loop until the condition holds or the time runs out.</summary>
        public static bool Pump(Func<bool> until, int ms = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!until())
            {
                // The timeout returns false instead of throwing, so callers wrap Pump in
                // Assert.True. A condition that is never true gives a fixed pause.
                if (watch.ElapsedMilliseconds > ms) return false;
                Application.DoEvents();
                // Sleeping between message passes keeps the loop from spinning while a serial port
                // or socat catches up.
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>A balance screen for the signed-in account, shown; it opens its reader on Load.</summary>
        public static PrepaidAccountBalance Screen(bool standalone = true)
        {
            // The form opens its reader during Load, so config.ini must already be written.
            var form = new PrepaidAccountBalance(false) { StandaloneMode = standalone };
            form.Show();
            Pump(() => false, 300);
            return form;
        }

        public static PrepaidAccountBalance Scan(PrepaidAccountBalance form, string card)
        {
            // The card text is fed straight to the handler, bypassing any serial port.
            form.OnCardDataReceived(card);
            return form;
        }
    }

    /// <summary>One virtual card reader (stubs/virtual-reader.sh): Path is the port, Path.card the card side.</summary>
    sealed class Reader : IDisposable
    {
        private readonly Process socat;
        public readonly string Path;

        public Reader(string name)
        {
            // Each reader has a fixed name in the temp directory, so two readers in one test need
            // different names.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "food_" + name);
            // Leftover links from an earlier run are removed first, so the wait below only
            // succeeds for the new ones.
            RemoveLinks();
            socat = Process.Start(new ProcessStartInfo("bash", "\"" + System.IO.Path.Combine(TestSupport.Dir, "virtual-reader.sh") + "\" " + Path) { UseShellExecute = false });
            // Both links must exist before a form tries to open the port.
            Assert.True(TestSupport.Pump(() => File.Exists(Path) && File.Exists(Path + ".card")));
        }

        /// <summary>Writes the card's line to the reader, then raises DataReceived on the program's port
        /// (Mono's SerialPort never raises it by itself).</summary>
        public void Scan(SerialPort port, string line)
        {
            using (var card = new FileStream(Path + ".card", FileMode.Open, FileAccess.Write))
            {
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(line);
                card.Write(bytes, 0, bytes.Length);
            }
            // The program's port must have buffered the whole line before the event is raised, or
            // the handler could read only part of it.
            Assert.True(TestSupport.Pump(() => port.BytesToRead >= line.Length));
            // SerialDataReceivedEventArgs has no public constructor, so it is created through its
            // non-public one with SerialData.Chars.
            var args = (SerialDataReceivedEventArgs)Activator.CreateInstance(typeof(SerialDataReceivedEventArgs),
                BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { SerialData.Chars }, null);
            typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(SerialDataReceivedEventArgs) }, null).Invoke(port, new object[] { args });
        }

        public void Dispose()
        {
            // The process is killed and waited on before its links are deleted, so it cannot
            // recreate them.
            socat.Kill();
            socat.WaitForExit();
            RemoveLinks();
        }

        /// <summary>A killed socat leaves its links behind, pointing at pty numbers that get reused.</summary>
        private void RemoveLinks()
        {
            File.Delete(Path);
            File.Delete(Path + ".card");
        }
    }
}
