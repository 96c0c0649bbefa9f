namespace Dorneno
{
	/// <summary>
	/// The signing service as the item code sees it. Stand-in: there is no signing service here;
	/// it keeps no list of signers, so there is nothing to drop.
	/// </summary>
	public static class Signing
	{
		/// <summary>
		/// The extensions (dotted, upper case) of the files that can be saved as PDF to be signed.
		/// </summary>
		public static readonly string[] DefaultSavePdfExtensions =
		{
			".PDF", ".DOC", ".DOCX", ".DOCM", ".DOT", ".DOTX", ".RTF", ".TXT", ".ODT",
			".XLS", ".XLSX", ".ODS", ".PPT", ".PPTX", ".ODP", ".HTM", ".HTML",
			".TIF", ".TIFF", ".JPG", ".JPEG", ".PNG", ".BMP", ".GIF"
		};

		/// <summary>
		/// Drops the cached list of signers after a user or contact changed.
		/// </summary>
		public static void ResetSignersListCache()
		{
		}
	}
}
