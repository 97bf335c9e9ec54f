using System;
using System.Data;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using WaitingEXE.Session;

namespace WaitingEXE.SQLData
{
	/// <summary>
	/// 계정의 서버/데이터베이스로 가는 MySQL 연결. 생성만으로는 서버에 접속하지 않는다.
	/// </summary>
	public class MySqlSessionConnection
	{
		public MySqlSessionConnection(SessionAccount account)
		{
			this.Connection = new MySqlConnection(string.Format(
				"Server={0};Database={1};Uid=root;Pwd=YOUR_DB_PASSWORD;allow user variables=true;Charset=utf8;Connect Timeout=10;",
				account.Server, account.Database));
		}

		public MySqlConnection Connection { get; }

		public bool IsOpen
		{
			get { return this.Connection.State == ConnectionState.Open; }
		}

		/// <summary>
		/// 실패 시 IsOpen 은 false
		/// </summary>
		public void Open()
		{
			try
			{
				this.Connection.Open();
			}
			catch (Exception ex)
			{
				Console.WriteLine("[MySqlSessionConnection] 연결 실패: " + ex.Message);
			}
		}

		public void Close()
		{
			this.Connection.Close();
		}

		public MySqlTransaction BeginTransaction()
		{
			if (!this.IsOpen)
			{
				this.Connection.Open();
			}
			return this.Connection.BeginTransaction();
		}

		public IMySqlDataTableExecute SqlDataTableExecute(string query)
		{
			return this.SqlDataTableExecute(query, false);
		}

		/// <summary>
		/// 조회 결과를 DataTable 로 채운다. 연결 상태는 호출 전과 같다.
		/// ReadOnly 이면 DB 에 다시 쓰지 않는 조회 전용 결과
		/// </summary>
		public IMySqlDataTableExecute SqlDataTableExecute(string query, bool ReadOnly)
		{
			return new MySqlDataTableExecuteDefault(new MySqlDataAdapter(query, this.Connection), ReadOnly);
		}

		public Task<IMySqlDataTableExecute> AsyncSqlDataTableExecute(string query)
		{
			return Task.Run(() => this.SqlDataTableExecute(query));
		}
	}
}
