using System.Data;
using System.Text.RegularExpressions;
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Fills the merge fields (MERGEFIELD NAME) of the RTF content of a template block with the
	/// values of a row of merge data.
	/// </summary>
	public class DornenoTemplateBlockParser
	{
		private static readonly Regex MergeField = new Regex(@"\{\\field\{\\\*\\fldinst\s*MERGEFIELD\s+""?([^\s""\\}]+)""?[^}]*\}(?:\{\\fldrslt\s*([^}]*)\})?\}");

		public App App { get; set; }

		/// <summary>
		/// The fields stay fields with the value as their result (for a Word template); otherwise
		/// the value takes the place of the field.
		/// </summary>
		public bool DotMerge { get; set; }

		/// <summary>The block's content with its merge fields filled from drMergeData (empty for a field the row lacks).</summary>
		public string ParseBlockItem(IGaltaNiaTemplateBlock block, DataRow drMergeData)
		{
			return MergeField.Replace(block.BlockContent, m =>
			{
				string sField = m.Groups[1].Value;
				string sValue = drMergeData.Table.Columns.Contains(sField) ? RtfEncode(DornenoGlobal.ConvertNullAndTrim(drMergeData[sField])) : string.Empty;
				if (DotMerge)
					return @"{\field{\*\fldinst MERGEFIELD " + sField + @"}{\fldrslt " + sValue + "}}";
				return sValue;
			});
		}

		private static string RtfEncode(string sValue)
		{
			return sValue.Replace(@"\", @"\\").Replace("{", @"\{").Replace("}", @"\}").Replace("\r\n", @"\par ").Replace("\n", @"\par ");
		}
	}
}
