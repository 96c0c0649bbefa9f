using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Dorneno.GaltaNia;

// Stand-in in part (README "Stand-ins"): the mail merge of the word processor is not here: merging fills the content controls of a Word
// (Open XML) template and copies other template files as they are; the merge data is collected and
// written as XML for a merge on the user's computer, and the fields of template blocks are filled from it.
namespace Dorneno.DornenoDoc
{
	public partial class DornenoMerge
	{
		/// <summary>Lets the caller change the value of a merge field (sResult) before it is used.</summary>
		public delegate void MergeFieldValueEventHandler(string sItemColumnName, ref string sResult);

		/// <summary>Raised for each field of a template block that gets a value.</summary>
		public event MergeFieldValueEventHandler MergeFieldValueEvent;

		private const string MERGETABLE = "MERGEDATA";
		private static readonly Regex s_rxField = new Regex(@"<([A-Za-z0-9_]+)>");

		private readonly IGaltaNia m_Template;

		public DornenoMerge()
		{
		}

		/// <summary>A merge into the template (a template file or a template block).</summary>
		public DornenoMerge(IGaltaNia template)
		{
			m_Template = template;
			Application = template.Application;
		}

		/// <summary>The merge data: table MERGEDATA, one row with the fields of the merged items.</summary>
		public DataSet MergeDataSet { get; } = new DataSet("MERGE");

		/// <summary>The file CreateMergeFile writes the merge data to.</summary>
		public string MergeDataFile { get; set; }

		private DataRow MergeRow
		{
			get
			{
				if (!MergeDataSet.Tables.Contains(MERGETABLE))
					MergeDataSet.Tables.Add(MERGETABLE);
				DataTable dt = MergeDataSet.Tables[MERGETABLE];
				if (dt.Rows.Count == 0)
					dt.Rows.Add(dt.NewRow());
				return dt.Rows[0];
			}
		}

		/// <summary>Adds the fields of the item to the merge data (a field that is there keeps its value).</summary>
		public void AddItemToMergeData(IGaltaNia item)
		{
			if (item == null || item.ItemDataRow == null)
				return;
			DataRow drMerge = MergeRow;
			foreach (DataColumn column in item.ItemDataRow.Table.Columns)
			{
				if (drMerge.Table.Columns.Contains(column.ColumnName))
					continue;
				drMerge.Table.Columns.Add(column.ColumnName, typeof(string));
				drMerge[column.ColumnName] = DornenoGlobal.ConvertNullAndTrim(item.ItemDataRow[column]);
			}
		}

		/// <summary>
		/// Gives the fields of a template block (&lt;FIELD&gt; in its content) their values in the
		/// merge data, through MergeFieldValueEvent; a field without data is empty.
		/// </summary>
		public void ParseTemplateBlocks()
		{
			IGaltaNiaTemplateBlock block = m_Template as IGaltaNiaTemplateBlock;
			if (block == null)
				return;
			DataRow drMerge = MergeRow;
			foreach (Match m in s_rxField.Matches(block.BlockContent ?? string.Empty))
			{
				string sField = m.Groups[1].Value.ToUpper();
				string sValue = drMerge.Table.Columns.Contains(sField) ? DornenoGlobal.ConvertNullAndTrim(drMerge[sField]) : string.Empty;
				MergeFieldValueEventHandler handler = MergeFieldValueEvent;
				if (handler != null)
					handler(sField, ref sValue);
				if (!drMerge.Table.Columns.Contains(sField))
					drMerge.Table.Columns.Add(sField, typeof(string));
				drMerge[sField] = sValue;
			}
		}

		/// <summary>Writes the merge data as XML to MergeDataFile.</summary>
		public void CreateMergeFile()
		{
			DataRow drMerge = MergeRow;
			string sFolder = Path.GetDirectoryName(MergeDataFile);
			if (!string.IsNullOrEmpty(sFolder) && !Directory.Exists(sFolder))
				Directory.CreateDirectory(sFolder);
			MergeDataSet.WriteXml(MergeDataFile);
		}

		/// <summary>
		/// Makes the file sTargetFile from the template: a Word (Open XML) template becomes a
		/// document (.dotx a .docx, .dotm a .docm) whose content controls hold the merge data;
		/// other template files are copied as they are (no word processor merges here).
		/// </summary>
		public void Merge(string sTargetFile)
		{
			GaltaNiaTemplate template = m_Template as GaltaNiaTemplate;
			if (template == null || !File.Exists(template.TemplateFilePath))
				return;
			File.Copy(template.TemplateFilePath, sTargetFile, true);
			DornenoOpenXmlContentControlTemplate ccTemplate = DornenoTemplateFile.GetInstance(Path.GetExtension(template.TemplateFilePath), true) as DornenoOpenXmlContentControlTemplate;
			if (ccTemplate == null)
				return;
			using (WordprocessingDocument doc = WordprocessingDocument.Open(sTargetFile, true))
			{
				if (doc.DocumentType == WordprocessingDocumentType.Template)
					doc.ChangeDocumentType(WordprocessingDocumentType.Document);
				else if (doc.DocumentType == WordprocessingDocumentType.MacroEnabledTemplate)
					doc.ChangeDocumentType(WordprocessingDocumentType.MacroEnabledDocument);
			}
			ccTemplate.UpdateContentControlFields(sTargetFile, MergeRow);
		}

		/// <summary>The name of a merge field without its macro part: "SUBJECT1" of "SUBJECT1(UPPER)" or "=SUBJECT1".</summary>
		public static string RemoveMacroFromMergeField(string sField)
		{
			string s = (sField ?? string.Empty).Trim().TrimStart('=');
			int i = s.IndexOf('(');
			return (i > 0 ? s.Substring(0, i) : s).Trim().ToUpper();
		}
	}
}
