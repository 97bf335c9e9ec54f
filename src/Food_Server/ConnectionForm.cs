/*
 * A base WinForms form that other forms inherit to run MySQL queries through a session-backed
 * connection and bind the results to their controls. A query first clears the data bindings of
 * every nested control, then runs through the connection, and its result goes into the shared
 * execute field. That result's BindingSource is then handed to the virtual BindingSource hook,
 * which subclasses override. Current, CurrentPosition, ReloadData and Insert all read the execute
 * field, so a query or a DataTableExecute assignment must come before them. The remaining helpers
 * walk the control tree to clear text, set check boxes, style grids and enable controls by the
 * authority bits kept in their Tag.
 */
using MySql.Data.MySqlClient;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Forms;


namespace Food_Server
{
    public class ConnectionForm : Form
    {
        /// <summary>
        /// Replaced on every TaskCancel, so only tokens taken before the call are cancelled and
        /// tokens taken afterwards belong to the new source.
        /// </summary>
        private System.Threading.CancellationTokenSource tokenSource = new System.Threading.CancellationTokenSource();
        /// <summary>
        /// Holds the result of the latest query, and every row and position accessor reads it.
        /// </summary>
        private WaitingEXE.SQLData.IMySqlDataTableExecute execute = new WaitingEXE.SQLData.MySqlDataTableExecuteDefault();
        /// <summary>
        /// Starts with a default account, and MySqlConnection swaps in the shared session account.
        /// </summary>
        protected WaitingEXE.SQLData.MySqlSessionConnection connection = new WaitingEXE.SQLData.MySqlSessionConnection(new WaitingEXE.Session.SessionAccountDefault());
        public static string CellNumber;
        public static string identifier2;

        public ConnectionForm()
        {
            InitializeComponent();
        }

        protected void MySqlConnection()
        {
            // The account is read at call time, so a later change to the session takes effect only
            // after this method is called again.
            var session = WaitingEXE.Session.SessionCenter.Shared.Account;
            this.connection =  new WaitingEXE.SQLData.MySqlSessionConnection(session);
        }
        protected void BindingSourceExecuteQuery(string SqlQueryString)
        {
            this.BindingSourceExecuteQuery(SqlQueryString, true);
        }
        /// <summary>
        /// With ShouldBinding false, only the stored result is replaced, and controls keep their
        /// bindings to the previous result's BindingSource.
        /// </summary>
        protected void BindingSourceExecuteQuery(string SqlQueryString, bool ShouldBinding)
        {
            if (ShouldBinding)
            {
                // Clearing first matters because WinForms rejects a second binding to the same
                // property of a control, which the override would otherwise add on a re-query.
                this.ClearBindingSource();
            }

            this.execute = this.connection.SqlDataTableExecute(SqlQueryString);
            if (ShouldBinding)
            {
                this.BindingSource(this.execute.BindingSource);
            }
        }
        protected virtual void ClearBindingSource()
        {
            ClearBindingSource(this);
        }

        /// <summary>
        ///  컨트롤에 디비바인딩을 지운다
        /// </summary>
        /// <param name="Control"></param>
        protected void ClearBindingSource(Control Control)
        {
            // Only descendants are cleared; the root control's own DataBindings are left as they
            // are.
            foreach (Control control in Control.Controls)
            {
                control.DataBindings.Clear();
                this.ClearBindingSource(control);
            }
        }
        /// <summary>
        /// An empty hook that subclasses override to bind their controls; nothing in this form
        /// calls the two-argument overload.
        /// </summary>
        protected virtual void BindingSource(System.Windows.Forms.BindingSource bindingSource)
        {
        }
        protected virtual void BindingSource(DataGridView dataGridView, System.Windows.Forms.BindingSource bindingSource)
        {
        }

        protected void TaskCancel()
        {
            // Cancels every task holding the current token, then supplies a fresh source so new
            // tasks are not born cancelled.
            this.tokenSource.Cancel();
            this.tokenSource = new System.Threading.CancellationTokenSource();
        }

