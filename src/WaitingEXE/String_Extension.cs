namespace WaitingEXE
{
	public static class String_Extension
	{
		/// <summary>
		/// 문자열 왼쪽에서 length 만큼 (짧으면 전체)
		/// </summary>
		public static string Left(string value, int length)
		{
			return value.Length <= length ? value : value.Substring(0, length);
		}

		/// <summary>
		/// 문자열 오른쪽에서 length 만큼 (짧으면 전체)
		/// </summary>
		public static string Right(string value, int length)
		{
			return value.Length <= length ? value : value.Substring(value.Length - length);
		}
	}
}
