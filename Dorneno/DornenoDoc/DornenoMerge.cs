using System;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Merges item data into documents: the data of a merge row, with the fields of a profile.
	/// The document side (Office content controls, custom document properties) is a stand-in:
	/// it is not handled here.
	/// </summary>
	public partial class DornenoMerge
	{
		private DornenoProfile m_Profile;

		public App Application { get; set; }

		/// <summary>
		/// The profile whose fields the merge writes (its fields and memo field).
		/// </summary>
		public void LoadProfile(DornenoProfile profile)
		{
			m_Profile = profile;
		}

		/// <summary>
		/// The merge row for a document: a copy of the item data row with the columns that are
		/// fields of the loaded profile (all columns without a profile) and MEMO.
		/// </summary>
		public DataRow UpdateContentControlFromItemData(string sFileName, DataRow drItemData)
		{
			DataTable dtMerge = drItemData.Table.Clone();
			DataRow drMerge = dtMerge.NewRow();
			drMerge.ItemArray = drItemData.ItemArray;
			if (m_Profile != null)
			{
				foreach (DataColumn column in drItemData.Table.Columns)
				{
					if (string.Compare(column.ColumnName, "MEMO", true) != 0 && m_Profile.FindField(column.ColumnName) == null)
						dtMerge.Columns.Remove(column.ColumnName);
				}
			}
			dtMerge.Rows.Add(drMerge);
			return drMerge;
		}

		/// <summary>
		/// Adds the custom document properties of the document to the merge row. Stand-in:
		/// document properties are not read here, so the row stays as it is.
		/// </summary>
		public void AddCustomPropFieldsToMergeData(string sFileName, DataRow drMergeData, IGaltaNia item)
		{
		}
	}
}
