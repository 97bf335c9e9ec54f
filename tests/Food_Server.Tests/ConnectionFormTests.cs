/*
 * Tests the ConnectionForm base through a small subclass that makes its protected members public.
 * Each test starts from a reset database plus a second company row, so the company table holds two
 * rows. The tests cover binding a query to controls and following the current row, inserting and
 * reloading inside a transaction that is then rolled back, and helpers that clear, check, enable
 * by permission and set up grids.
 */
using System.Data;
using System.Windows.Forms;
using Xunit;

namespace Food_Server.Tests
{
    public class ConnectionFormTests
    {
        /// <summary>A screen built on ConnectionForm, as the program's query screens are.</summary>
        private class CompanyScreen : ConnectionForm
        {
            public readonly TextBox NameBox = new TextBox();
            public readonly Panel Panel = new Panel();
            public readonly CheckBox Check = new CheckBox();
            public readonly DataGridView Grid = new DataGridView();

            public CompanyScreen()
            {
                // The controls sit inside a panel, so the helpers called on the whole form have to
                // reach nested children.
                Panel.Controls.AddRange(new Control[] { NameBox, Check, Grid });
                Controls.Add(Panel);
                // The form connects in its constructor so that queries can run as soon as it is
                // built.
                MySqlConnection();
            }

            protected override void BindingSource(BindingSource bindingSource)
            {
                // The text box is bound to the c_name column, so its text follows the binding
                // source's current position.
                NameBox.DataBindings.Add("Text", bindingSource, "c_name");
            }

            /// <summary>
            /// The new members re-expose protected base members so the tests can call them.
            /// </summary>
            public new void BindingSourceExecuteQuery(string sql) => base.BindingSourceExecuteQuery(sql);
            public new DataRowView Current => base.Current;
            public new int CurrentPosition => base.CurrentPosition;
            public new MySql.Data.MySqlClient.MySqlTransaction BeginTransaction() => base.BeginTransaction();
            public new int Insert(DataTable dt, bool reload, MySql.Data.MySqlClient.MySqlTransaction tr) => base.Insert(dt, reload, tr);
            public new void ReloadData() => base.ReloadData();
            public new void ClearControl(Control control) => base.ClearControl(control);
            public new void Checkbox_Control(Control control, bool on) => base.Checkbox_Control(control, on);
            public new void EnabledUserAuthority() => base.EnabledUserAuthority();
            public new void DataGridViewSetup(Control control) => base.DataGridViewSetup(control);
            /// <summary>
            /// The bound DataTable is reached through the binding source's data source.
            /// </summary>
            public DataTable Table => (DataTable)DataTableExecute.BindingSource.DataSource;
        }

        public ConnectionFormTests()
        {
            TestSupport.ResetDb();
            // This adds the second company, index 2, to the row already in the table.
            TestSupport.Sql("INSERT INTO company VALUES (2, '두번째')");
        }

        [Fact]
        public void QueryIsBoundAndReadBackThroughCurrent()
        {
            TestSupport.SignIn(1);
            var screen = new CompanyScreen();
            screen.Show();
            screen.BindingSourceExecuteQuery("SELECT c_index, c_name FROM company ORDER BY c_index");
            // After the query, the text box shows the first row by c_index.
            Assert.Equal("한빛전자", screen.NameBox.Text);
            ((BindingSource)screen.NameBox.DataBindings[0].DataSource).Position = 1;
            // Moving the binding source to position 1 changes Current and the bound text box
            // together.
            Assert.Equal(1, screen.CurrentPosition);
            Assert.Equal("두번째", screen.Current["c_name"]);
            Assert.Equal("두번째", screen.NameBox.Text);
            screen.Close();
        }

        [Fact]
        public void InsertAndReloadInsideATransaction()
        {
            TestSupport.SignIn(1);
            var screen = new CompanyScreen();
            screen.BindingSourceExecuteQuery("SELECT c_index, c_name FROM company");
            var transaction = screen.BeginTransaction();
            screen.Table.Rows.Add(3, "세번째");
            // Insert sends only the one added row and, with reload false, returns 1.
            Assert.Equal(1, screen.Insert(screen.Table, false, transaction));
            // The reload runs while the transaction is still open and sees the uncommitted row;
            // after the rollback the row is gone.
            screen.ReloadData();
            Assert.Equal(3, screen.Table.Rows.Count);
            transaction.Rollback();
            screen.ReloadData();
            Assert.Equal(2, screen.Table.Rows.Count);
            // A separate asynchronous query confirms the table holds only the original two rows.
            Assert.Equal(2, screen.AsyncSqlDataTableExecute("SELECT * FROM company").Result.BindingSource.Count);
        }

        [Fact]
        public void ControlsAreClearedCheckedAndEnabledByPermissionBits()
        {
            TestSupport.SignIn(7);
            var screen = new CompanyScreen();
            screen.NameBox.Text = "x";
            // Clearing from the form reaches the text box nested in the panel.
            screen.ClearControl(screen);
            Assert.Equal("", screen.NameBox.Text);
            screen.Checkbox_Control(screen, true);
            Assert.True(screen.Check.Checked);

            screen.NameBox.Tag = "00000005";
            screen.Check.Tag = "00000008";
            screen.Grid.Enabled = false;
            // Signed in at 7, the tag 5 box is enabled and the tag 8 box disabled, matching bit
            // overlap (7 & 5 = 5, 7 & 8 = 0). The untagged grid keeps its earlier Enabled=false.
            screen.EnabledUserAuthority();
            Assert.True(screen.NameBox.Enabled);
            Assert.False(screen.Check.Enabled);
            Assert.False(screen.Grid.Enabled);

            // Grid setup hides row headers, allows edits only from code and turns double buffering
            // on, which is checked through the same non-public property.
            screen.DataGridViewSetup(screen);
            Assert.False(screen.Grid.RowHeadersVisible);
            Assert.Equal(DataGridViewEditMode.EditProgrammatically, screen.Grid.EditMode);
            Assert.True((bool)typeof(DataGridView).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(screen.Grid));
        }
    }
}
