/*
 * Telecom carrier codes with explicit values; None is zero, the default.
 */
namespace WaitingEXE.Session
{
	public enum SessionTelecomType
	{
		None = 0,
		SK = 1,
		KT = 2,
		LG = 3
	}
}
