/*
 * Holds one DataTable filled by a MySqlDataAdapter and exposes it to controls through a
 * BindingSource. Edits are sent back through adapter.Update, passing only rows in the states each
 * operation needs, optionally followed by a full reload. The parameterless constructor gives an
 * empty table with no adapter, so reloading or saving requires the two-argument constructor.
 */
using System.Data;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace WaitingEXE.SQLData
{
	public class MySqlDataTableExecuteDefault : IMySqlDataTableExecute
	{
		private readonly MySqlDataAdapter adapter;
		private readonly DataTable table = new DataTable();

		/// <summary>
		/// 첫 조회 전의 빈 결과
		/// </summary>
		public MySqlDataTableExecuteDefault()
		{
			this.BindingSource = new BindingSource() { DataSource = this.table };
		}

		public MySqlDataTableExecuteDefault(MySqlDataAdapter adapter, bool ReadOnly) : this()
		{
			this.adapter = adapter;
			// Without the command builder, the adapter has no INSERT, UPDATE or DELETE commands,
			// so a read-only instance can only load data.
			if (!ReadOnly)
			{
				// 변경 내용을 DB 에 다시 쓰는 INSERT / UPDATE / DELETE 명령 생성
				new MySqlCommandBuilder(adapter);
			}
			this.adapter.Fill(this.table);
		}

		public BindingSource BindingSource { get; }

		public void ReloadData()
		{
			// The table is cleared first so the refill does not add its rows on top of the old
			// ones.
			this.table.Clear();
			this.adapter.Fill(this.table);
		}

		public int Update(MySqlTransaction transaction)
		{
			// Sends every pending change (edited, added and deleted rows) and never reloads
			// afterwards.
			return this.Save(this.table.Select(null, null, DataViewRowState.ModifiedCurrent | DataViewRowState.Added | DataViewRowState.Deleted), false, transaction);
		}

		public int Insert(DataTable dt, bool ShouldReload, MySqlTransaction transaction)
		{
			// Only the Added rows of the given table are sent; adding one row to the bound table
			// and calling this returns 1.
			return this.Save(dt.Select(null, null, DataViewRowState.Added), ShouldReload, transaction);
		}

		public int Delete(int Index, bool ShouldReload, MySqlTransaction transaction)
		{
			((DataRowView)this.BindingSource[Index]).Row.Delete();
			// Index is a position in the BindingSource view, not in the table. Every row marked
			// deleted is sent, including earlier pending deletions.
			return this.Save(this.table.Select(null, null, DataViewRowState.Deleted), ShouldReload, transaction);
		}

		public void Reject()
		{
			this.table.RejectChanges();
		}

		public bool HasChanged()
		{
			return this.table.GetChanges() != null;
		}

		private int Save(DataRow[] rows, bool ShouldReload, MySqlTransaction transaction)
		{
			// The transaction is set on the select command before Update; a null transaction
			// clears any earlier one.
			this.adapter.SelectCommand.Transaction = transaction;
			int count = this.adapter.Update(rows);
			if (ShouldReload)
			{
				this.ReloadData();
			}
			return count;
		}
	}
}
