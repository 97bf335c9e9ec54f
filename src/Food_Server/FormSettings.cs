/*
 * Modal dialog that edits the [SERIAL] port, speed and reader type in config.ini. The constructor
 * fills three combo boxes with the current values from ConfigHelper. The OK click compares the
 * entries with what is stored, sets SettingsChanged, and then writes all three values back. Cancel
 * writes nothing, so the caller should read SettingsChanged only after OK.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

namespace Food_Server
{
    /// <summary>
    /// 카드리더 환경설정 (포트, 속도, 리더기 타입) - config.ini에 저장
    /// </summary>
    public class FormSettings : Form
    {
        private ComboBox cboPortName;
        private ComboBox cboBaudRate;
        private ComboBox cboReaderType;

        /// <summary>OK로 저장한 값 중 하나라도 바뀌었는지</summary>
        public bool SettingsChanged { get; private set; }

        public FormSettings()
        {
            this.Text = "환경설정";
            this.ClientSize = new Size(300, 160);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            // DropDown lets the user type a port or a speed that is not in the list; the port list
            // is only the ports present when the dialog opens.
            cboPortName = AddRow("포트", 15, ComboBoxStyle.DropDown, SerialPort.GetPortNames());
            cboBaudRate = AddRow("속도", 50, ComboBoxStyle.DropDown, new object[] { "9600", "19200", "38400", "57600", "115200" });
            cboReaderType = AddRow("리더기 타입", 85, ComboBoxStyle.DropDownList, new object[] { "DEFAULT", "HEX" });

            cboPortName.Text = ConfigHelper.GetPortName();
            cboBaudRate.Text = ConfigHelper.GetBaudRate().ToString();
            // Any stored value other than HEX, in any casing, is shown as DEFAULT, because a
            // DropDownList cannot display text that is not one of its items.
            cboReaderType.SelectedItem = ConfigHelper.GetReaderType().ToUpperInvariant() == "HEX" ? "HEX" : "DEFAULT";

            // Because the button has a DialogResult, the dialog closes after BtnOk_Click has run.
            Button btnOk = new Button() { Text = "확인", Location = new Point(130, 120), DialogResult = DialogResult.OK };
            Button btnCancel = new Button() { Text = "취소", Location = new Point(210, 120), DialogResult = DialogResult.Cancel };
            btnOk.Click += BtnOk_Click;
            this.Controls.Add(btnOk);
            this.Controls.Add(btnCancel);
            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
        }

        private ComboBox AddRow(string text, int y, ComboBoxStyle style, object[] items)
        {
            ComboBox comboBox = new ComboBox() { Location = new Point(110, y), Width = 170, DropDownStyle = style };
            comboBox.Items.AddRange(items);
            this.Controls.Add(new Label() { Text = text, Location = new Point(15, y + 3), AutoSize = true });
            this.Controls.Add(comboBox);
            return comboBox;
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            string portName = cboPortName.Text.Trim();
            string baudRate = cboBaudRate.Text.Trim();
            string readerType = cboReaderType.Text;

            // The comparison has to come before the writes, since afterwards the getters would
            // return the new values. The reader type is compared with the raw stored text, so a
            // stored "hex" counts as changed when "HEX" is saved.
            SettingsChanged = portName != ConfigHelper.GetPortName()
                || baudRate != ConfigHelper.GetBaudRate().ToString()
                || readerType != ConfigHelper.GetReaderType();

            // Each WriteValue reads and rewrites the whole file, and keys that are not edited here
            // are left as they were.
            ConfigHelper.WriteValue("SERIAL", "PortName", portName);
            ConfigHelper.WriteValue("SERIAL", "BaudRate", baudRate);
            ConfigHelper.WriteValue("SERIAL", "ReaderType", readerType);
        }
    }
}
