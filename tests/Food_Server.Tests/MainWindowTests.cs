/*
 * Drives the main windows as the program would start them after a licence check, then checks
 * window titles, the per-account update-check flag and card scans reaching the hosted balance
 * screen. Start marks every auth row, signs in at a level, resets the flag through the program's
 * own private routine and shows the window. OpenBalanceScreen and Port then reach into the live
 * window for its child screen and its reader port. Tests must follow this order: the database is
 * reset, config.ini is written, the window is started, and then the reader is scanned.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using Food_Server.Cryptography;
using Xunit;

namespace Food_Server.Tests
{
    public class MainWindowTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so every test starts from a freshly seeded
        /// database.
        /// </summary>
        public MainWindowTests()
        {
            TestSupport.ResetDb();
        }

        /// <summary>What Program.Main does behind the licence check, for the level's window.</summary>
        private static Form1 Start(long level)
        {
            TestSupport.Sql("UPDATE auth SET updatecheck = '1'");
            var account = TestSupport.SignIn(level);
            // Program.ResetUpdateCheck is private and static, so it is found by reflection and
            // invoked with a null target.
            typeof(Form1).Assembly.GetType("Food_Server.Program").GetMethod("ResetUpdateCheck", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .Invoke(null, new object[] { "localhost", TestSupport.Db, account.Code, account.Index, account.Name });
            // Level 3 gets frmMain, which is a Form1, and every other level gets Form1; the false
            // argument is passed exactly as Program.Main passes it.
            var window = level == 3 ? new frmMain(false) : new Form1(false);
            window.Show();
            // The condition is never true, so this just pumps messages for about 300 ms, letting
            // Load handlers open readers and set the title.
            TestSupport.Pump(() => false, 300);
            return window;
        }

        private static PrepaidAccountBalance OpenBalanceScreen(Form1 window)
        {
            window.MainMenuStrip.Items[0].PerformClick();
            window.MainMenuStrip.Items[0].PerformClick();
            TestSupport.Pump(() => false, 300);
            // Single throws unless exactly one MDI child exists, so the two clicks must leave one
            // balance screen, not two.
            return (PrepaidAccountBalance)window.MdiChildren.Single();
        }

        private static SerialPort Port(Form1 window)
        {
            // Get walks up the base types, so the private cardReader field is found on frmMain as
            // well as on Form1.
            var ports = (System.Collections.Generic.List<SerialPort>)TestSupport.Get(TestSupport.Get(window, "cardReader"), "ports");
            return ports.Single();
        }

        [Fact]
        public void AdminWindowHostsTheBalanceScreenAndPassesSingleReaderScans()
        {
            using (var reader = new Reader("main"))
            {
                TestSupport.Config(reader.Path);
                var window = Start(1);
                Assert.Equal("식수관리 (관리자PC) - 식당 (AgentCode : AG00101 User : staff)", window.Text);
                // Ordered by name descending, the rows are 'staff' and then 'old', so "0,1" means
                // only the signed-in row was cleared.
                Assert.Equal("0,1", TestSupport.Column("SELECT updatecheck FROM auth ORDER BY name DESC"));
                var child = OpenBalanceScreen(window);
                Assert.Equal("카드를 리더기에 스캔해주세요... (MDI 모드)", TestSupport.Text(child, "lblStatus"));

                var port = Port(window);
                reader.Scan(port, "0000000001\r\n");
                // Card 0000000001 has 50000 in its authcard row, which the screen shows formatted
                // with a thousands separator.
                Assert.True(TestSupport.Pump(() => TestSupport.Text(child, "lblBalanceValue") == "50,000원"));
                window.Close();
                // Closing the window must release the reader port.
                Assert.False(port.IsOpen);
            }
        }

        [Fact]
        public void WorkWindowPassesMealReaderScans()
        {
            using (var reader = new Reader("lunch"))
            {
                // The main port path does not exist, so the single port found later can only be
                // the lunch meal reader.
                TestSupport.Config("/nonexistent/reader", meal: "Enabled=true\n점심=" + reader.Path);
                var window = Start(3);
                Assert.StartsWith("식수관리 (작업PC) - 식당", window.Text);
                var child = OpenBalanceScreen(window);
                reader.Scan(Port(window), "0000000002\n");
                // Card 0000000002 belongs to a card_type 0 member with no authcard row, so the
                // label must show the non-prepaid text rather than an amount.
                Assert.True(TestSupport.Pump(() => TestSupport.Text(child, "lblBalanceValue") == "후불"));
                window.Close();
            }
        }

        [Fact]
        public void EncryptedTextDecryptsToTheSameText()
        {
            var cipher = new AES256Cipher();
            Assert.Equal("BFEBFBFF000906EA 카드", cipher.Decrypt(cipher.Encrypt("BFEBFBFF000906EA 카드")));
            // Text that is not Base64 makes Decrypt throw FormatException instead of returning
            // anything.
            Assert.Throws<FormatException>(() => cipher.Decrypt("not base64"));
        }
    }
}
