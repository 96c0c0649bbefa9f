namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// The columns of the ITEM table, for the ORM.
	/// </summary>
	public static class ExtendedFieldConfiguration
	{
		public static string[] ItemColumns { get; private set; }

		public static void Init(string[] asItemColumns)
		{
			ItemColumns = asItemColumns;
		}
	}
}
