/*
 * Signs a user in by opening a session connection to the given server and database, then looking
 * up an auth row that matches code, code index, name and password. An account object is always
 * returned. Level, company and expiry state are filled in only when a row is found. The connection
 * is closed in all cases once it has opened.
 */
using System;
using MySql.Data.MySqlClient;
using WaitingEXE.SQLData;

namespace WaitingEXE.Session
{
	public static class SessionAuth
	{
		/// <summary>
		/// auth 테이블에서 code, codeindex, name, password 로 계정을 찾는다.
		/// 접속 실패 / 계정 없음 : NotConnected, 만료일 경과 : Expired, 그 외 : Available
		/// </summary>
		public static SessionAccount Auth(string server, string database, string name, string password, string autoPort, string code, string codeIndex)
		{
			SessionAccount account = new SessionAccountDefault() { Server = server, Database = database, Name = name, Code = code, Index = codeIndex };
			MySqlSessionConnection conn = new MySqlSessionConnection(account);
			conn.Open();
			// If the connection did not open, the account is returned as built, with no level,
			// company or state read.
			if (!conn.IsOpen)
			{
				return account;
			}
			try
			{
				MySqlCommand cmd = new MySqlCommand("SELECT level, company, expiredate FROM auth WHERE code = @code AND codeindex = @codeindex AND name = @name AND password = @password", conn.Connection);
				cmd.Parameters.AddWithValue("@code", code);
				cmd.Parameters.AddWithValue("@codeindex", codeIndex);
				cmd.Parameters.AddWithValue("@name", name);
				cmd.Parameters.AddWithValue("@password", password);
				using (MySqlDataReader reader = cmd.ExecuteReader())
				{
					// Only the first matching row is read.
					if (reader.Read())
					{
						account.Level = Convert.ToInt64(reader["level"]);
						account.Company = reader["company"].ToString();
						// Only dates are compared, so an account that expires today is still
						// Available and becomes Expired tomorrow.
						account.State = reader.GetDateTime("expiredate").Date < DateTime.Today ? AccountState.Expired : AccountState.Available;
					}
				}
			}
			catch (Exception ex)
			{
				// Query errors are logged and swallowed, and the account comes back with whatever
				// fields were set before the error.
				Console.WriteLine("[SessionAuth] " + ex.Message);
			}
			finally
			{
				conn.Close();
			}
			return account;
		}
	}
}
