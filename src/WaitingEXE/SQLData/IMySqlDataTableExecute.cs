/*
 * Contract for a DataTable wrapper bound to a screen through a BindingSource, loading rows from
 * MySQL and writing changes back.
 */
using System;
using MySql.Data.MySqlClient;
using System.Data;
using System.Windows.Forms;

namespace WaitingEXE.SQLData
{
	public interface IMySqlDataTableExecute
	{
		/// <summary>
		/// Update, Insert and Delete accept a transaction so that several writes can commit
		/// together. The int they return is a count, and ShouldReload asks for a fresh load
		/// afterwards.
		/// </summary>
		void ReloadData();								/// <summary>
														/// 현재 상태의 DataTable을 모두 Reset 시후 DB에서 다시 Load
														/// </summary>

		int Update(MySqlTransaction transaction);		/// <summary>
														/// 현재 상태의 DataTable 정보를 DataBase에 Update
														/// </summary>

		int Insert(DataTable dt, bool ShouldReload, MySqlTransaction transaction);		/// <summary>
														/// 현채 상태의 DataTable 정보중 State가 Insert된 object들을 추가하여, Database에 Update
														/// </summary>

		int Delete(int Index, bool ShouldReload, MySqlTransaction transaction);			/// <summary>
														/// 현채 상태의 DataTable 정보중 State가 Delete된 object들을 추가하여, Database에 Update
														/// </summary>

		void Reject();									/// <summary>
														/// 현재 테이블의 내용을 모두 원본으로 초기화
														/// </summary>

		bool HasChanged();								/// <summary>
														/// 원본 데이터와 수정 여부 점검
														/// </summary>

		BindingSource BindingSource { get; }			/// <summary>
														/// 화면에 연결된 BindingSource
														/// </summary>
	}
}
