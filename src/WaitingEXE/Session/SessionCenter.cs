namespace WaitingEXE.Session
{
	/// <summary>
	/// 로그인된 계정을 모든 화면이 공유
	/// </summary>
	public class SessionCenter
	{
		public static SessionCenter Shared { get; } = new SessionCenter();

		public SessionAccount Account { get; set; } = new SessionAccountDefault();
	}
}
