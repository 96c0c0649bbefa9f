namespace Dorneno.ADFS
{
	/// <summary>
	/// User names as the sign-on service gives them.
	/// </summary>
	public static class UserIdentity
	{
		/// <summary>
		/// The user name of a login name: a domain before '\' ("DOMAIN\jan") or after '@'
		/// ("jan@domain.nl") is dropped, spaces are trimmed.
		/// </summary>
		public static string NormalizeJoinLoginName(string sLoginName)
		{
			string sName = (sLoginName ?? string.Empty).Trim();
			int i = sName.LastIndexOf('\\');
			if (i >= 0)
				sName = sName.Substring(i + 1);
			i = sName.IndexOf('@');
			if (i > 0)
				sName = sName.Substring(0, i);
			return sName;
		}
	}
}