        protected System.Threading.CancellationToken TaskCancellationToken() => this.tokenSource.Token;

        protected WaitingEXE.SQLData.IMySqlDataTableExecute DataTableExecute
        {
            set
            {
                this.execute = value;
                // Bindings are cleared even when value is null, so assigning null unbinds every
                // control without rebinding.
                this.ClearBindingSource();
                if (this.execute != null)
                {
                    this.BindingSource(this.DataTableExecute.BindingSource);
                }
            }
            get
            {
                return this.execute;
            }
        }

        protected DataRowView Current
        {
            // The cast expects the BindingSource to list DataRowView items, as it does for a
            // DataTable or DataView source.
            get => (DataRowView)this.DataTableExecute.BindingSource.Current;
        }
        protected int CurrentPosition
        {
            // BindingSource reports -1 when its list is empty.
            get => this.execute.BindingSource.Position;
        }

        protected void ReloadData()
        {
            this.execute.ReloadData();
        }

        protected int Insert(DataTable dt, bool ShouldReload, MySqlTransaction transaction)
        {
            return this.execute.Insert(dt, ShouldReload, transaction);
        }

        protected MySqlTransaction BeginTransaction()
        {
            // The transaction belongs to the form's current connection, so call MySqlConnection
            // beforehand if the session account is required.
            return this.connection.BeginTransaction();
        }
        //------------------------------------------------------[ Control ]
        protected void ClearControl(Control Control)
        {
            // TextBox, ComboBox and RichTextBox are cleared without descending into them, and
            // every other control is searched recursively, for example a TextBox inside a Panel
            // inside a GroupBox.
            foreach (Control control in Control.Controls)
            {
                if (control is TextBox)
                {
                    (control as TextBox).Text = "";
                }
                else if (control is ComboBox)
                {
                    (control as ComboBox).Text = "";
                }
                else if (control is RichTextBox)
                {
                    (control as RichTextBox).Text = "";
                }
                else
                {
                    ClearControl(control);
                }
            }
        }
        protected void ClearControl2(Control Control)
        {
            foreach (Control control in Control.Controls)
            {
                if (control is TextBox)
                {
                    (control as TextBox).Text = "";
                }
                else if (control is ComboBox)
                {
                    (control as ComboBox).Text = "";
                }
                else if (control is RichTextBox)
                {
                    (control as RichTextBox).Text = "";
                }
                else
                {
                    // Nested containers are handed to ClearControl, which applies the same rules,
                    // so the result matches ClearControl.
                    ClearControl(control);
                }
            }
        }
        protected void Checkbox_Control(Control Control, Boolean Checked)
        {
            foreach (Control control in Control.Controls)
            {
                if (control is CheckBox)
                {
                    (control as CheckBox).Checked = Checked;
                }
                else
                {
                    // Recursion reaches check boxes inside panels and group boxes.
                    Checkbox_Control(control, Checked);
                }
            }
        }

        //------------------------------------------------------[ Control ]

        protected void EnabledUserAuthority()
        {
            // The level comes from the shared session account, not from this form's connection.
            var level = WaitingEXE.Session.SessionCenter.Shared.Account.Level;
            this.EnabledUserAuthority(this.Controls, level);
        }

        private void EnabledUserAuthority(Control.ControlCollection Controls, long Level)
        {
            foreach (Control control in Controls)
            {
                // Children are handled before their parent, and a disabled parent still grays out
                // its children whatever their own Enabled value is.
                this.EnabledUserAuthority(control.Controls, Level);

                long userAuthority = 0;
                string userAuthorityString = (string)control.Tag;
                // An eight-character Tag is parsed as a decimal number, not as bits: "00000110"
                // becomes 110 (binary 1101110). Any other Tag leaves Enabled unchanged.
                if (userAuthorityString != null && userAuthorityString.Length == 8 && long.TryParse(userAuthorityString, out userAuthority))
                { 
                    // Each bit set in the Tag must also be set in Level; for example, Level 126
                    // gives 126 & 110 = 110 and enables the control, while Level 100 gives 100 &
                    // 110 = 100 and disables it.
                    control.Enabled = ((Level & userAuthority) == userAuthority);
                }
            }
        }

