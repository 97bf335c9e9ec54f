/*
 * Checks the command-line arguments, authenticates the account and checks a CPU-bound licence
 * before opening one of three main forms. Main needs exactly 13 arguments, passes several of them
 * to SessionAuth.Auth, and continues only on AccountState.Available. Next, CheckAndStoreCpuId
 * compares the encrypted processor ID with the key in config.ini. If they differ, it asks for a
 * date-derived password and can end the process. After a test connection succeeds, the session is
 * published through SessionCenter.Shared and the auth row's updatecheck is reset. The session
 * level then selects the form.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;
using System.Management;
using MySql.Data.MySqlClient;
using WaitingEXE;
using Microsoft.VisualBasic;
using WaitingEXE.SQLData;
using System.IO;
using WaitingEXE.Session;
using Food_Server.Cryptography;

namespace Food_Server
{
    static class Program
    {
	    [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // With any other argument count, authentication is never reached; every path through
            // this block ends with the failure message and return.
            if (args.Length != 13)
            {
                var answer = MessageBox.Show("DATABASE초기화\n \n진행하시겠습니까?", Application.ProductName, MessageBoxButtons.YesNo);
                if (answer == DialogResult.Yes)
                {
                    var password = Microsoft.VisualBasic.Interaction.InputBox("Input Password", Application.ProductName, "");
                    if (password == "YOUR_ADMIN_PASSWORD")
                    {
                        MessageBox.Show(string.Format("로그인실패사유!:[{0}] 종료합니다.", args.Length, Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation));
                    }
                    else
                    {
                        MessageBox.Show("DATABASE 초기화 실패!\n \n시스템 개발사에 연락바랍니다.\n \nCALLCENTER : 1600-0000", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                }
                MessageBox.Show("DATABASE 초기화 실패!\n \n시스템 개발사에 연락바랍니다.\n \nCALLCENTER : 1600-0000", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // args[2] carries both values. The code comes from its left (up to 5 characters) and
            // the index from its right (up to 2), so a 7-character argument such as ABCDE01 splits
            // into ABCDE and 01.
            string code = String_Extension.Left(args[2], 5);	// code		: Auth Code, Max Length : 5
            string codeindex = String_Extension.Right(args[2], 2);
            /// codeindex	: Auth Index, Max Length : 2
            bool updated = Convert.ToBoolean(args[5]);

            string auto_port = args[6]; // workPc client 자동상판 가능 유무

            // args[0] is the server and args[1] the database, as ResetUpdateCheck uses them.
            // args[3] is also the auth row's name column.
            SessionAccount session = SessionAuth.Auth(args[0], args[1], args[3], args[4], auto_port, code, codeindex);
            switch (session.State)
            {
                case AccountState.NotConnected:
                    MessageBox.Show("인증실패!\n \nNotConnected 계정을 확인하세요.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    break;
                case AccountState.Expired:
                    MessageBox.Show("인증실패!\n \nExpired계정을 확인하세요.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    break;
                // The licence check comes first because it may terminate the process before any
                // connection is opened.
                case AccountState.Available:
                    // CPU ID 확인 및 정품인증키 처리
                    CheckAndStoreCpuId();

                    MySqlSessionConnection conn = new MySqlSessionConnection(session);
                    conn.Open();
                    if (conn.IsOpen)
                    {
                        // Set before Close, so later code sees the authenticated session even
                        // though this test connection is closed.
                        SessionCenter.Shared.Account = session;
                        conn.Close();

                        // auth 테이블 updatecheck 초기화 ('0')
                        ResetUpdateCheck(args[0], args[1], code, codeindex, args[3]);

                        // Every level other than 2 and 3 falls through to Form1. The updated flag
                        // parsed from args[5] is passed to whichever form runs.
                        if (session.Level == 2)       // 선불금출력
                        {
                            Application.Run(new PrepaidAccountBalance(updated) { StandaloneMode = true });
                        }
                        else if (session.Level == 3) // 작업PC
                        {
                            Application.Run(new frmMain(updated));
                        }
                        else // 관리자PC
                        {
                            Application.Run(new Form1(updated));
                        }
                    }
                    else
                    {
                        MessageBox.Show("인증실패!\n \n인증정보를 확인하세요.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                    break;
            }
        }

        /// <summary>
        /// 프로그램 시작 시 auth 테이블의 updatecheck 컬럼을 '0'으로 초기화합니다.
        /// </summary>
        private static void ResetUpdateCheck(string server, string database, string code, string codeindex, string name)
        {
            // Every failure, including connection timeouts, is only logged, so startup continues
            // even when the reset did not happen.
            try
            {
                string connStr = string.Format(
                    "Server={0};Database={1};Uid=root;Pwd=YOUR_DB_PASSWORD;allow user variables=true;Charset=utf8;Connect Timeout=10;",
                    server, database);

                using (MySqlConnection conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    // The values are bound as parameters. If no row matches, zero rows are
                    // affected and nothing else changes.
                    string sql = "UPDATE auth SET updatecheck = '0' WHERE code = @code AND codeindex = @codeindex AND name = @name";
                    using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@code", code);
                        cmd.Parameters.AddWithValue("@codeindex", codeindex);
                        cmd.Parameters.AddWithValue("@name", name);
                        int rows = cmd.ExecuteNonQuery();
                        Console.WriteLine(string.Format("[Program] auth updatecheck 초기화 완료: {0}행 영향 (code={1}, codeindex={2}, name={3})", rows, code, codeindex, name));
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Program] auth updatecheck 초기화 오류: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the ProcessorId of the first Win32_Processor instance only. The result is an
        /// empty string when there is no instance or when WMI access fails. A null ProcessorId also
        /// ends here, because the ToString call throws and is caught.
        /// </summary>
        static private string GetCpuId()
        {
            try
            {
                string cpuInfo = string.Empty;
                ManagementClass mangnmnt = new ManagementClass("Win32_Processor");
                foreach (ManagementObject mo in mangnmnt.GetInstances())
                {
                    cpuInfo = mo.Properties["ProcessorId"].Value.ToString();
                    break;
                }
                return cpuInfo;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Program] CPU ID 가져오기 오류: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// CPU ID를 확인하고 정품인증키를 config.ini에 저장 또는 처리합니다.
        /// </summary>
        static private void CheckAndStoreCpuId()
        {
            // Because AES256Cipher is deterministic, comparing ciphertexts is the same as
            // comparing CPU IDs. An empty CPU ID is still encrypted and stored like any other.
            var m_Cipher = new AES256Cipher();
            string iniFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini");

            string cpuId = GetCpuId();
            string encryptedCpuId = m_Cipher.Encrypt(cpuId);

            if (!File.Exists(iniFilePath))
            {
                ConfigHelper.EnsureConfigExists();
            }

            // An empty value means first run, which asks for the password and stores the key. A
            // different value means the machine changed and asks again. An equal value passes
            // silently.
            string storedKey = ConfigHelper.ReadValue("LICENSE", "Key", "");

            if (string.IsNullOrEmpty(storedKey))
            {
                // config.ini에 정품인증키가 없는 경우, 처음 실행이므로 정품인증키를 저장합니다.
                // 먼저 사용자에게 암호를 입력받습니다.
                string input = Program.CustomInputBox.Show(
                    "정품인증키를 저장하기 위해 암호를 입력하세요:",
                    "정품인증"
                );

                DateTime now = DateTime.Now;
                // Despite the names, month holds the day and date holds the month. Day 5 of month
                // 3 therefore gives the suffix 0503 followed by the four-digit year, and the
                // password changes daily.
                string month = now.ToString("dd");
                string date = now.ToString("MM");
                string year = now.ToString("yyyy");
                string expectedPassword = "YOUR_PREFIX" + month + date + year;

                // Cancelling the dialog returns an empty string, which can never equal the
                // non-empty expected password, so cancelling also exits.
                if (input != expectedPassword)
                {
                    MessageBox.Show("암호가 일치하지 않습니다. 프로그램을 종료합니다.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Environment.Exit ends the process immediately; the return after it is never
                    // reached.
                    Environment.Exit(0);
                    return;
                }

                ConfigHelper.WriteValue("LICENSE", "Key", encryptedCpuId);
                Console.WriteLine("[Program] config.ini에 CPU ID 저장 완료 (기존 설정 유지).");
            }
            else
            {
                // config.ini에 정품인증키가 이미 존재하는 경우, CPU ID 비교
                if (storedKey != encryptedCpuId)
                {
                    // CPU ID가 일치하지 않으면, 사용자에게 암호를 입력받습니다.
                    string input = Program.CustomInputBox.Show(
                        "정품인증키가 일치하지 않습니다. 인증을 진행하시겠습니까?",
                        "정품인증"
                    );

                    // The same daily password as the first-run branch. On success, the new
                    // machine's encrypted ID overwrites the stored key.
                    DateTime now = DateTime.Now;
                    string month = now.ToString("dd");
                    string date = now.ToString("MM");
                    string year = now.ToString("yyyy");
                    string expectedPassword = "YOUR_PREFIX" + month + date + year;

                    if (input != expectedPassword)
                    {
                        MessageBox.Show("암호가 일치하지 않습니다. 프로그램을 종료합니다.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        Environment.Exit(0);
                        return;
                    }

                    ConfigHelper.WriteValue("LICENSE", "Key", encryptedCpuId);
                    Console.WriteLine("[Program] config.ini에 CPU ID 저장 완료 (기존 설정 유지).");
                }
                else
                {
                    Console.WriteLine("[Program] 정품인증키 확인 완료.");
                }
            }
        }

        /// <summary>
        /// 사용자 입력을 위한 커스텀 인풋박스 구현 (암호 입력용)
        /// </summary>
        public class CustomInputBox
        {
            /// <summary>
            /// Builds a new modal dialog on every call. It returns the typed text only when OK (or
            /// Enter, the accept button) closes the form, and an empty string for Cancel, Escape or
            /// closing the window.
            /// </summary>
            public static string Show(string prompt, string title)
            {
                Form inputForm = new Form();
                Label promptLabel = new Label();
                TextBox inputTextBox = new TextBox();
                Button okButton = new Button();
                Button cancelButton = new Button();

                inputForm.Text = title;
                promptLabel.Text = prompt;
                // Input is masked because the dialog is used for the licence password.
                inputTextBox.PasswordChar = '*';
                okButton.Text = "확인";
                cancelButton.Text = "취소";

                okButton.DialogResult = DialogResult.OK;
                cancelButton.DialogResult = DialogResult.Cancel;

                promptLabel.SetBounds(9, 20, 372, 13);
                inputTextBox.SetBounds(12, 36, 372, 20);
                okButton.SetBounds(228, 72, 75, 23);
                cancelButton.SetBounds(309, 72, 75, 23);

                promptLabel.AutoSize = true;
                inputTextBox.Anchor |= AnchorStyles.Left | AnchorStyles.Right;
                okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

                inputForm.ClientSize = new System.Drawing.Size(396, 107);
                inputForm.Controls.AddRange(new Control[] { promptLabel, inputTextBox, okButton, cancelButton });

                // Calculate required width based on prompt label size
                int requiredWidth = Math.Max(300, promptLabel.Right + 10);
                inputForm.ClientSize = new System.Drawing.Size(requiredWidth, inputForm.ClientSize.Height);

                inputForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                inputForm.StartPosition = FormStartPosition.CenterScreen;
                inputForm.MinimizeBox = false;
                inputForm.MaximizeBox = false;
                inputForm.AcceptButton = okButton;
                inputForm.CancelButton = cancelButton;

                DialogResult result = inputForm.ShowDialog();

                if (result == DialogResult.OK)
                {
                    return inputTextBox.Text;
                }
                return string.Empty;
            }
        }
    }
}
