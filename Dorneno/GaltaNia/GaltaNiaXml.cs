using System.Data;
using System.Xml;
using Dorneno.DornenoDoc;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// The print form of an item: its form fields with their labels and values as XML, and the
	/// style sheet that makes a table of them. The item class finds it as the IGaltaNiaXml plug-in.
	/// </summary>
	public class GaltaNiaXml : IGaltaNiaXml
	{
		private IGaltaNia m_Item;

		public void Init(IGaltaNia item)
		{
			m_Item = item;
		}

		/// <summary>
		/// &lt;ITEM TYPE=".."&gt; with a FIELD (NAME, LABEL, value) for each field of the form
		/// profile, or for each filled column when the profile has no fields.
		/// </summary>
		public string CreateItemPrintXML()
		{
			DataRow drItem = m_Item.ItemDataRow;
			if (drItem == null)
				return string.Empty;
			XmlDocument xmlDoc = new XmlDocument();
			XmlElement xeItem = xmlDoc.CreateElement("ITEM");
			xeItem.SetAttribute("TYPE", m_Item.ItemType);
			xmlDoc.AppendChild(xeItem);
			DornenoProfile profile = m_Item.FormFields;
			if (profile != null && profile.Count > 0)
			{
				foreach (DornenoField field in profile)
				{
					if (drItem.Table.Columns.Contains(field.Field))
						AddField(xeItem, field.Field, field.Description, drItem[field.Field]);
				}
			}
			else
			{
				foreach (DataColumn dc in drItem.Table.Columns)
				{
					if (DornenoGlobal.ConvertNullAndTrim(drItem[dc]).Length > 0)
						AddField(xeItem, dc.ColumnName, dc.ColumnName, drItem[dc]);
				}
			}
			return xmlDoc.OuterXml;
		}

		public string CreateItemPrintXSL()
		{
			return "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:output method=\"html\"/>"
				+ "<xsl:template match=\"/ITEM\"><html><body><table>"
				+ "<xsl:for-each select=\"FIELD\"><tr><th><xsl:value-of select=\"@LABEL\"/></th><td><xsl:value-of select=\".\"/></td></tr></xsl:for-each>"
				+ "</table></body></html></xsl:template></xsl:stylesheet>";
		}

		private static void AddField(XmlElement xeItem, string sName, string sLabel, object oValue)
		{
			XmlElement xeField = xeItem.OwnerDocument.CreateElement("FIELD");
			xeField.SetAttribute("NAME", sName);
			xeField.SetAttribute("LABEL", sLabel.Length > 0 ? sLabel : sName);
			xeField.InnerText = DornenoGlobal.ConvertNullAndTrim(oValue);
			xeItem.AppendChild(xeField);
		}
	}
}
