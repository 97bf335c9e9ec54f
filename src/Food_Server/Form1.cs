/*
 * Main MDI window for the admin PC. On load it connects, applies the user's permissions, titles
 * itself from the session account and opens the card reader. It opens one reader per meal type
 * when [MEAL_READER] is enabled, and otherwise the single port from config.ini. Scans arrive from
 * MealReaderManager on the UI thread and go to whichever MDI child is active, through one of two
 * receiver interfaces. The menu keeps at most one balance screen open. The reader is released when
 * this form closes.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using WaitingEXE.Session;

namespace Food_Server
{
    /// <summary>
    /// 메인 화면 (관리자PC)
    /// - 선불카드 잔액조회를 MDI 자식으로 열고, 카드리더 스캔을 활성 자식 폼에 전달
    /// </summary>
    public class Form1 : ConnectionForm
    {
        /// <summary>
        /// Passed unchanged to each PrepaidAccountBalance child this form creates.
        /// </summary>
        private readonly bool updated;
        private MealReaderManager cardReader;
        protected string WindowTitle = "식수관리 (관리자PC)";

        public Form1(bool updated)
        {
            this.updated = updated;
            this.IsMdiContainer = true;
            this.ClientSize = new System.Drawing.Size(1100, 860);

            MenuStrip menuStrip = new MenuStrip();
            menuStrip.Items.Add("선불카드 잔액조회", null, MenuItemPrepaidAccountBalance_Click);
            this.MainMenuStrip = menuStrip;
            this.Controls.Add(menuStrip);
            this.Load += Form1_Load;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            MySqlConnection();
            EnabledUserAuthority();

            SessionAccount account = SessionCenter.Shared.Account;
            // Code and Index are joined with no separator, so code AG001 with index 01 shows as
            // "AgentCode : AG00101".
            this.Text = string.Format("{0} - {1} (AgentCode : {2}{3} User : {4})",
                WindowTitle, account.Company, account.Code, account.Index, account.Name);

            // 카드리더는 메인 화면이 연다: 식수타입별 리더기, 아니면 config.ini의 단일 포트
            cardReader = new MealReaderManager(this, PrepaidAccountBalance.NormalizeCardInputForReader);
            cardReader.CardScanned += CardReader_CardScanned;
            // Open reports each meal type's result in LastOpenSummary; failures are only logged,
            // and the form keeps running without that reader.
            if (ConfigHelper.IsMealReaderMode())
            {
                cardReader.Open();
                Console.WriteLine("[메인] 식수타입별 리더기 열기 결과:\n" + cardReader.LastOpenSummary);
            }
            else
            {
                string portName = ConfigHelper.GetPortName();
                // A null meal type makes scans from this port arrive untyped, so they take the
                // ICardDataReceiver branch. A null result means the port opened.
                string error = cardReader.OpenPort(null, portName);
                Console.WriteLine("[메인] 카드리더 " + portName + " : " + (error ?? "열림"));
            }
        }

        private void MenuItemPrepaidAccountBalance_Click(object sender, EventArgs e)
        {
            // 한 번에 하나만 연다
            PrepaidAccountBalance opened = this.MdiChildren.OfType<PrepaidAccountBalance>().FirstOrDefault();
            // If a balance screen already exists, it is brought to the front instead of creating a
            // second one.
            if (opened != null)
            {
                opened.Activate();
                return;
            }
            new PrepaidAccountBalance(updated) { MdiParent = this }.Show();
        }

        private void CardReader_CardScanned(string mealType, string cardData)
        {
            Form child = this.ActiveMdiChild;
            // Typed scans go to children that accept a meal type; otherwise the meal type is
            // dropped and a plain receiver gets only the card data. With no active child, or a
            // child that implements neither interface, the scan is discarded.
            if (mealType != null && child is IMealCardDataReceiver)
            {
                ((IMealCardDataReceiver)child).OnCardDataReceived(mealType, cardData);
            }
            else if (child is ICardDataReceiver)
            {
                ((ICardDataReceiver)child).OnCardDataReceived(cardData);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // cardReader is null if Load never ran. The handler is removed before the ports are
            // closed by Dispose.
            if (cardReader != null)
            {
                cardReader.CardScanned -= CardReader_CardScanned;
                cardReader.Dispose();
            }
            base.OnFormClosed(e);
        }
    }
}
