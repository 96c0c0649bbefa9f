using Dorneno.DornenoApp;
using Dorneno.GaltaNia;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Stand-in for the OCR engine: there is none here, so no page gives text. UpdateOCRData
	/// stores text that was found as the memo of the scan item.
	/// </summary>
	public class DornenoOcr
	{
		private readonly App m_App;

		public DornenoOcr(App app)
		{
			m_App = app;
		}

		/// <summary>The text of a TIFF page; the stand-in finds none.</summary>
		public string OcrTiff(string sTiffFile)
		{
			return string.Empty;
		}

		/// <summary>The text of a PDF page; the stand-in finds none.</summary>
		public string OcrPdf(string sPdfFile)
		{
			return string.Empty;
		}

		/// <summary>Stores the OCR text sOcrText as the memo of the item (scan page) di.</summary>
		public bool UpdateOCRData(IGaltaNia di, string sOcrText, bool bRemoveScript)
		{
			return m_App.Item.SetItemMemo(di.ItemKey, sOcrText, bRemoveScript);
		}
	}
}
