/*
 * Checks how the balance screen opens card readers from config.ini: one reader per meal entry when
 * meal readers are enabled, a status message when none opens, and the single main reader
 * otherwise. Each test writes config.ini before it creates the screen, because the screen reads
 * the file and opens its ports on Load. Scans go through the virtual readers, and the screen's
 * labels are polled with the message pump. The settings test also checks that saving the dialog
 * rewrites config.ini without dropping sections it does not edit.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Food_Server.Tests
{
    public class ReaderSettingsTests
    {
        public ReaderSettingsTests()
        {
            TestSupport.ResetDb();
            // Each test runs with the shared session signed in at level 2 on a fresh database.
            TestSupport.SignIn(2);
        }

        [Fact]
        public void MealReadersOpenTheirPortsAndPassScansToTheScreen()
        {
            using (var breakfast = new Reader("breakfast"))
            using (var lunch = new Reader("lunch"))
            {
                // Enabled=1 counts as on, just as "true" does. The dinner path does not exist, and
                // the extra entry has an empty value.
                TestSupport.Config("/nonexistent/reader", meal: "Enabled=1\n아침=" + breakfast.Path + "\n점심=" + lunch.Path + "\n저녁=/nonexistent/dinner\n추가=");
                var form = TestSupport.Screen();
                var manager = (MealReaderManager)TestSupport.Get(form, "mealReaderManager");
                // The summary has one line per attempted port in config order; the first two must
                // report open.
                Assert.Equal(new[] { "아침 : " + breakfast.Path + " 열림", "점심 : " + lunch.Path + " 열림" }, manager.LastOpenSummary.Split('\n').Take(2));
                // A port that fails to open still gets a summary line, which starts with its
                // failure text.
                Assert.StartsWith("저녁 : /nonexistent/dinner 열기 실패", manager.LastOpenSummary.Split('\n')[2]);
                Assert.Equal("카드를 리더기에 스캔해주세요... (식수타입별)", TestSupport.Text(form, "lblStatus"));

                var ports = (List<SerialPort>)TestSupport.Get(manager, "ports");
                // Only the lunch port is scanned, to show that any open meal port feeds the same
                // screen.
                lunch.Scan(ports.Single(p => p.PortName == lunch.Path), "0000000001\r\n");
                Assert.True(TestSupport.Pump(() => TestSupport.Text(form, "lblMemberNameValue") == "김선불"));
                form.Close();
                // Closing the form must close the ports and also empty the manager's list.
                Assert.False(ports.Any());
            }
        }

        [Fact]
        public void NoMealReaderOpenedShowsTheStatus()
        {
            // No meal port opens here, so the screen shows the configuration error status instead
            // of the prompt.
            TestSupport.Config("/nonexistent/reader", meal: "Enabled=true\n추가=/nonexistent/extra");
            var form = TestSupport.Screen();
            Assert.Equal("식수타입별 리더기를 열 수 없습니다. 환경설정을 확인하세요.", TestSupport.Text(form, "lblStatus"));
            form.Close();
        }

        [Fact]
        public void SettingsSavedByTheDialogReopenTheReaderOnTheNewPort()
        {
            using (var first = new Reader("first"))
            using (var second = new Reader("second"))
            {
                // With meal readers off, the main SERIAL port is used. The COM7 lunch entry is
                // only there to prove that saving keeps it.
                TestSupport.Config(first.Path, meal: "Enabled=false\n점심=COM7");
                File.AppendAllText(Path.Combine(TestSupport.Dir, "config.ini"), "[POS]\nNo=kept\n");
                var form = TestSupport.Screen();
                Assert.Equal(first.Path, ((SerialPort)TestSupport.Get(form, "serialPort")).PortName);

                var answer = new Timer() { Interval = 200 };
                answer.Tick += (s, e) =>
                {
                    var dialog = Application.OpenForms.OfType<FormSettings>().FirstOrDefault();
                    // Ticks that fire before the dialog appears do nothing, and stopping the timer
                    // keeps it from acting twice.
                    if (dialog == null) return;
                    answer.Stop();
                    // The first combo box is the port name and the last is the reader type.
                    dialog.Controls.OfType<ComboBox>().First().Text = second.Path;
                    dialog.Controls.OfType<ComboBox>().Last().SelectedItem = "HEX";
                    ((Button)dialog.AcceptButton).PerformClick();
                };
                answer.Start();
                form.ContextMenuStrip.Items[0].PerformClick();

                var port = (SerialPort)TestSupport.Get(form, "serialPort");
                // Saving must close the old port and open the new one.
                Assert.Equal(second.Path, port.PortName);
                Assert.True(port.IsOpen);
                Assert.Equal("HEX", ConfigHelper.GetReaderType());
                // The target IP, the meal entry and the POS section all keep their earlier values
                // after the dialog rewrites the file.
                Assert.Equal(new[] { "127.0.0.1", "COM7", "kept" },
                    new[] { ConfigHelper.ReadValue("NETWORK", "TargetIP", ""), ConfigHelper.ReadValue("MEAL_READER", "점심", ""), ConfigHelper.ReadValue("POS", "No", "") });
                second.Scan(port, "00A1B2C3\n");
                // In HEX mode the scanned text must resolve to the seeded card 0010597059 and show
                // its member.
                Assert.True(TestSupport.Pump(() => TestSupport.Text(form, "lblMemberNameValue") == "정헥스"));
                form.Close();
            }
        }
    }
}
