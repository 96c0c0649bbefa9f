using System;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// A document template file that item data can be merged into, by the kind of its file.
	/// </summary>
	public abstract class DornenoTemplateFile
	{
		/// <summary>
		/// The template handler of a file extension (".docx", ...); null for files that take no
		/// item data. bContentControls asks for the handler of Office content controls.
		/// </summary>
		public static DornenoTemplateFile GetInstance(string sExtension, bool bContentControls)
		{
			string sExt = (sExtension ?? string.Empty).Trim().TrimStart('.').ToUpper();
			if (bContentControls && (sExt == "DOCX" || sExt == "DOCM" || sExt == "DOTX" || sExt == "DOTM"))
				return new DornenoOpenXmlContentControlTemplate();
			return null;
		}
	}
}
