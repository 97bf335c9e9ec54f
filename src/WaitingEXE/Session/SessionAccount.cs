namespace WaitingEXE.Session
{
	/// <summary>
	/// 인증된 에이전트 계정 (auth 테이블 한 행)
	/// </summary>
	public class SessionAccount
	{
		public AccountState State { get; set; }
		public long Level { get; set; }				// 2 : 선불금출력, 3 : 작업PC, 그 외 : 관리자PC. 권한 비트로도 사용
		public string Company { get; set; }
		public string Name { get; set; }
		public string Code { get; set; }
		public string Index { get; set; }
		public string Server { get; set; }
		public string Database { get; set; }
	}

	/// <summary>
	/// 로그인 전 기본 계정. 서버에 접속하지 않는다.
	/// </summary>
	public class SessionAccountDefault : SessionAccount
	{
		public SessionAccountDefault()
		{
			this.State = AccountState.NotConnected;
			this.Server = "localhost";
			this.Database = "";
			this.Company = "";
			this.Name = "";
			this.Code = "";
			this.Index = "";
		}
	}
}
