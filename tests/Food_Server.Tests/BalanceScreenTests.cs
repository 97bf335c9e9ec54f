/*
 * End-to-end tests of the PrepaidAccountBalance screen against a reset test database. The
 * constructor signs in, points the reader config at a path that does not exist, and inserts 35
 * lunch records for card 0000000001, one per hour going back. Scans are sent either through a
 * Reader object onto the screen's real SerialPort or directly through TestSupport.Scan. Pump then
 * waits, with a time limit, for the asynchronous UI result. The tests cover lookups, HEX
 * conversion, balance colours, failed lookups, duplicate suppression and clearing, offline
 * behaviour and the update step at start-up.
 */
using System.IO;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;
using Xunit;

namespace Food_Server.Tests
{
    public class BalanceScreenTests
    {
        public BalanceScreenTests()
        {
            TestSupport.ResetDb();
            TestSupport.SignIn(2);
            // A reader path that cannot exist means no port opens for tests that do not need one.
            TestSupport.Config("/nonexistent/reader");
            // @p0 takes i, so the rows are 0 to 34 hours old.
            for (int i = 0; i < 35; i++)
                TestSupport.Sql("INSERT INTO foodsales (code, membercard, usedtime, mealtype) VALUES ('AG001', '0000000001', NOW() - INTERVAL @p0 HOUR, '점심')", i);
        }

        [Fact]
        public void StandaloneScreenLooksUpCardsScannedOnTheReader()
        {
            using (var reader = new Reader("single"))
            {
                // The config must point at the reader before the screen is created, because the
                // test expects the port to be open right after creation.
                TestSupport.Config(reader.Path);
                var form = TestSupport.Screen();
                Assert.Contains("AgentCode : AG00101 User : staff", form.Text);
                // The screen's private port is read by reflection so that data can be written to
                // it and its state checked.
                var port = (SerialPort)TestSupport.Get(form, "serialPort");
                Assert.True(port.IsOpen);

                // The line ends in CRLF, and the card number is shown without it.
                reader.Scan(port, "0000000001\r\n");
                Assert.True(TestSupport.Pump(() => TestSupport.Text(form, "lblBalanceValue") == "50,000원"));
                Assert.Equal("0000000001", TestSupport.Text(form, "lblCardNumberValue"));
                Assert.Equal("김선불", TestSupport.Text(form, "lblMemberNameValue"));
                Assert.Equal("한빛전자", TestSupport.Text(form, "lblCompanyValue"));
                Assert.Equal("생산팀", TestSupport.Text(form, "lblTeamValue"));
                Assert.Equal("선불", TestSupport.Text(form, "lblCardTypeValue"));
                Assert.Equal("12,000원", TestSupport.Text(form, "lblUsedValue"));
                Assert.Contains("08:30", TestSupport.Text(form, "lblLastUsedValue"));
                // Although 35 rows exist for this card, the history grid is expected to show 30.
                Assert.Equal(30, ((DataGridView)TestSupport.Get(form, "dgvHistory")).Rows.Count);

                // The reader type is switched to HEX while the port stays open; the next scan must
                // already be converted.
                TestSupport.Config(reader.Path, "HEX");
                reader.Scan(port, "00:A1:B2:C3\n");
                Assert.True(TestSupport.Pump(() => TestSupport.Text(form, "lblMemberNameValue") == "정헥스"));
                // The HEX digits A1B2C3 are 10597059 in decimal, padded on the left to ten digits.
                Assert.Equal("0010597059", TestSupport.Text(form, "lblCardNumberValue"));
                // This card's lookup leaves the history grid without a data source.
                Assert.Null(((DataGridView)TestSupport.Get(form, "dgvHistory")).DataSource);
                form.Close();
                // Closing the form must also close its serial port.
                Assert.False(port.IsOpen);
            }
        }
    
