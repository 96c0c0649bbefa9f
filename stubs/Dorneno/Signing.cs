namespace Dorneno
{
	/// <summary>
	/// The signing service as the item code sees it. Stand-in: there is no signing service here;
	/// it keeps no list of signers, so there is nothing to drop.
	/// </summary>
	public static class Signing
	{
		/// <summary>
		/// The extensions (dotted, upper case) of the files that can be saved as PDF to be signed:
		/// none, as there is no signing service.
		/// </summary>
		public static readonly string[] DefaultSavePdfExtensions = new string[0];

		/// <summary>
		/// Drops the cached list of signers after a user or contact changed.
		/// </summary>
		public static void ResetSignersListCache()
		{
		}
	}
}
