using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// A Word (Open XML) document whose content controls show item fields: a control is named
	/// after a field by its tag, else its title (DocumentFormat.OpenXml).
	/// </summary>
	public partial class DornenoOpenXmlContentControlTemplate : DornenoTemplateFile
	{
		/// <summary>
		/// Puts the values of the merge row in the content controls named after its columns
		/// (names through DornenoMerge.RemoveMacroFromMergeField).
		/// </summary>
		public void UpdateContentControlFields(string sFileName, DataRow drMergeData)
		{
			using (WordprocessingDocument doc = WordprocessingDocument.Open(sFileName, true))
			{
				foreach (SdtElement sdt in ContentControls(doc))
				{
					string sField = DornenoMerge.RemoveMacroFromMergeField(ControlName(sdt));
					if (drMergeData.Table.Columns.Contains(sField))
						SetText(sdt, drMergeData[sField]);
				}
			}
		}

		/// <summary>
		/// The texts of the content controls of a Word document by their names (tag, else title);
		/// a control that shows its placeholder is empty.
		/// </summary>
		public Hashtable GetContentControlFieldValues(string sFileName)
		{
			Hashtable htValues = new Hashtable();
			using (WordprocessingDocument doc = WordprocessingDocument.Open(sFileName, false))
			{
				foreach (SdtElement sdt in ContentControls(doc))
				{
					bool bPlaceholder = sdt.SdtProperties?.GetFirstChild<ShowingPlaceholder>() != null;
					htValues[ControlName(sdt)] = bPlaceholder ? string.Empty : string.Concat(sdt.Descendants<Text>().Select(t => t.Text));
				}
			}
			return htValues;
		}

		/// <summary>The named content controls of the document, its headers and its footers.</summary>
		internal static List<SdtElement> ContentControls(WordprocessingDocument doc)
		{
			MainDocumentPart main = doc.MainDocumentPart;
			IEnumerable<OpenXmlElement> roots = new OpenXmlElement[] { main.Document }
				.Concat(main.HeaderParts.Select(p => p.Header)).Concat(main.FooterParts.Select(p => p.Footer));
			return roots.Where(e => e != null).SelectMany(e => e.Descendants<SdtElement>()).Where(s => ControlName(s).Length > 0).ToList();
		}

		private static string ControlName(SdtElement sdt)
		{
			string sName = sdt.SdtProperties?.GetFirstChild<Tag>()?.Val?.Value;
			return string.IsNullOrEmpty(sName) ? sdt.SdtProperties?.GetFirstChild<SdtAlias>()?.Val?.Value ?? string.Empty : sName;
		}

		/// <summary>The value as the text of the control (a date control: in its date format).</summary>
		private static void SetText(SdtElement sdt, object oValue)
		{
			SdtContentDate date = sdt.SdtProperties?.GetFirstChild<SdtContentDate>();
			string sText = DornenoGlobal.ConvertNullAndTrim(oValue);
			if (date != null && oValue is DateTime)
			{
				date.FullDate = (DateTime)oValue;
				if (date.DateFormat?.Val != null)
					sText = ((DateTime)oValue).ToString(date.DateFormat.Val.Value);
			}
			bool bPlaceholder = sdt.SdtProperties?.GetFirstChild<ShowingPlaceholder>() != null;
			sdt.SdtProperties?.RemoveAllChildren<ShowingPlaceholder>();
			Text[] aTexts = sdt.Descendants<Text>().ToArray();
			if (aTexts.Length == 0)
			{
				OpenXmlElement parent = (OpenXmlElement)sdt.Descendants<Paragraph>().FirstOrDefault() ?? sdt.LastChild;
				aTexts = new[] { parent.AppendChild(new Run(new Text())).GetFirstChild<Text>() };
			}
			aTexts[0].Text = sText;
			aTexts[0].Space = SpaceProcessingModeValues.Preserve;
			if (bPlaceholder)
				aTexts[0].Parent.GetFirstChild<RunProperties>()?.RemoveAllChildren<RunStyle>();
			foreach (Text t in aTexts.Skip(1))
				t.Remove();
		}
	}
}