        [Fact]
        public void HexReaderKeepsShortLinesAndTheLastEightDigits()
        {
            // Under "hex" in lower case, a short line comes back unchanged. "12 FF FF FF FF" keeps
            // its last eight hex digits, FFFFFFFF = 4294967295. DEFAULT returns the input as is,
            // spaces included.
            Assert.Equal("ABC", TestSupport.Call(typeof(PrepaidAccountBalance), "NormalizeCardInputForReader", "ABC", "hex"));
            Assert.Equal("4294967295", TestSupport.Call(typeof(PrepaidAccountBalance), "NormalizeCardInputForReader", "12 FF FF FF FF", "hex"));
            Assert.Equal("12 FF", TestSupport.Call(typeof(PrepaidAccountBalance), "NormalizeCardInputForReader", "12 FF", "DEFAULT"));
        }

        [Fact]
        public void BalanceColourBands()
        {
            var form = TestSupport.Screen();
            TestSupport.Scan(form, "0000000003");
            Assert.Equal("0원", TestSupport.Text(form, "lblBalanceValue"));
            // Card 0000000003 has a zero balance, which shows in red.
            Assert.Equal(Color.Red, ((Label)TestSupport.Get(form, "lblBalanceValue")).ForeColor);
            // A balance of 9,999 shows in orange, while 10,000 on card 0010597059 shows in yellow.
            TestSupport.Sql("UPDATE authcard SET accountbalance = 9999 WHERE membercard = '0000000001'");
            TestSupport.Scan(form, "0000000001");
            Assert.Equal(Color.Orange, ((Label)TestSupport.Get(form, "lblBalanceValue")).ForeColor);
            TestSupport.Scan(form, "0010597059");
            Assert.Equal("10,000원", TestSupport.Text(form, "lblBalanceValue"));
            Assert.Equal(Color.Yellow, ((Label)TestSupport.Get(form, "lblBalanceValue")).ForeColor);
            form.Close();
        }

        [Fact]
        public void CardsWithoutABalance()
        {
            // An unknown card is still shown by number, with an empty member name and a [미등록]
            // status.
            var form = TestSupport.Scan(TestSupport.Screen(), "9999999999");
            Assert.StartsWith("[미등록]", TestSupport.Text(form, "lblStatus"));
            Assert.Equal("9999999999", TestSupport.Text(form, "lblCardNumberValue"));
            Assert.Equal("", TestSupport.Text(form, "lblMemberNameValue"));

            TestSupport.Scan(form, "0000000004");
            // Card 0000000004 produces an authcard error, and the balance shows 조회불가.
            Assert.Equal("조회불가", TestSupport.Text(form, "lblBalanceValue"));
            Assert.StartsWith("[오류] authcard", TestSupport.Text(form, "lblStatus"));

            TestSupport.Scan(form, "0000000002");
            // For postpaid card 0000000002, the balance and the card type both show 후불.
            Assert.Equal("후불", TestSupport.Text(form, "lblBalanceValue"));
            Assert.Equal("후불", TestSupport.Text(form, "lblCardTypeValue"));
            Assert.StartsWith("[조회완료] 후불카드 - 이후불", TestSupport.Text(form, "lblStatus"));

            TestSupport.Scan(form, "0000000001");
            // With the table renamed, the next lookup fails, the status shows the general error
            // and the balance is blanked.
            TestSupport.Sql("RENAME TABLE authcard TO authcard_off");
            TestSupport.Scan(form, "0000000003");
            Assert.StartsWith("[오류] 조회 중 오류 발생", TestSupport.Text(form, "lblStatus"));
            Assert.Equal("", TestSupport.Text(form, "lblBalanceValue"));
            form.Close();
        }

        [Fact]
        public void SameCardWithinThreeSecondsIsIgnoredAndDetailsClearAfterTen()
        {
            // The same card is scanned twice in a row, and the second scan is rejected as a
            // duplicate.
            var form = TestSupport.Scan(TestSupport.Scan(TestSupport.Screen(), "0000000001"), "0000000001");
            Assert.StartsWith("[중복방지]", TestSupport.Text(form, "lblStatus"));
            // Within 4 seconds the status moves on to [처리완료] while the member details stay on
            // screen.
            Assert.True(TestSupport.Pump(() => TestSupport.Text(form, "lblStatus").StartsWith("[처리완료]"), 4000));
            Assert.Equal("김선불", TestSupport.Text(form, "lblMemberNameValue"));
            // Once the 3-second window has passed, the same card is looked up again.
            TestSupport.Scan(form, "0000000001");
            Assert.StartsWith("[조회완료]", TestSupport.Text(form, "lblStatus"));
            // Within 11 seconds the details clear and the scan prompt returns.
            Assert.True(TestSupport.Pump(() => TestSupport.Text(form, "lblCardNumberValue") == "", 11000));
            Assert.Equal("카드를 리더기에 스캔해주세요...", TestSupport.Text(form, "lblStatus"));
            form.Close();
        }

