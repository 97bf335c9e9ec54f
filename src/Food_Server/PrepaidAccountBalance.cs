/*
 * Shows a scanned meal card's details, balance and recent usage, and blocks lookups while a
 * periodic ping reports the network as down. Card data reaches ProcessCardDataWithDebounce by one
 * of three routes: the form's own serial port, whose text is split into newline-terminated lines
 * and normalized; a meal-type reader manager; or the two OnCardDataReceived interface methods,
 * which are the only input when the form runs as an MDI child and opens no reader. Each accepted
 * scan runs QueryPrepaidBalance on the UI thread. That method fills the labels, reads authcard for
 * prepaid cards and then calls LoadUsageHistory. Three WinForms timers share the screen state: one
 * forgets the last card after 3 s, one clears the results after 10 s, and one pings every 10 s,
 * while a standalone Load first applies any update staged in a tmp folder.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Data;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.ComponentModel;
using MySql.Data.MySqlClient;
using WaitingEXE.SQLData;
using WaitingEXE.Session;

namespace Food_Server
{
    /// <summary>
    /// 선불카드 잔액조회 폼
    /// - 카드리더기로 카드 스캔 시 잔액, 사용금액, 이용내역 표시
    /// - MDI 자식 폼 모드 / 독립 실행 모드 지원
    /// - 3초 이내 중복 스캔 방지, 조회 10초 후 화면 초기화
    /// </summary>
    public class PrepaidAccountBalance : Form, ICardDataReceiver, IMealCardDataReceiver
    {
        #region Private Fields
        /// <summary>
        /// Single reader port, used only when meal-reader mode is off. InitializeSerialPort or
        /// ReconnectSerialPort builds it, and it stays null when reading its settings throws before
        /// construction.
        /// </summary>
        private SerialPort serialPort;
        /// <summary>
        /// Set when the port or the meal readers open. OnFormClosed closes serialPort only while
        /// this is true.
        /// </summary>
        private bool isSerialConnected = false;
        /// <summary>
        /// Read from config once at Load. It picks either the meal-type reader manager or the
        /// single serial port, never both.
        /// </summary>
        private bool isMealReaderMode = false;
        private MealReaderManager mealReaderManager;
        /// <summary>
        /// Holds serial text received since the last newline, so a card number split across several
        /// DataReceived events is joined before it is processed.
        /// </summary>
        private StringBuilder serialBuffer = new StringBuilder();
        /// <summary>
        /// Guards serialBuffer, because DataReceived runs on a secondary thread rather than the UI
        /// thread.
        /// </summary>
        private readonly object serialBufferLock = new object();
        
        // 중복 스캔 방지용
        private string lastCardData = string.Empty;
        /// <summary>
        /// Together with lastCardData this records the last accepted scan. The same data arriving
        /// again within debounceTimeMs is ignored, and DebounceTimer_Tick resets both fields so the
        /// same card can be queried again.
        /// </summary>
        private DateTime lastCardTime = DateTime.MinValue;
        /// <summary>
        /// Created stopped and started only by ProcessCardDataWithDebounce, so its tick always
        /// comes 3 s after the latest accepted scan.
        /// </summary>
        private System.Windows.Forms.Timer debounceTimer;
        /// <summary>
        /// Serves as both the duplicate window and the debounce timer interval, so changing it
        /// moves both.
        /// </summary>
        private readonly int debounceTimeMs = 3000; // 3초
        
        // 조회 후 화면 초기화용
        private System.Windows.Forms.Timer resultResetTimer;
        /// <summary>
        /// Interval of resultResetTimer. Each successful lookup restarts that timer, so the screen
        /// clears 10 s after the latest lookup, not the first one.
        /// </summary>
        private readonly int resultResetMs = 10000; // 10초

        // 네트워크 체크용
        private System.Windows.Forms.Timer networkCheckTimer;
        /// <summary>
        /// Written by each network check on the UI thread. While it is true,
        /// ProcessCardDataWithDebounce drops every scan.
        /// </summary>
        private bool isOfflineMode = false;
        /// <summary>
        /// Host pinged by each network check. It is read once from the NETWORK section of the
        /// config when the form is created, with a built-in fallback.
        /// </summary>
        private string targetIP = ConfigHelper.ReadValue("NETWORK", "TargetIP", "168.126.63.1");
        /// <summary>
        /// Tick interval of networkCheckTimer. Each tick starts one ping with its own 3000 ms
        /// timeout.
        /// </summary>
        private readonly int networkCheckInterval = 10000; // 10초
        #endregion

        #region UI Controls
        // 상단 타이틀
        private Label lblTitle;
        /// <summary>
        /// Every step writes into this one line, and later writers replace earlier ones; for
        /// example, DebounceTimer_Tick replaces a lookup result here 3 s after the scan.
        /// </summary>
        private Label lblStatus;
        
        // 카드정보
        private Label lblCardNumberLabel;
        private Label lblCardNumberValue;
        private Label lblMemberNameLabel;
        private Label lblMemberNameValue;
        private Label lblCompanyLabel;
        private Label lblCompanyValue;
        private Label lblTeamLabel;
        private Label lblTeamValue;
        private Label lblCardTypeLabel;
        private Label lblCardTypeValue;
        private Label lblBalanceLabel;
        private Label lblBalanceValue;
        private Label lblUsedLabel;
        private Label lblUsedValue;
        private Label lblLastUsedLabel;
        private Label lblLastUsedValue;
        /// <summary>
        /// Filled at Load with the session account's company and name.
        /// </summary>
        private Label lblAgentInfo;
        
        // 이용내역
        private DataGridView dgvHistory;
        
        private Button btnClose;
        private Panel panelInfo;
        /// <summary>
        /// Visible only while the most recent network check has failed.
        /// </summary>
        private Label lblNetworkWarning;
        #endregion

        #region Private Fields
        // 독립 실행 모드 플래그
        private bool isStandaloneMode = false;

        /// <summary>
        /// Set only through the bool constructor. When true, a standalone Load runs the updater
        /// without first checking for the tmp folder.
        /// </summary>
        private bool mUpdated;
        /// <summary>
        /// Carries the single settings entry and is assigned as the form's context menu in
        /// InitializeComponent.
        /// </summary>
        private ContextMenuStrip contextMenuStrip;

        // MDI 자식 폼 모드 플래그
        private bool isMdiChildMode = false;
        #endregion

        #region Public Properties
        /// <summary>
        /// 독립 실행 모드 설정
        /// </summary>
        public bool StandaloneMode
        {
            // Must be set before the form loads. Load reads it once to choose the update, the
            // window position and the title, and CloseOrExit reads it to decide whether to ask
            // before closing.
            get { return isStandaloneMode; }
            set { isStandaloneMode = value; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Builds the whole screen and starts the network timer but opens no card reader. Reader
        /// setup waits for Load, where the MDI and standalone modes are known.
        /// </summary>
        public PrepaidAccountBalance()
        {
            // InitializeUI must run after InitializeComponent because it sizes every control from
            // the 1024x768 ClientSize set there. InitializeNetworkTimer must run last because its
            // checks touch lblNetworkWarning and lblStatus.
            InitializeComponent();
            InitializeUI();
            InitializeDebounceTimer();
            InitializeResultResetTimer();
            InitializeNetworkTimer();
        }

        /// <summary>
        /// Chains to the default constructor first, so mUpdated is set after the UI exists and
        /// before Load reads it.
        /// </summary>
        public PrepaidAccountBalance(bool updated) : this()
        {
            this.mUpdated = updated;
        }
        #endregion

        #region Network Check
        /// <summary>
        /// Starts the 10 s ping cycle at construction. Because this is a WinForms timer, its ticks
        /// are raised through the UI message loop.
        /// </summary>
        private void InitializeNetworkTimer()
        {
            networkCheckTimer = new System.Windows.Forms.Timer();
            networkCheckTimer.Interval = networkCheckInterval;
            networkCheckTimer.Tick += NetworkCheckTimer_Tick;
            networkCheckTimer.Start();

            // 초기 상태 체크 (Load 에서: 결과를 Invoke 로 UI 스레드에 넘기려면 창 핸들이 있어야 한다)
            this.Load += (s, e) => CheckNetworkStatus();
        }

        /// <summary>
        /// Returns at once, since the ping itself runs on a thread-pool task started by
        /// CheckNetworkStatus.
        /// </summary>
        private void NetworkCheckTimer_Tick(object sender, EventArgs e)
        {
            CheckNetworkStatus();
        }

        /// <summary>
        /// Runs the blocking ping on a thread-pool task so the UI does not wait for up to the 3000
        /// ms timeout. The result is then applied by UpdateNetworkStatusUI on the UI thread, and
        /// any exception in the check is reported as offline.
        /// </summary>
        private void CheckNetworkStatus()
        {
            Task.Run(() =>
            {
                try
                {
                    bool isConnected = PingHost(targetIP);

                    // Code inside Task.Run is on a pool thread, so this is normally true. Invoke
                    // then blocks the task until the UI thread has applied the result.
                    if (this.InvokeRequired)
                    {
                        this.Invoke(new Action(() => UpdateNetworkStatusUI(isConnected)));
                    }
                    else
                    {
                        UpdateNetworkStatusUI(isConnected);
                    }
                }
                catch (Exception)
                {
                    if (this.InvokeRequired)
                    {
                        this.Invoke(new Action(() => UpdateNetworkStatusUI(false)));
                    }
                    else
                    {
                        UpdateNetworkStatusUI(false);
                    }
                }
            });
        }

        /// <summary>
        /// Sends one ICMP echo with a 32-byte ASCII payload, DontFragment set and a 3000 ms
        /// timeout. Only IPStatus.Success counts as connected; a timeout, an unreachable host or
        /// any exception, such as a failed name lookup, returns false.
        /// </summary>
        private bool PingHost(string hostNameOrAddress)
        {
            try
            {
                using (Ping pingSender = new Ping())
                {
                    PingOptions options = new PingOptions();
                    options.DontFragment = true;
                    // Its length sets the 32 bytes sent. The reply's content is not compared
                    // against it.
                    string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
                    byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);
                    int timeout = 3000;
                    PingReply reply = pingSender.Send(hostNameOrAddress, timeout, buffer, options);
                    return reply.Status == IPStatus.Success;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs on the UI thread. A failed check clears the card area and overwrites the status
        /// every time, so during an outage the screen is wiped on each 10 s check.
        /// </summary>
        private void UpdateNetworkStatusUI(bool isConnected)
        {
            if (isConnected)
            {
                // 네트워크 정상
                isOfflineMode = false;
                lblNetworkWarning.Visible = false;
                // On recovery the prompt is restored only if the status still shows the outage
                // text, so a lookup or reader message written since then is left alone.
                if (lblStatus.Text.Contains("인터넷상태가 불안정합니다"))
                {
                    lblStatus.Text = "카드를 리더기에 스캔해주세요...";
                    lblStatus.ForeColor = Color.FromArgb(255, 226, 85);
                }
            }
            else
            {
                // 네트워크 장애
                isOfflineMode = true;
                lblNetworkWarning.Visible = true;
                // Removes any card shown before the outage, so stale values are not read as
                // current.
                ClearCardInfo();
                lblStatus.Text = "인터넷상태가 불안정합니다. 조회불가";
                lblStatus.ForeColor = Color.Red;
            }
        }
        #endregion

        #region UI Initialization
        /// <summary>
        /// Sets the fixed 1024x768 client area that InitializeUI lays out against, with a fixed
        /// border and no maximize box so that size is kept. KeyPreview lets Escape reach
        /// PrepaidAccountBalance_KeyDown even when a child control has focus. The Load handler is
        /// registered here, before InitializeNetworkTimer adds its own, so the form's setup runs
        /// before the first network check.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(PrepaidAccountBalance));
            this.SuspendLayout();
            // 
            // PrepaidAccountBalance
            // 
            this.BackColor = Color.FromArgb(30, 30, 45);
            this.ClientSize = new Size(1024, 768);
            this.DoubleBuffered = true;
            this.Font = new Font("맑은 고딕", 10F);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PrepaidAccountBalance";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "선불카드 잔액조회";
            this.Load += new EventHandler(PrepaidAccountBalance_Load);
            this.KeyDown += new KeyEventHandler(PrepaidAccountBalance_KeyDown);
            this.contextMenuStrip = new ContextMenuStrip();
            this.contextMenuStrip.Items.Add("환경설정", null, MenuItemSettings_Click);
            this.ContextMenuStrip = this.contextMenuStrip;
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Places every control in absolute pixels derived from the client area with a 20 px
        /// margin, so contentWidth is 1024 - 40 = 984. From top to bottom the screen has the title
        /// and agent text, the network warning at y 75-120, the info panel at y 120-370, the
        /// history grid from y 380, and finally the status line and close button.
        /// </summary>
        private void InitializeUI()
        {
            int clientWidth = this.ClientSize.Width;
            int clientHeight = this.ClientSize.Height;
            int margin = 20;
            int contentWidth = clientWidth - margin * 2;

            // ===== 상단: 타이틀 (left) =====
            lblTitle = new Label();
            lblTitle.Text = "식수카드 정보조회(선불/후불)";
            lblTitle.Font = new Font("맑은 고딕", 28F, FontStyle.Bold);
            lblTitle.ForeColor = Color.FromArgb(255, 226, 85);
            lblTitle.BackColor = Color.Transparent;
            lblTitle.Location = new Point(margin, 15);
            lblTitle.Size = new Size(550, 55);
            lblTitle.TextAlign = ContentAlignment.MiddleLeft;
            this.Controls.Add(lblTitle);

            // ===== 상단: 에이전트 정보 (right) =====
            lblAgentInfo = new Label();
            lblAgentInfo.Font = new Font("맑은 고딕", 10F);
            lblAgentInfo.ForeColor = Color.LightGray;
            lblAgentInfo.BackColor = Color.Transparent;
            // Right-aligned against the margin: 1024 - 20 - 400 = 604.
            lblAgentInfo.Location = new Point(clientWidth - margin - 400, 25);
            lblAgentInfo.Size = new Size(400, 25);
            lblAgentInfo.TextAlign = ContentAlignment.MiddleRight;
            this.Controls.Add(lblAgentInfo);

            // ===== 네트워크 경고 라벨 =====
            lblNetworkWarning = new Label();
            lblNetworkWarning.Text = "인터넷상태가 불안정합니다. 조회불가";
            lblNetworkWarning.Font = new Font("맑은 고딕", 25F, FontStyle.Bold);
            lblNetworkWarning.ForeColor = Color.Yellow;
            lblNetworkWarning.BackColor = Color.FromArgb(200, 180, 0, 0);
            lblNetworkWarning.Location = new Point(margin, 75);
            lblNetworkWarning.Size = new Size(contentWidth, 45);
            lblNetworkWarning.TextAlign = ContentAlignment.MiddleCenter;
            lblNetworkWarning.Visible = false;
            this.Controls.Add(lblNetworkWarning);
            // The warning ends at y 120, where panelInfo begins. BringToFront puts it at the top
            // of the form's z-order, so it is drawn over any control it overlaps.
            lblNetworkWarning.BringToFront();

            // ===== 상태 표시 =====
            lblStatus = new Label();
            lblStatus.Text = "카드를 리더기에 스캔해주세요...";
            lblStatus.Font = new Font("맑은 고딕", 16F, FontStyle.Bold);
            lblStatus.ForeColor = Color.FromArgb(255, 226, 85);
            lblStatus.BackColor = Color.Transparent;
            // Sits below the grid, which ends at 380 + 328 = 708. Its width of 984 - 150 = 834
            // stops at x 854, clear of the close button at x 874.
            lblStatus.Location = new Point(margin, 720);
            lblStatus.Size = new Size(contentWidth - 150, 40);
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            this.Controls.Add(lblStatus);

            // ===== 카드정보 패널 (4행 x 2열) =====
            panelInfo = new Panel();
            panelInfo.Location = new Point(margin, 120);
            panelInfo.Size = new Size(contentWidth, 250);
            panelInfo.BackColor = Color.FromArgb(45, 45, 60);
            panelInfo.BorderStyle = BorderStyle.FixedSingle;
            this.Controls.Add(panelInfo);

            // 카드정보 UI 초기화
            int firstCol1X = 30;
            int firstCol2X = 190;
            // The second column starts just past the middle: 984 / 2 + 10 = 502 for labels and 662
            // for values. Each value is 984 / 2 - 200 = 292 wide, so second-column values end at
            // 954, inside the 984-wide panel.
            int secondCol1X = contentWidth / 2 + 10;
            int secondCol2X = secondCol1X + 160;
            // Rows fall at y 15, 63, 111 and 159, each 35 high, which leaves the divider at 15 + 4
            // * 48 + 5 = 212 inside the 250-high panel.
            int rowHeight = 48;
            int rowStartY = 15;
            int labelWidth = 150;
            int valueWidth = contentWidth / 2 - 200;

            // Label and value fonts match. Only lblLastUsedValue gets a regular-weight font of its
            // own.
            Font labelFont = new Font("맑은 고딕", 14F, FontStyle.Bold);
            Font valueFont = new Font("맑은 고딕", 14F, FontStyle.Bold);

            // 1행: 카드번호 / 카드구분
            lblCardNumberLabel = CreateInfoLabel("카드번호 :", firstCol1X, rowStartY, labelWidth, 35, labelFont, Color.White);
            // Value labels start empty, and only ClearCardInfo and QueryPrepaidBalance write their
            // text afterwards.
            lblCardNumberValue = CreateInfoLabel("", firstCol2X, rowStartY, valueWidth, 35, valueFont, Color.Cyan);
            lblCardTypeLabel = CreateInfoLabel("카드구분 :", secondCol1X, rowStartY, labelWidth, 35, labelFont, Color.White);
            lblCardTypeValue = CreateInfoLabel("", secondCol2X, rowStartY, valueWidth, 35, valueFont, Color.Lime);
            panelInfo.Controls.AddRange(new Control[] {
                lblCardNumberLabel, lblCardNumberValue, lblCardTypeLabel, lblCardTypeValue
            });

            // 2행: 회원명 / 잔액
            int row2Y = rowStartY + rowHeight;
            lblMemberNameLabel = CreateInfoLabel("회 원 명 :", firstCol1X, row2Y, labelWidth, 35, labelFont, Color.White);
            lblMemberNameValue = CreateInfoLabel("", firstCol2X, row2Y, valueWidth, 35, valueFont, Color.Cyan);
            lblBalanceLabel = CreateInfoLabel("잔      액 :", secondCol1X, row2Y, labelWidth, 35, labelFont, Color.White);
            lblBalanceValue = CreateInfoLabel("", secondCol2X, row2Y, valueWidth, 35,
                valueFont, Color.Yellow);
            panelInfo.Controls.AddRange(new Control[] {
                lblMemberNameLabel, lblMemberNameValue, lblBalanceLabel, lblBalanceValue
            });

            // 3행: 회사명 / 누적사용
            int row3Y = rowStartY + rowHeight * 2;
            lblCompanyLabel = CreateInfoLabel("회 사 명 :", firstCol1X, row3Y, labelWidth, 35, labelFont, Color.White);
            lblCompanyValue = CreateInfoLabel("", firstCol2X, row3Y, valueWidth, 35, valueFont, Color.Cyan);
            lblUsedLabel = CreateInfoLabel("누적사용 :", secondCol1X, row3Y, labelWidth, 35, labelFont, Color.White);
            lblUsedValue = CreateInfoLabel("", secondCol2X, row3Y, valueWidth, 35,
                valueFont, Color.Orange);
            panelInfo.Controls.AddRange(new Control[] {
                lblCompanyLabel, lblCompanyValue, lblUsedLabel, lblUsedValue
            });

            // 4행: 팀 / 최종사용
            int row4Y = rowStartY + rowHeight * 3;
            lblTeamLabel = CreateInfoLabel("팀     명 :", firstCol1X, row4Y, labelWidth, 35, labelFont, Color.White);
            lblTeamValue = CreateInfoLabel("", firstCol2X, row4Y, valueWidth, 35, valueFont, Color.Cyan);
            lblLastUsedLabel = CreateInfoLabel("최종사용 :", secondCol1X, row4Y, labelWidth, 35, labelFont, Color.White);
            lblLastUsedValue = CreateInfoLabel("", secondCol2X, row4Y, valueWidth, 35,
                new Font("맑은 고딕", 14F), Color.LightGray);
            panelInfo.Controls.AddRange(new Control[] {
                lblTeamLabel, lblTeamValue, lblLastUsedLabel, lblLastUsedValue
            });

            // 구분선
            int row5Y = rowStartY + rowHeight * 4 + 5;
            Label lineBottom = new Label();
            lineBottom.Location = new Point(10, row5Y);
            lineBottom.Size = new Size(contentWidth - 20, 2);
            lineBottom.BackColor = Color.Gray;
            panelInfo.Controls.Add(lineBottom);

            // ===== 사용내역 그리드 =====
            int gridTop = 380;
            // 768 - 380 - 60 = 328, so the grid ends at y 708, above the status line at 720.
            int gridHeight = clientHeight - gridTop - 60;

            dgvHistory = new DataGridView();
            dgvHistory.Location = new Point(margin, gridTop);
            dgvHistory.Size = new Size(contentWidth, gridHeight);
            dgvHistory.BackgroundColor = Color.FromArgb(40, 40, 55);
            dgvHistory.BorderStyle = BorderStyle.None;
            dgvHistory.AllowUserToAddRows = false;
            // Together with ReadOnly and no add row, this stops users from changing the bound
            // history, so the grid only shows what LoadUsageHistory binds.
            dgvHistory.EditMode = DataGridViewEditMode.EditProgrammatically;
            dgvHistory.RowHeadersVisible = false;
            dgvHistory.ReadOnly = true;
            dgvHistory.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvHistory.AllowUserToResizeRows = false;
            // Columns appear only when LoadUsageHistory binds data, and Fill spreads them across
            // the 984 px width.
            dgvHistory.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

            // 그리드 스타일
            dgvHistory.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(0, 122, 204);
            dgvHistory.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            dgvHistory.ColumnHeadersDefaultCellStyle.Font = new Font("맑은 고딕", 11F, FontStyle.Bold);
            dgvHistory.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dgvHistory.ColumnHeadersHeight = 35;
            // Needed for the custom header colors to show. With header visual styles on, the
            // header back color set above is ignored.
            dgvHistory.EnableHeadersVisualStyles = false;

            dgvHistory.DefaultCellStyle.BackColor = Color.FromArgb(50, 50, 65);
            dgvHistory.DefaultCellStyle.ForeColor = Color.White;
            dgvHistory.DefaultCellStyle.Font = new Font("맑은 고딕", 11F);
            dgvHistory.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dgvHistory.DefaultCellStyle.SelectionBackColor = Color.FromArgb(70, 70, 90);
            dgvHistory.DefaultCellStyle.SelectionForeColor = Color.White;

            dgvHistory.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(55, 55, 72);
            dgvHistory.AlternatingRowsDefaultCellStyle.ForeColor = Color.White;

            dgvHistory.RowTemplate.Height = 30;
            dgvHistory.GridColor = Color.FromArgb(60, 60, 80);

            // DoubleBuffered is protected on DataGridView, so the helper sets it through reflection
            // to reduce flicker when the grid refills.
            DataGridView_DoubleBuffered.DoubleBuffered(dgvHistory, true);

            this.Controls.Add(dgvHistory);

            // ===== 닫기 버튼 (우측 하단) =====
            btnClose = new Button();
            btnClose.Text = "닫기 (ESC)";
            btnClose.Font = new Font("맑은 고딕", 12F, FontStyle.Bold);
            btnClose.Size = new Size(130, 45);
            // 1024 - 20 - 130 = 874 across and 768 - 55 = 713 down, which is the bottom-right
            // corner.
            btnClose.Location = new Point(clientWidth - margin - 130, clientHeight - 55);
            btnClose.BackColor = Color.FromArgb(180, 50, 50);
            btnClose.ForeColor = Color.White;
            btnClose.FlatStyle = FlatStyle.Flat;
            btnClose.FlatAppearance.BorderSize = 0;
            // The button and the Escape key both go through CloseOrExit, so they behave the same
            // in each mode.
            btnClose.Click += new EventHandler(BtnClose_Click);
            this.Controls.Add(btnClose);
        }

        /// <summary>
        /// Builds a transparent label aligned middle-left at panel coordinates. The caller adds it
        /// to panelInfo.
        /// </summary>
        private Label CreateInfoLabel(string text, int x, int y, int width, int height,
            Font font, Color foreColor)
        {
            return new Label()
            {
                Text = text,
                Font = font,
                ForeColor = foreColor,
                BackColor = Color.Transparent,
                Location = new Point(x, y),
                Size = new Size(width, height),
                TextAlign = ContentAlignment.MiddleLeft
            };
        }
        #endregion

        #region Form Events
        /// <summary>
        /// Runs when the form is about to show. It fills the agent text from the session account,
        /// decides MDI and standalone behavior, opens the card input and finally clears the card
        /// area. MDI mode is checked here rather than in the constructor, because MdiParent can
        /// only be assigned after construction.
        /// </summary>
        private void PrepaidAccountBalance_Load(object sender, EventArgs e)
        {
            SessionAccount account = SessionCenter.Shared.Account;
            lblAgentInfo.Text = account.Company + " / " + account.Name;
            this.Text = "선불카드 잔액조회 - " + account.Company;

            // MDI 자식 폼 여부 먼저 확인
            isMdiChildMode = (this.MdiParent != null);

            // Only the standalone path applies updates, moves the window and sets the long title.
            // Other modes go straight to reader setup.
            if (isStandaloneMode)
            {
                btnClose.Text = "종료 (ESC)";
                lblTitle.Text = "식수카드 정보조회(선불/후불)";

                // Manual is required for Location to take effect. Under CenterScreen the window
                // would be centred instead.
                this.StartPosition = FormStartPosition.Manual;
                this.Location = new Point(0, 0);

                // The connection is opened only inside PrepareForProgressUpdater, and only when a
                // SQL script is present.
                MySqlSessionConnection conn = new MySqlSessionConnection(account);
                bool updateApplied = true;
                // An update runs when the form was created with updated=true, after an 800 ms
                // pause, or when a tmp folder exists, after a 1600 ms pause. Both pauses block the
                // UI thread during Load.
                if (mUpdated)
                {
                    Thread.Sleep(800);
                    updateApplied = PrepareForProgressUpdater(conn.Connection);
                }
                else
                {
                    DirectoryInfo cDirInf = new DirectoryInfo(Path.Combine(Directory.GetCurrentDirectory(), "tmp"));
                    if (cDirInf.Exists)
                    {
                        Thread.Sleep(1600);
                        updateApplied = PrepareForProgressUpdater(conn.Connection);
                    }
                }

                // This must come after PrepareForProgressUpdater, because it deletes the tmp
                // folder that holds the script and the new executable. After a failed script tmp
                // stays, so the update runs again on the next start.
                if (updateApplied) CleanupTempFiles();

                // Only the Revision field of the assembly version goes into the title, after a
                // fixed 1.0.0. prefix. account.Code and account.Index are written side by side
                // with nothing between them.
                int nRevNo = Assembly.GetExecutingAssembly().GetName().Version.Revision;
                this.Text = string.Format("선불카드 잔액조회 - {0} (AgentCode : {1}{2} User : {3}) - [Revision No. 1.0.0.{4}]",
                                         account.Company, account.Code, account.Index, account.Name, nRevNo);
            }

            // MDI 모드에서는 카드리더 초기화 건너뛰기
            if (!isMdiChildMode)
            {
                // Meal-reader mode and the single serial port exclude each other. Only one is
                // opened, and the choice holds for the life of the form.
                isMealReaderMode = ConfigHelper.IsMealReaderMode();
                if (isMealReaderMode)
                {
                    StartMealReaders();
                }
                else
                {
                    InitializeSerialPort();
                    ConnectSerialPort();
                }
            }
            else
            {
                // MDI 모드면 안내 메시지 표시
                lblStatus.Text = "카드를 리더기에 스캔해주세요... (MDI 모드)";
                lblStatus.ForeColor = Color.FromArgb(255, 226, 85);
            }

            // Runs in every mode, so the first scan starts with empty values and grid. It leaves
            // lblStatus untouched, so a reader error written above stays visible.
            ClearCardInfo();
        }

        /// <summary>
        /// Applies an update staged under tmp in the working directory in three steps: run
        /// script.sql against the database, replace the executable with the copy in tmp, and start
        /// script.bat. Each step runs only if its file exists, so an empty tmp folder returns true
        /// having done nothing. Only a failed SQL script returns false, and that stops before the
        /// other two steps.
        /// </summary>
        private bool PrepareForProgressUpdater(MySqlConnection connection)
        {
            string scriptPath = Path.Combine(Directory.GetCurrentDirectory(), @"tmp\script.sql");

            // The SQL script in tmp runs as a single command. A failure is logged and stops the
            // update (false), and the connection is always closed again.
            if (new FileInfo(scriptPath).Exists)
            {
                connection.Open();
                try
                {
                    new MySqlCommand()
                    {
                        Connection = connection,
                        CommandText = File.ReadAllText(scriptPath)
                    }.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    return false;
                }
                finally
                {
                    connection.Close();
                }
            }

            // The current executable is deleted before the staged one is moved into its place,
            // because File.Move throws when the target already exists.
            string source = Path.Combine(Directory.GetCurrentDirectory(), @"tmp\Food_Server.exe");
            string target = Path.Combine(Directory.GetCurrentDirectory(), @"Food_Server.exe");

            if (new FileInfo(source).Exists)
            {
                File.Delete(target);
                File.Move(source, target);
            }

            string batchPath = Path.Combine(Directory.GetCurrentDirectory(), @"tmp\script.bat");
            if (new FileInfo(batchPath).Exists)
            {
                // cmd /K keeps the console window open after the batch ends. The process is not
                // waited on; only a 500 ms pause separates its start from the return.
                Process process = new Process();
                process.StartInfo.FileName = "cmd.exe";
                process.StartInfo.Arguments = @"/K .\tmp\script.bat";
                process.Start();
                Thread.Sleep(500);
            }
            return true;
        }

        /// <summary>
        /// Deletes three leftover files in the working directory when present, then the whole tmp
        /// tree. Only the tmp deletion is guarded: a failure there is logged, while a failure
        /// deleting one of the files propagates out to Load.
        /// </summary>
        private void CleanupTempFiles()
        {
            string sPath = Path.Combine(Directory.GetCurrentDirectory(), "Food_Server.exe.PendingOverwrite");
            FileInfo fi = new FileInfo(sPath);
            if (fi.Exists) fi.Delete();

            sPath = Path.Combine(Directory.GetCurrentDirectory(), "Food_Server_output.zip");
            fi = new FileInfo(sPath);
            if (fi.Exists) fi.Delete();

            sPath = Path.Combine(Directory.GetCurrentDirectory(), "Replace.txt");
            fi = new FileInfo(sPath);
            if (fi.Exists) fi.Delete();

            DirectoryInfo di = new DirectoryInfo(Path.Combine(Directory.GetCurrentDirectory(), "tmp"));
            if (di.Exists)
            {
                try { di.Delete(true); }
                catch (Exception e) { Console.WriteLine(e.Message); }
            }
        }

        /// <summary>시리얼 포트 초기화 (ConfigHelper에서 읽어옴)</summary>
        private void InitializeSerialPort()
        {
            // Builds the port with 8 data bits, no parity, one stop bit, no handshake and 500 ms
            // timeouts, taking the port name and baud rate from config, but does not open it.
            // ReconnectSerialPort repeats these settings, so a change here must be made there too.
            // If anything throws, the error is only logged, and ConnectSerialPort later finds
            // either no port or one with partial settings.
            try
            {
                ConfigHelper.EnsureConfigExists();

                string portName = ConfigHelper.GetPortName();
                int baudRate = ConfigHelper.GetBaudRate();

                serialPort = new SerialPort();
                serialPort.PortName = portName;
                serialPort.BaudRate = baudRate;
                serialPort.DataBits = 8;
                serialPort.Parity = Parity.None;
                serialPort.StopBits = StopBits.One;
                serialPort.Handshake = Handshake.None;
                serialPort.ReadTimeout = 500;
                serialPort.WriteTimeout = 500;

                // SerialPort raises DataReceived on a secondary thread. That is why its handler
                // buffers under a lock and posts work back to the UI thread with BeginInvoke.
                serialPort.DataReceived += new SerialDataReceivedEventHandler(SerialPort_DataReceived);
                serialPort.ErrorReceived += new SerialErrorReceivedEventHandler(SerialPort_ErrorReceived);

                Console.WriteLine(string.Format("[잔액조회-시리얼포트] 설정 로드 - 포트: {0}, 속도: {1}",
                    portName, baudRate));
            }
            catch (Exception ex)
            {
                Console.WriteLine("[잔액조회] 시리얼 포트 초기화 오류: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the port if it exists and is closed; an already open port just marks the form
        /// connected. When serialPort is null nothing changes, including the status line. An open
        /// failure, such as a missing or busy port, shows its message in red.
        /// </summary>
        private void ConnectSerialPort()
        {
            try
            {
                if (serialPort != null && !serialPort.IsOpen)
                {
                    serialPort.Open();
                    isSerialConnected = true;
                    lblStatus.Text = "카드를 리더기에 스캔해주세요...";
                    lblStatus.ForeColor = Color.FromArgb(255, 226, 85);
                    Console.WriteLine("[잔액조회] 시리얼 포트 연결 성공");
                }
                else if (serialPort != null && serialPort.IsOpen)
                {
                    isSerialConnected = true;
                }
            }
            catch (Exception ex)
            {
                isSerialConnected = false;
                lblStatus.Text = "카드리더 연결 실패: " + ex.Message;
                lblStatus.ForeColor = Color.Red;
                Console.WriteLine("[잔액조회] 시리얼 포트 연결 실패: " + ex.Message);
            }
        }

        /// <summary>
        /// Collects raw text and emits one card per newline-terminated line. Example: reads of "12"
        /// and then "34\r\n56" give the single line "1234" and leave "56" waiting for the next
        /// read. Each line is normalized on this thread and posted with BeginInvoke, which does not
        /// wait, so the UI work never runs while the lock is held.
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                SerialPort sp = (SerialPort)sender;

                string indata;
                try
                {
                    // ReadExisting returns whatever the driver currently holds, which may be part
                    // of a line. That is why the text is appended to the buffer instead of being
                    // used directly.
                    indata = sp.ReadExisting();
                }
                catch (Exception readEx)
                {
                    Console.WriteLine("[잔액조회] Serial ReadExisting 오류: " + readEx.Message);
                    return;
                }

                if (string.IsNullOrEmpty(indata)) return;

                lock (serialBufferLock)
                {
                    serialBuffer.Append(indata);

                    string combined = serialBuffer.ToString();
                    int newlineIndex;

                    while ((newlineIndex = combined.IndexOf('\n')) >= 0)
                    {
                        // Trim strips only carriage returns and newlines at the ends. A bare
                        // "\r\n" gives an empty line, which ProcessCardDataWithDebounce discards.
                        string line = combined.Substring(0, newlineIndex + 1).Trim('\r', '\n');
                        serialBuffer.Remove(0, newlineIndex + 1);
                        combined = serialBuffer.ToString();

                        string normalized = NormalizeCardInput(line);

                        try
                        {
                            this.BeginInvoke(new Action(() =>
                            {
                                ProcessCardDataWithDebounce(normalized);
                            }));
                        }
                        catch (Exception invokeEx)
                        {
                            Console.WriteLine("[잔액조회] Invoke 오류: " + invokeEx.Message);
                        }
                    }

                    // If no newline arrives, text keeps accumulating. Past 8192 characters the
                    // buffer is emptied, dropping any partial line with it.
                    if (serialBuffer.Length > 8192)
                    {
                        serialBuffer.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[잔액조회] 데이터 수신 오류: " + ex.Message);
            }
        }

        /// <summary>
        /// Only logs the error type. The port stays open and serialBuffer is left as it is.
        /// </summary>
        private void SerialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            Console.WriteLine(string.Format("[잔액조회] 시리얼 포트 오류: {0}", e.EventType));
        }

        /// <summary>
        /// Reads the reader type from config for every line, so a changed type takes effect without
        /// reopening the port. A missing setting counts as DEFAULT.
        /// </summary>
        private string NormalizeCardInput(string raw)
        {
            return NormalizeCardInputForReader(raw, ConfigHelper.GetReaderType() ?? "DEFAULT");
        }

        /// <summary>지정된 리더기 타입에 맞는 원본을 카드번호(10자리)로 변환.</summary>
        internal static string NormalizeCardInputForReader(string raw, string readerType)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(raw)) return raw;

            try
            {
                // The type comparison ignores case. Only HEX transforms the input; every other
                // type returns raw unchanged.
                readerType = (readerType ?? "DEFAULT").ToUpperInvariant();

                if (readerType == "HEX")
                {
                    // Keeps only hexadecimal digits, so separators, spaces and other characters in
                    // the reader output are dropped.
                    StringBuilder hexClean = new StringBuilder();
                    foreach (char c in raw)
                    {
                        if (Uri.IsHexDigit(c)) hexClean.Append(c);
                    }
                    string hexStr = hexClean.ToString();
                    // At least 8 hex digits are needed. Shorter input is logged and passed on
                    // unchanged, so it is looked up as it arrived.
                    if (hexStr.Length < 8)
                    {
                        Console.WriteLine("[잔액조회-NormalizeCardInput] HEX 길이 부족: '" + raw + "' -> '" + hexStr + "'");
                        return raw;
                    }
                    
                    // Only the last 8 hex digits, 32 bits, are used. Example: "12:34:56:78" cleans
                    // to "12345678", which is 305419896 in decimal and is padded by D10 to
                    // "0305419896". The largest possible value, FFFFFFFF, is 4294967295, so the
                    // result always has exactly 10 digits.
                    string hexLast8 = hexStr.Substring(hexStr.Length - 8);
                    long decValue = Convert.ToInt64(hexLast8, 16);
                    string cardNumber = decValue.ToString("D10");
                    
                    Console.WriteLine(string.Format("[잔액조회-NormalizeCardInput] HEX -> CARD: hex={0}, dec={1}, card={2}", hexLast8, decValue, cardNumber));
                    return cardNumber;
                }

                return raw;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[잔액조회-NormalizeCardInput] 오류: " + ex.Message);
                // Any conversion error falls back to the raw text, so a lookup still runs with it.
                return raw;
            }
        }

        /// <summary>식수타입별 리더기 시작</summary>
        private void StartMealReaders()
        {
            try
            {
                ConfigHelper.EnsureConfigExists();

                // The manager is created once and kept. It receives this form and the static
                // normalizer, and later calls reuse it and only open it again.
                if (mealReaderManager == null)
                {
                    mealReaderManager = new MealReaderManager(this, NormalizeCardInputForReader);
                    mealReaderManager.CardScanned += MealReader_CardScanned;
                }

                // isSerialConnected follows the manager's overall Open result. The manager's
                // summary text is logged on both success and failure.
                if (mealReaderManager.Open())
                {
                    isSerialConnected = true;
                    lblStatus.Text = "카드를 리더기에 스캔해주세요... (식수타입별)";
                    lblStatus.ForeColor = Color.FromArgb(255, 226, 85);
                    Console.WriteLine("[잔액조회-식수타입별 리더기] 열기 결과:\n" + mealReaderManager.LastOpenSummary);
                }
                else
                {
                    isSerialConnected = false;
                    lblStatus.Text = "식수타입별 리더기를 열 수 없습니다. 환경설정을 확인하세요.";
                    lblStatus.ForeColor = Color.Red;
                    Console.WriteLine("[잔액조회-식수타입별 리더기] 열기 실패:\n" + (mealReaderManager != null ? mealReaderManager.LastOpenSummary : ""));
                }
            }
            catch (Exception ex)
            {
                // An exception here is only logged, so the status line keeps its previous text.
                Console.WriteLine("[잔액조회-식수타입별 리더기] 시작 오류: " + ex.Message);
            }
        }

        /// <summary>식수타입별 리더기 정지</summary>
        private void StopMealReaders()
        {
            try
            {
                // The handler is removed before Dispose, and the field is nulled so a later
                // StartMealReaders builds a fresh manager.
                if (mealReaderManager != null)
                {
                    mealReaderManager.CardScanned -= MealReader_CardScanned;
                    mealReaderManager.Dispose();
                    mealReaderManager = null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[잔액조회-식수타입별 리더기] 정리 오류: " + ex.Message);
            }
        }

        /// <summary>식수타입별 리더기 카드 스캔 이벤트 (기존 ProcessCardDataWithDebounce 사용)</summary>
        private void MealReader_CardScanned(string mealType, string cardData)
        {
            // mealType is ignored. The duplicate check keys on card data alone, so the same card
            // on two meal-type readers within 3 s counts as one scan.
            ProcessCardDataWithDebounce(cardData);
        }
        #endregion

        #region Debounce / Timer Logic
        /// <summary>
        /// Created stopped. ProcessCardDataWithDebounce stops and restarts it on every accepted
        /// scan.
        /// </summary>
        private void InitializeDebounceTimer()
        {
            debounceTimer = new System.Windows.Forms.Timer();
            debounceTimer.Interval = debounceTimeMs;
            debounceTimer.Tick += new EventHandler(DebounceTimer_Tick);
        }

        /// <summary>
        /// Created stopped. Only a lookup that finds a member starts it.
        /// </summary>
        private void InitializeResultResetTimer()
        {
            resultResetTimer = new System.Windows.Forms.Timer();
            resultResetTimer.Interval = resultResetMs;
            resultResetTimer.Tick += new EventHandler(ResultResetTimer_Tick);
        }

        /// <summary>10초 후 조회결과 화면 초기화</summary>
        private void ResultResetTimer_Tick(object sender, EventArgs e)
        {
            // Stopping here makes the timer fire once per lookup instead of every 10 s.
            resultResetTimer.Stop();
            ClearCardInfo();
            lblStatus.Text = "카드를 리더기에 스캔해주세요...";
            lblStatus.ForeColor = Color.FromArgb(255, 226, 85);
        }

        /// <summary>
        /// Fires 3 s after the latest accepted scan. Clearing lastCardData lets the same card be
        /// queried again at once, and the new status text means a lookup result stays in the status
        /// line for about 3 s, while the values stay for 10 s.
        /// </summary>
        private void DebounceTimer_Tick(object sender, EventArgs e)
        {
            debounceTimer.Stop();
            lastCardData = string.Empty;
            lastCardTime = DateTime.MinValue;
            lblStatus.Text = "[처리완료] 다음 카드를 스캔해주세요...";
            lblStatus.ForeColor = Color.FromArgb(255, 226, 85);
        }

        /// <summary>3초 이내 중복 스캔 체크 + 잔액 조회</summary>
        private void ProcessCardDataWithDebounce(string cardData)
        {
            // Empty input, such as a blank serial line, is dropped before any state changes.
            if (string.IsNullOrEmpty(cardData)) return;

            // 네트워크 장애 시 스캔 무시
            if (isOfflineMode)
            {
                // The scan is dropped without updating lastCardData or lastCardTime, so a card
                // scanned during the outage does not count as the last card.
                Console.WriteLine("[잔액조회] 네트워크 장애 - 카드 스캔 무시됨");
                return;
            }

            DateTime now = DateTime.Now;

            // 중복 스캔 체크 (3초)
            if (lastCardData == cardData)
            {
                // Example: card X is accepted at 10:00:00, and X again at 10:00:02 is 2000 ms
                // later and ignored. The ignored scan does not move lastCardTime, so the window is
                // not extended. By 10:00:03 the debounce tick has cleared lastCardData, and X is
                // accepted again.
                TimeSpan elapsed = now - lastCardTime;
                if (elapsed.TotalMilliseconds < debounceTimeMs)
                {
                    // Only the status text changes. The values shown for the first scan stay on
                    // screen.
                    lblStatus.Text = string.Format("[중복방지] 동일카드 재스캔 무시됨 - {0:HH:mm:ss}", now);
                    return;
                }
            }

            // A different card is accepted at once, even within 3 s, and becomes the new
            // reference.
            lastCardData = cardData;
            lastCardTime = now;

            // 디바운스 타이머 리셋
            debounceTimer.Stop();
            // Stopping and then starting makes the 3 s count from this scan.
            debounceTimer.Start();

            // 잔액 조회
            QueryPrepaidBalance(cardData);
        }
        #endregion

        #region Balance Query
        /// <summary>카드 잔액 + 사용금액 조회 (선불: authcard)</summary>
        private void QueryPrepaidBalance(string cardData)
        {
            // Declared before the try so the finally block can close it however the lookup ends.
            MySqlSessionConnection cn = null;
            try
            {
                lblStatus.Text = "[조회중] 카드 정보를 조회하고 있습니다...";
                lblStatus.ForeColor = Color.White;

                SessionAccount account = SessionCenter.Shared.Account;
                // The agent code limits both the member lookup and the usage history to the
                // logged-in agent's rows.
                string agentCode = account.Code;
                cn = new MySqlSessionConnection(account);

                // ===== 1. 회원 정보 조회 =====
                string memberSql = string.Format(@"
                    SELECT m.no, m.c_index, m.ct_index, m.membername, m.membercard,
                           m.card_type,
                           CASE m.card_type WHEN 0 THEN '후불' ELSE '선불' END AS card_type_name,
                           m.code, m.lastuseddate,
                           IFNULL(c.c_name, '') AS c_name, 
                           IFNULL(t.ct_name, '') AS ct_name
                    FROM members AS m 
                    LEFT JOIN company AS c ON m.c_index = c.c_index 
                    LEFT JOIN c_team AS t ON m.c_index = t.c_index AND m.ct_index = t.ct_index
                    WHERE m.membercard = '{0}' AND m.code = '{1}' AND m.enable = '1'",
                    MySqlHelper.EscapeString(cardData), MySqlHelper.EscapeString(agentCode ?? ""));

                // Matches enabled members by card and agent code, joining company and team names
                // through IFNULL so missing names read as empty strings. card_type 0 is named
                // postpaid and every other value prepaid. The full SQL, including the card number,
                // is written to the console.
                Console.WriteLine("[잔액조회] 회원조회 SQL: " + memberSql);

                IMySqlDataTableExecute result = cn.SqlDataTableExecute(memberSql, true);

                // No row, or no binding at all, means the card is unknown for this agent. Only the
                // card number is shown, and the reset timer is not started, so the number stays
                // until the next scan or an offline check clears it.
                if (result.BindingSource == null || result.BindingSource.Count == 0)
                {
                    ClearCardInfo();
                    lblStatus.Text = "[미등록] 등록되지 않은 카드입니다.";
                    lblStatus.ForeColor = Color.Red;
                    lblCardNumberValue.Text = cardData;
                    Console.WriteLine("[잔액조회] 미등록 카드: " + cardData);
                    return;
                }

                // Only the first row is used when several members match.
                DataRow memberRow = ((DataTable)result.BindingSource.DataSource).Rows[0];
                string memberName = memberRow["membername"].ToString();
                string cardTypeName = memberRow["card_type_name"].ToString();
                int cardType = Convert.ToInt32(memberRow["card_type"]);
                string companyName = memberRow["c_name"].ToString();
                string teamName = memberRow["ct_name"].ToString();
                // The members table's last-use time, or "-" when it is NULL. For prepaid cards
                // authcard's value may replace it below.
                string lastUsedDate = memberRow["lastuseddate"] != DBNull.Value ? memberRow["lastuseddate"].ToString() : "-";

                // 회원 정보 표시
                lblCardNumberValue.Text = cardData;
                lblMemberNameValue.Text = memberName;
                lblCompanyValue.Text = companyName;
                lblTeamValue.Text = teamName;
                lblCardTypeValue.Text = cardTypeName;
                lblLastUsedValue.Text = lastUsedDate;

                // Only card_type 1 reads authcard. Every other value takes the postpaid branch.
                if (cardType == 1)
                {
                    // ===== 선불카드: authcard 테이블에서 잔액/누적사용 조회 =====
                    cn.Open();

                    // cn.Open is required because this command runs on cn.Connection directly. The
                    // authcard lookup filters by card number only, without the agent code.
                    string balanceSql = "SELECT accountbalance, used, lastuseddate FROM authcard WHERE membercard = @membercard";
                    using (MySqlCommand cmd = new MySqlCommand(balanceSql, cn.Connection))
                    {
                        cmd.Parameters.AddWithValue("@membercard", cardData);
                        using (MySqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // GetInt32 expects integer values. A NULL balance or used amount
                                // throws, and the catch below reports the error and clears the
                                // screen.
                                int accountBalance = reader.GetInt32("accountbalance");
                                int used = reader.GetInt32("used");
                                string authcardLastUsed = reader.IsDBNull(reader.GetOrdinal("lastuseddate")) ? "-" : reader.GetString("lastuseddate");

                                lblBalanceValue.Text = string.Format("{0:N0}원", accountBalance);
                                lblUsedValue.Text = string.Format("{0:N0}원", used);

                                // authcard's last-use time replaces the one from members only when
                                // it is not NULL.
                                if (authcardLastUsed != "-")
                                {
                                    lblLastUsedValue.Text = authcardLastUsed;
                                }

                                // Thresholds: 0 or below is red, under 10,000 is orange, and
                                // anything else is yellow. Example: 9,500 shows orange as
                                // "9,500원", while 10,000 shows yellow.
                                if (accountBalance <= 0)
                                    lblBalanceValue.ForeColor = Color.Red;
                                else if (accountBalance < 10000)
                                    lblBalanceValue.ForeColor = Color.Orange;
                                else
                                    lblBalanceValue.ForeColor = Color.Yellow;

                                lblStatus.Text = string.Format("[조회완료] 선불카드 - {0}님의 잔액: {1:N0}원", memberName, accountBalance);
                                lblStatus.ForeColor = Color.Lime;

                                Console.WriteLine(string.Format("[잔액조회] 선불 잔액조회 성공 - {0}: 잔액={1}, 누적사용={2}",
                                    memberName, accountBalance, used));
                            }
                            else
                            {
                                lblBalanceValue.Text = "조회불가";
                                lblUsedValue.Text = "-";
                                lblStatus.Text = "[오류] authcard 테이블에 카드 정보가 없습니다.";
                                lblStatus.ForeColor = Color.Red;
                                Console.WriteLine("[잔액조회] authcard에 미등록: " + cardData);
                            }
                        }
                    }

                    // Closed here on success. If the reader throws, the finally block closes the
                    // connection that is still open.
                    cn.Close();
                }
                else
                {
                    // ===== 후불카드: 잔액조회 해당없음 =====
                    lblBalanceValue.Text = "후불";
                    // Postpaid cards have no balance to read, so the balance label shows the
                    // postpaid text in gray, which ClearCardInfo later resets to yellow.
                    lblBalanceValue.ForeColor = Color.LightGray;
                    lblUsedValue.Text = "-";
                    lblStatus.Text = "[조회완료] 후불카드 - " + memberName + "님 (잔액조회 해당없음)";
                    lblStatus.ForeColor = Color.Cyan;
                    Console.WriteLine("[잔액조회] 후불카드: " + cardData + " - " + memberName);
                }

                // 최근 사용내역 조회
                LoadUsageHistory(cardData, agentCode);

                // 10초 후 화면 초기화 타이머 시작
                resultResetTimer.Stop();
                // Reached only after a member was found, including when authcard had no row.
                // Stopping first makes the 10 s count from this lookup.
                resultResetTimer.Start();
            }
            catch (Exception ex)
            {
                // A failure after another card was shown must not leave that card's balance
                // beside this card's details.
                ClearCardInfo();
                lblStatus.Text = "[오류] 조회 중 오류 발생: " + ex.Message;
                lblStatus.ForeColor = Color.Red;
                Console.WriteLine("[잔액조회] 오류: " + ex.Message);
            }
            finally
            {
                try
                {
                    // Checks for Open because the success paths have already closed it. A close
                    // error is only logged.
                    if (cn != null && cn.Connection != null && cn.Connection.State == ConnectionState.Open)
                        cn.Close();
                }
                catch (Exception closeEx)
                {
                    Console.WriteLine("[잔액조회] DB 연결 해제 오류: " + closeEx.Message);
                }
            }
        }

        /// <summary>사용 내역 조회 (최대 30건)</summary>
        private void LoadUsageHistory(string cardData, string code)
        {
            MySqlSessionConnection cn = null;
            try
            {
                // Uses its own connection, separate from QueryPrepaidBalance's but built from the
                // same session account.
                cn = new MySqlSessionConnection(SessionCenter.Shared.Account);

                // Returns up to 30 sales with flag '1' for this card and agent, newest first. The
                // aliases become the grid's column headers, because the grid generates its columns
                // from the bound table.
                string sql = string.Format(@"
                    SELECT usedtime AS '이용시간', 
                           mealtype AS '식권종류', 
                           c_name AS '회사명',
                           card_type_name AS '카드구분',
                           saleprice AS '사용금액',
                           accountbalance AS '잔액',
                           posno AS 'POS'
                    FROM foodsales 
                    WHERE membercard = '{0}' AND code = '{1}' AND flag = '1'
                    ORDER BY usedtime DESC 
                    LIMIT 30", MySqlHelper.EscapeString(cardData ?? ""), MySqlHelper.EscapeString(code ?? ""));

                IMySqlDataTableExecute result = cn.SqlDataTableExecute(sql, true);

                // An empty result unbinds the grid instead of binding zero rows, so the grid then
                // shows no column headers.
                if (result.BindingSource != null && result.BindingSource.Count > 0)
                {
                    dgvHistory.DataSource = result.BindingSource;
                }
                else
                {
                    dgvHistory.DataSource = null;
                }

                // Closed here on success. On failure the finally block closes it and ignores any
                // close error.
                cn.Close();
            }
            catch (Exception ex)
            {
                // The previous card's rows must not stay under the new card's details.
                dgvHistory.DataSource = null;
                Console.WriteLine("[잔액조회] 사용내역 조회 오류: " + ex.Message);
            }
            finally
            {
                try
                {
                    if (cn != null && cn.Connection != null && cn.Connection.State == ConnectionState.Open)
                        cn.Close();
                }
                catch { }
            }
        }

        /// <summary>카드 정보 표시 영역 초기화</summary>
        private void ClearCardInfo()
        {
            // Empties every value label and unbinds the history grid. The balance color returns to
            // yellow because lookups set it to red, orange or gray, and lblStatus is left to the
            // caller.
            lblCardNumberValue.Text = "";
            lblMemberNameValue.Text = "";
            lblCompanyValue.Text = "";
            lblTeamValue.Text = "";
            lblCardTypeValue.Text = "";
            lblBalanceValue.Text = "";
            lblBalanceValue.ForeColor = Color.Yellow;
            lblUsedValue.Text = "";
            lblLastUsedValue.Text = "";
            dgvHistory.DataSource = null;
        }
        #endregion

        #region Interface Implementation

        /// <summary>
        /// Feeds the same duplicate check as the readers, so data arriving here and reader scans
        /// debounce against each other.
        /// </summary>
        public void OnCardDataReceived(string cardData)
        {
            ProcessCardDataWithDebounce(cardData);
        }

        /// <summary>
        /// 식수타입별 카드 데이터 수신 (IMealCardDataReceiver)
        /// </summary>
        public void OnCardDataReceived(string mealType, string cardData)
        {
            // mealType is ignored, as in MealReader_CardScanned.
            ProcessCardDataWithDebounce(cardData);
        }
        #endregion

        #region Context Menu Handlers
        /// <summary>
        /// Reconnects only when the dialog returns OK and reports a change. Cancelling, or saving
        /// without changes, leaves the port alone.
        /// </summary>
        private void MenuItemSettings_Click(object sender, EventArgs e)
        {
            using (FormSettings settingsForm = new FormSettings())
            {
                if (settingsForm.ShowDialog(this) == DialogResult.OK)
                {
                    if (settingsForm.SettingsChanged)
                    {
                        ReconnectSerialPort();
                    }
                }
            }
        }

        /// <summary>
        /// Closes, unhooks and disposes the old port, then builds a new one from the current config
        /// with the same settings as InitializeSerialPort and opens it through ConnectSerialPort.
        /// </summary>
        private void ReconnectSerialPort()
        {
            try
            {
                if (serialPort != null && serialPort.IsOpen)
                {
                    serialPort.Close();
                    Console.WriteLine("[잔액조회-시리얼포트] 기존 포트 닫힘");
                }

                if (serialPort != null)
                {
                    // Removing with a new delegate instance works, because delegates compare equal
                    // by target and method. This keeps the old port from feeding serialBuffer
                    // again.
                    serialPort.DataReceived -= new SerialDataReceivedEventHandler(SerialPort_DataReceived);
                    serialPort.ErrorReceived -= new SerialErrorReceivedEventHandler(SerialPort_ErrorReceived);
                    serialPort.Dispose();
                    serialPort = null;
                }
                // Reset before rebuilding, so a failed rebuild leaves the form marked as
                // disconnected.
                isSerialConnected = false;

                string portName = ConfigHelper.GetPortName();
                int baudRate = ConfigHelper.GetBaudRate();

                serialPort = new SerialPort();
                serialPort.PortName = portName;
                serialPort.BaudRate = baudRate;
                serialPort.DataBits = 8;
                serialPort.Parity = Parity.None;
                serialPort.StopBits = StopBits.One;
                serialPort.Handshake = Handshake.None;
                serialPort.ReadTimeout = 500;
                serialPort.WriteTimeout = 500;

                serialPort.DataReceived += new SerialDataReceivedEventHandler(SerialPort_DataReceived);
                serialPort.ErrorReceived += new SerialErrorReceivedEventHandler(SerialPort_ErrorReceived);

                Console.WriteLine(string.Format("[잔액조회-시리얼포트] 새 설정 적용 - 포트: {0}, 속도: {1}",
                    portName, baudRate));

                ConnectSerialPort();
            }
            catch (Exception ex)
            {
                // Catches exceptions raised while building the port. Open failures are reported by
                // ConnectSerialPort itself.
                lblStatus.Text = "시리얼 포트 재연결 오류: " + ex.Message;
                lblStatus.ForeColor = Color.Red;
                Console.WriteLine("[잔액조회] 시리얼 포트 재연결 오류: " + ex.Message);
            }
        }
        #endregion

        #region Form/UI Event Handlers
        private void BtnClose_Click(object sender, EventArgs e)
        {
            CloseOrExit();
        }

        private void PrepaidAccountBalance_KeyDown(object sender, KeyEventArgs e)
        {
            // This check relies on KeyPreview, which InitializeComponent turns on.
            if (e.KeyCode == Keys.Escape)
            {
                CloseOrExit();
            }
        }

        /// <summary>
        /// In standalone mode the user is asked to confirm, with the application product name as
        /// the caption. Otherwise the form closes at once.
        /// </summary>
        private void CloseOrExit()
        {
            if (isStandaloneMode)
            {
                if (MessageBox.Show("프로그램을 종료하시겠습니까?", Application.ProductName,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    this.Close();
                }
            }
            else
            {
                this.Close();
            }
        }

        /// <summary>
        /// Stops and disposes all three timers so no tick runs against a closed form. Outside MDI
        /// mode it also closes and disposes the serial port and stops the meal readers, matching
        /// Load, which opens readers only outside MDI mode. Errors are logged, and
        /// base.OnFormClosed always runs, so the FormClosed event is still raised.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                if (networkCheckTimer != null)
                {
                    networkCheckTimer.Stop();
                    networkCheckTimer.Dispose();
                }

                if (debounceTimer != null)
                {
                    debounceTimer.Stop();
                    debounceTimer.Dispose();
                }

                if (resultResetTimer != null)
                {
                    resultResetTimer.Stop();
                    resultResetTimer.Dispose();
                }

                // MDI 모드가 아니면 시리얼 포트 정리
                if (!isMdiChildMode)
                {
                    // Closed only while marked connected. The Dispose below releases the port
                    // either way.
                    if (isSerialConnected && serialPort != null && serialPort.IsOpen)
                    {
                        serialPort.Close();
                    }
                    isSerialConnected = false;

                    if (serialPort != null)
                    {
                        serialPort.Dispose();
                    }
                    // Does nothing when no manager exists, so it also runs in serial-port mode.
                    StopMealReaders();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[잔액조회] 리소스 정리 오류: " + ex.Message);
            }

            base.OnFormClosed(e);
        }
        #endregion
    }
}
