using System;
using System.Data;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Packaging;
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Merges item data into documents: the data of a merge row, with the fields of a profile.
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
		/// Adds the custom document properties of the Word document to the merge row, as columns
		/// named after them (through RemoveMacroFromMergeField); a column that is there stays.
		/// </summary>
		public void AddCustomPropFieldsToMergeData(string sFileName, DataRow drMergeData, IGaltaNia item)
		{
			using (WordprocessingDocument doc = WordprocessingDocument.Open(sFileName, false))
			{
				if (doc.CustomFilePropertiesPart == null)
					return;
				foreach (CustomDocumentProperty prop in doc.CustomFilePropertiesPart.Properties.Elements<CustomDocumentProperty>())
				{
					string sField = RemoveMacroFromMergeField(prop.Name);
					if (sField.Length == 0 || drMergeData.Table.Columns.Contains(sField))
						continue;
					drMergeData.Table.Columns.Add(sField, typeof(string));
					drMergeData[sField] = prop.InnerText;
				}
			}
		}
	}
}
