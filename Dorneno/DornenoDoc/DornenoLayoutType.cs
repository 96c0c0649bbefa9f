namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// The overview layout types, by number from 1 (the OVERVIEWLAYOUTTYPE table values; the
	/// string OVERVIEWLAYOUTTYPES names them in this order, one '|' entry each): the PDF
	/// layouts.
	/// </summary>
	public enum DornenoLayoutType
	{
		PDF_LAYOUT = 1,
		PDF_L3_LAYOUT = 2,
		PDF_PL_LAYOUT = 3,
		MinLayoutType = PDF_LAYOUT,
		MaxLayoutType = PDF_PL_LAYOUT
	}
}