        [Fact]
        public void OfflineScreenWarnsAndIgnoresScansUntilTheTargetAnswers()
        {
            // The configured target address cannot be reached, so the network check reports the
            // screen as offline.
            TestSupport.Config("/nonexistent/reader", targetIP: "fe80::1%999");
            var form = TestSupport.Screen();
            // The timer handler is called directly rather than waiting for the timer.
            TestSupport.Call(form, "NetworkCheckTimer_Tick", null, null);
            Assert.True(TestSupport.Pump(() => TestSupport.Text(form, "lblStatus") == "인터넷상태가 불안정합니다. 조회불가"));
            Assert.True(((Label)TestSupport.Get(form, "lblNetworkWarning")).Visible);
            // While offline, a scan is ignored and no card number appears.
            TestSupport.Scan(form, "0000000001");
            Assert.Equal("", TestSupport.Text(form, "lblCardNumberValue"));

            // The private target is switched to loopback, and one check brings the screen back
            // online and hides the warning.
            typeof(PrepaidAccountBalance).GetField("targetIP", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(form, "127.0.0.1");
            TestSupport.Call(form, "CheckNetworkStatus");
            Assert.True(TestSupport.Pump(() => TestSupport.Text(form, "lblStatus") == "카드를 리더기에 스캔해주세요..."));
            Assert.False(((Label)TestSupport.Get(form, "lblNetworkWarning")).Visible);
            form.Close();
        }

        [Fact]
        public void UpdateOnStartRunsTheScriptAndReplacesTheProgram()
        {
            string home = Directory.GetCurrentDirectory(), work = Path.Combine(Path.GetTempPath(), "food_update");
            Directory.CreateDirectory(Path.Combine(work, "tmp"));
            // The first statement sets every row to 7 and the second sets staff to 8, so ordering
            // by name descending yields "8,7".
            File.WriteAllText(Path.Combine(work, "tmp", "script.sql"), "UPDATE auth SET updatecheck = '7'; UPDATE auth SET updatecheck = '8' WHERE name = 'staff'");
            File.WriteAllText(Path.Combine(work, "tmp", "Food_Server.exe"), "new");
            File.WriteAllText(Path.Combine(work, "Food_Server.exe"), "old");
            // Replace.txt is an empty marker file that must be gone after a successful update.
            File.WriteAllText(Path.Combine(work, "Replace.txt"), "");
            // The screen is opened with the current directory set to the work folder; the finally
            // block restores it so later tests are not affected.
            System.Action start = () =>
            {
                Directory.SetCurrentDirectory(work);
                try
                {
                    TestSupport.Screen().Close();
                }
                finally
                {
                    Directory.SetCurrentDirectory(home);
                }
            };
            start();
            // After a successful run, the program file holds the tmp copy and both tmp and the
            // marker are removed.
            Assert.Equal("new", File.ReadAllText(Path.Combine(work, "Food_Server.exe")));
            Assert.False(Directory.Exists(Path.Combine(work, "tmp")));
            Assert.False(File.Exists(Path.Combine(work, "Replace.txt")));
            Assert.Equal("8,7", TestSupport.Column("SELECT updatecheck FROM auth ORDER BY name DESC"));

            // A script that fails stops the update and keeps tmp for the next start.
            Directory.CreateDirectory(Path.Combine(work, "tmp"));
            File.WriteAllText(Path.Combine(work, "tmp", "script.sql"), "UPDATE nosuchtable SET x = 1");
            File.WriteAllText(Path.Combine(work, "tmp", "Food_Server.exe"), "newer");
            start();
            // The failed script leaves the program file at "new" rather than "newer", and the
            // script stays in tmp.
            Assert.Equal("new", File.ReadAllText(Path.Combine(work, "Food_Server.exe")));
            Assert.True(File.Exists(Path.Combine(work, "tmp", "script.sql")));
        }
    }
}
