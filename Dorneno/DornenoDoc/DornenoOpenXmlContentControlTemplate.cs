using System.Data;
using System.Diagnostics;

// Stand-in of the Office content controls of Word documents: they are not handled here, so
// documents are left as they are.
namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// A Word (Open XML) document whose content controls show item fields. Stand-in: Office
	/// content controls are not handled here.
	/// </summary>
	public partial class DornenoOpenXmlContentControlTemplate : DornenoTemplateFile
	{
		/// <summary>
		/// Puts the values of the merge row in the content controls named after its columns.
		/// Stand-in: the document is left as it is.
		/// </summary>
		public void UpdateContentControlFields(string sFileName, DataRow drMergeData)
		{
			Trace.WriteLine("Content controls of " + sFileName + " not updated: Office content controls are not handled here.");
		}
	}
}