        public Task<WaitingEXE.SQLData.IMySqlDataTableExecute> AsyncSqlDataTableExecute(String MySqlQuery) {
            // A separate connection is built from the current session each call, apart from this
            // form's connection field, and the task is returned without awaiting.
            var conn = new WaitingEXE.SQLData.MySqlSessionConnection(WaitingEXE.Session.SessionCenter.Shared.Account);
            return conn.AsyncSqlDataTableExecute(MySqlQuery);
        }
        /// <summary>
        ///  컨트롤 안에 모든 DataGridView 속성을 셋업
        /// </summary>
        /// <param name="Control"></param>
        protected void DataGridViewSetup(Control Control)
        {
            foreach (Control control in Control.Controls)
            {
                // Grids are styled but not searched for nested grids, while other controls are
                // searched recursively.
                if (control is DataGridView)
                {
                    DataGridView_DoubleBuffered.DoubleBuffered(control as DataGridView, true); //DataGridView 더블버퍼링 1 true, 0 false
                    DataGridView dataGridView = control as DataGridView;
                    dataGridView.AlternatingRowsDefaultCellStyle.BackColor = System.Drawing.Color.AliceBlue;//교차되는 행셀 배경색
                    dataGridView.AlternatingRowsDefaultCellStyle.ForeColor = Color.Black;//교차되는 행셀 폰트색

                    // The row template affects only rows created after this assignment.
                    dataGridView.RowTemplate.Height = 16; //행 높이

                    // Header colors take effect only when visual styles are off for headers.
                    dataGridView.EnableHeadersVisualStyles = false;
                    dataGridView.ColumnHeadersDefaultCellStyle.ForeColor = Color.White; //열 머리글 셀 폰트색
                    dataGridView.ColumnHeadersDefaultCellStyle.BackColor = Color.MidnightBlue;//열 머리글 셀 배경색
                    dataGridView.ColumnHeadersDefaultCellStyle.Font = new Font(@"Malgun Gothic", 10F);//열 머리글 셀 폰트
                    dataGridView.DefaultCellStyle.Font = new Font(@"Malgun Gothic", 10F);//데이터그리드 셀 폰트

                    dataGridView.AllowUserToAddRows = false;//그리드 안에 추가버튼 display 값 숨기기
                    // Cells enter edit mode only through code that calls BeginEdit.
                    dataGridView.EditMode = DataGridViewEditMode.EditProgrammatically;//edit 시 추가,삭제 버튼 안뜨게
                    dataGridView.RowHeadersVisible = false;//row Header 설정 유무
                    dataGridView.AllowUserToResizeRows = false;//row 크기 변경 유무
                    dataGridView.DefaultCellStyle.SelectionBackColor = System.Drawing.Color.Aquamarine; //선택시 셀 배경색
                    dataGridView.DefaultCellStyle.SelectionForeColor = System.Drawing.Color.Black; //선택시 셀 폰트색
                    dataGridView.ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable; //클립보드 복사 비활성화.속도이슈
                    // Column widths follow the displayed cells, so widths can change as the user
                    // scrolls.
                    dataGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
                    dataGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect; //전체행 선택(펼쳐보기같은)
                }
                else
                {
                    this.DataGridViewSetup(control);
                }
            }
        }

        private void ConnectionForm_Load(object sender, EventArgs e)
        {

        }

        //---------------------------------------------------------------

        protected override void Dispose(bool disposing)
        {
            // The components container is disposed only on an explicit Dispose, not during
            // finalization.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 코드
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// ResumeLayout(false) ends the batched layout changes without forcing an immediate layout
        /// pass.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // ConnectionForm
            // 
            this.ClientSize = new System.Drawing.Size(278, 245);
            this.Name = "ConnectionForm";
            this.Load += new System.EventHandler(this.ConnectionForm_Load);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
