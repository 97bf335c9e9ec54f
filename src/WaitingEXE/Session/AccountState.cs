/*
 * Authentication outcomes; Main launches a form only for Available.
 */
namespace WaitingEXE.Session
{
	public enum AccountState
	{
		NotConnected,
		Expired,
		Available
	}
}
