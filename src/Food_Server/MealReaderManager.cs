/*
 * Opens serial card readers, either one per meal type from [MEAL_READER] or a single untyped one,
 * and turns their text into card numbers. Each port has its own line buffer. Its DataReceived
 * handler runs off the UI thread, splits the text on '\n', normalizes each line with the supplied
 * function and the current ReaderType, and raises CardScanned on the owner's UI thread through
 * BeginInvoke. Only ports that opened are kept, and Dispose closes them.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;

namespace Food_Server
{
    /// <summary>
    /// 식수타입별(아침/점심/저녁/추가) 카드리더기 관리
    /// - config.ini [MEAL_READER] 의 식수타입별 포트를 각각 열고, 스캔을 owner의 UI 스레드로 전달
    /// </summary>
    public class MealReaderManager : IDisposable
    {
        /// <summary>
        /// This is the order in which readers are opened and listed in the summary. The names are
        /// also the config keys that are read.
        /// </summary>
        public static readonly string[] MealTypes = { "아침", "점심", "저녁", "추가" };

        private readonly Control owner;
        /// <summary>
        /// Called as normalize(line, readerType) and returns the card number that is passed on;
        /// Form1 supplies PrepaidAccountBalance.NormalizeCardInputForReader.
        /// </summary>
        private readonly Func<string, string, string> normalize;
        /// <summary>
        /// Holds only ports that opened; a port that fails to open is disposed at once and never
        /// added.
        /// </summary>
        private readonly List<SerialPort> ports = new List<SerialPort>();

        /// <summary>(식수구분, 카드번호) - owner의 UI 스레드에서 발생</summary>
        public event Action<string, string> CardScanned;

        /// <summary>식수타입별 포트와 열기 결과 (한 줄에 하나)</summary>
        public string LastOpenSummary { get; private set; } = "";

        public MealReaderManager(Control owner, Func<string, string, string> normalize)
        {
            this.owner = owner;
            this.normalize = normalize;
        }

        /// <summary>포트가 설정된 식수타입별 리더기를 연다. 하나 이상 열리면 true</summary>
        public bool Open()
        {
            StringBuilder summary = new StringBuilder();
            foreach (string mealType in MealTypes)
            {
                string portName = ConfigHelper.ReadValue("MEAL_READER", mealType, "");
                // A missing key also yields "" through the default, so an absent key and an empty
                // one are both skipped.
                if (portName.Length == 0)
                {
                    summary.AppendLine(mealType + " : 포트 미설정");
                    continue;
                }
                string error = OpenPort(mealType, portName);
                summary.AppendLine(string.Format("{0} : {1} {2}", mealType, portName, error == null ? "열림" : "열기 실패 - " + error));
            }
            LastOpenSummary = summary.ToString().TrimEnd();
            // The count includes ports opened earlier through OpenPort, so true does not mean this
            // call opened one.
            return ports.Count > 0;
        }

        /// <summary>
        /// 리더기 하나를 단일 리더기와 같은 설정(8-N-1, config.ini 속도)으로 연다.
        /// 성공하면 null, 실패하면 오류 메시지. mealType이 null이면 식수구분 없는 리더기
        /// </summary>
        public string OpenPort(string mealType, string portName)
        {
            // The baud rate is read once, when the port opens; a later change in config.ini takes
            // effect only after reopening.
            SerialPort port = new SerialPort(portName, ConfigHelper.GetBaudRate(), Parity.None, 8, StopBits.One);
            port.Handshake = Handshake.None;
            port.ReadTimeout = 500;
            port.WriteTimeout = 500;
            // Each port's own buffer is captured by the handler, so partial lines from different
            // readers never mix.
            StringBuilder buffer = new StringBuilder();
            port.DataReceived += (sender, e) => Port_DataReceived(port, buffer, mealType);
            try
            {
                port.Open();
                ports.Add(port);
                return null;
            }
            catch (Exception ex)
            {
                port.Dispose();
                return ex.Message;
            }
        }

        private void Port_DataReceived(SerialPort port, StringBuilder buffer, string mealType)
        {
            try
            {
                string indata = port.ReadExisting();
                if (string.IsNullOrEmpty(indata)) return;

                // DataReceived runs on background threads, so the lock makes calls for the same
                // port take turns on its buffer.
                lock (buffer)
                {
                    buffer.Append(indata);
                    string combined = buffer.ToString();
                    int newlineIndex;
                    while ((newlineIndex = combined.IndexOf('\n')) >= 0)
                    {
                        // Only a '\n' ends a line; the '\r' and '\n' around it are trimmed, so
                        // "0000000001\r\n" gives "0000000001".
                        string line = combined.Substring(0, newlineIndex + 1).Trim('\r', '\n');
                        combined = combined.Substring(newlineIndex + 1);
                        // ReaderType is read again for every line, so switching to HEX affects the
                        // next scan without reopening the port.
                        string cardData = normalize(line, ConfigHelper.GetReaderType());
                        // cardData is a fresh local on each pass, so every queued call carries its
                        // own card. BeginInvoke does not wait for the UI thread.
                        owner.BeginInvoke(new Action(() => CardScanned?.Invoke(mealType, cardData)));
                    }
                    // The leftover text waits for its newline in the next chunk. If more than 8192
                    // characters have built up with no newline, they are dropped.
                    buffer.Clear().Append(combined.Length > 8192 ? "" : combined);
                }
            }
            catch (Exception ex)
            {
                // Errors while reading or normalizing are only logged, and the rest of that chunk
                // is lost.
                Console.WriteLine("[식수타입별 리더기] 데이터 수신 오류 (" + mealType + "): " + ex.Message);
            }
        }

        public void Dispose()
        {
            foreach (SerialPort port in ports)
            {
                if (port.IsOpen) port.Close();
                port.Dispose();
            }
            // Clearing the list makes a second Dispose do nothing, and a later Open counts only
            // new ports.
            ports.Clear();
        }
    }
}
