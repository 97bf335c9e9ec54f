using System.Data;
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
            T.ResetDb();
            T.SignIn(2);
        }

        [Fact]
        public void StandaloneScreenLooksUpCardsScannedOnTheReader()
        {
            using (var reader = new Reader("single"))
            {
                T.Config(reader.Path);
                var form = T.Screen();
                Assert.Contains("AgentCode : AG00101 User : staff", form.Text);
                var port = (SerialPort)T.Get(form, "serialPort");
                Assert.True(port.IsOpen);

                reader.Scan(port, "0000000001\r\n");
                Assert.True(T.Pump(() => T.Text(form, "lblBalanceValue") == "50,000원"));
                Assert.Equal("0000000001", T.Text(form, "lblCardNumberValue"));
                Assert.Equal("김선불", T.Text(form, "lblMemberNameValue"));
                Assert.Equal("한빛전자", T.Text(form, "lblCompanyValue"));
                Assert.Equal("생산팀", T.Text(form, "lblTeamValue"));
                Assert.Equal("선불", T.Text(form, "lblCardTypeValue"));
                Assert.Equal("12,000원", T.Text(form, "lblUsedValue"));
                Assert.Contains("08:30", T.Text(form, "lblLastUsedValue"));
                form.Close();
            }
        }
    }
}
