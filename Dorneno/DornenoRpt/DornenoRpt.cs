// Stand-in for the report engine: the product's report service can't be had here. This plain
// engine reads a report definition (<Query ItemType Level Show Book RelType> with <Filter Field
// Operator Value/>, <Fields><Field Name Show DisplayWidth Format Label/></Fields>, fonts and
// sub queries for the items linked below each found item), selects the items from ITEM and
// ITEMREL, and answers in XML: <DornenoResult><ITEM KEY=".."><FIELD>value</FIELD>..<ITEMS
// TYPE="..">..</ITEMS></ITEM></DornenoResult>.
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoRpt
{
	/// <summary>A report: which items it selects and how they are laid out.</summary>
	public class DornenoRpt
	{
		/// <summary>Keys are handed to the queries in groups of this size.</summary>
		private const int KEYGROUPSIZE = 100;

		/// <summary>The progress of making a report, in percent, with a text.</summary>
		public delegate void CreateReportProgressChange(int iProgress, string sStatus);

		public event CreateReportProgressChange onCreateReportProgressChange;

		private readonly App m_App;

		public DornenoRpt(App app)
		{
			m_App = app;
			Query = new DornenoRptQuery(app, null);
			Layout = new DornenoRptLayout();
		}

		/// <summary>The key of the item that holds the report definition.</summary>
		public string Key { get; set; }

		/// <summary>The query of the top level items.</summary>
		public DornenoRptQuery Query { get; private set; }

		public DornenoRptLayout Layout { get; private set; }

		/// <summary>Reads the report definition; false when it has no query.</summary>
		public bool FromXml(XmlElement xeReport)
		{
			XmlElement xeQuery = xeReport == null ? null : xeReport.SelectSingleNode("Query") as XmlElement;
			if (xeQuery == null)
				return false;
			Query = new DornenoRptQuery(m_App, xeQuery);
			Layout = new DornenoRptLayout { Element = xeReport.SelectSingleNode("Layout") as XmlElement };
			return true;
		}

		/// <summary>The keys of the top level items, in groups: &lt;KEYS&gt;&lt;GROUP&gt;&lt;KEY&gt;..&lt;/KEY&gt;..&lt;/GROUP&gt;..&lt;/KEYS&gt;.</summary>
		public XmlDocument GenerateKeys()
		{
			XmlDocument xd = new XmlDocument();
			xd.AppendChild(xd.CreateElement("KEYS"));
			List<string> lstKeys = Query.SelectKeys();
			XmlElement xeGroup = null;
			for (int i = 0; i < lstKeys.Count; i++)
			{
				if (i % KEYGROUPSIZE == 0)
				{
					xeGroup = (XmlElement)xd.DocumentElement.AppendChild(xd.CreateElement("GROUP"));
					Progress(i * 100 / lstKeys.Count);
				}
				xeGroup.AppendChild(xd.CreateElement("KEY")).InnerText = lstKeys[i];
			}
			Progress(100);
			return xd;
		}

		/// <summary>An empty result document of this report, for the items of the key groups.</summary>
		public XmlDocument ReportXmlDocument()
		{
			XmlDocument xd = new XmlDocument();
			XmlElement xeRoot = xd.CreateElement("DornenoReport");
			xeRoot.SetAttribute("KEY", Key ?? string.Empty);
			xd.AppendChild(xeRoot);
			return xd;
		}

		/// <summary>Sets the query up to answer in XML. This engine always does.</summary>
		public void SetDornenoRptQueryForXMLResult()
		{
		}

		private void Progress(int iProgress)
		{
			CreateReportProgressChange handler = onCreateReportProgressChange;
			if (handler != null)
				handler(iProgress, m_App.LoadString("CREATING_REPORT"));
		}
	}

	/// <summary>The layout part of a report definition, kept as it was read.</summary>
	public class DornenoRptLayout
	{
		public XmlElement Element { get; set; }

		/// <summary>Adds the layout to the report node xnReport of xd.</summary>
		public void ToXml(ref XmlDocument xd, ref XmlNode xnReport)
		{
			xnReport.AppendChild(Element == null ? xd.CreateElement("Layout") : xd.ImportNode(Element, true));
		}
	}

	/// <summary>A query of a report: the items of one level, and the sub queries below them.</summary>
	public class DornenoRptQuery
	{
		private static readonly string[] OPERATORS = { "=", "<>", "<", "<=", ">", ">=", "IS NULL", "IS NOT NULL" };

		private readonly App m_App;
		private readonly XmlElement m_xeQuery;

		public DornenoRptQuery(App app, XmlElement xeQuery)
		{
			m_App = app;
			m_xeQuery = xeQuery;
		}

		/// <summary>The top level holds folders only.</summary>
		public bool ShowOnlyFolders { get; set; }

		private string Attr(XmlElement xe, string sName)
		{
			return xe == null ? string.Empty : xe.GetAttribute(sName).Trim();
		}

		/// <summary>The live items of the top level, in sequence order.</summary>
		public List<string> SelectKeys()
		{
			List<string> lstKeys = new List<string>();
			if (m_xeQuery == null)
				return lstKeys;
			string sItemType = ShowOnlyFolders ? "FOLDER" : Attr(m_xeQuery, "ItemType");
			List<object> lstValues = new List<object> { sItemType };
			string sSql = "SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY = {0} AND ITEM_DELETED IS NULL";
			if (Attr(m_xeQuery, "Book").Length > 0)
			{
				lstValues.Add(Attr(m_xeQuery, "Book"));
				sSql += " AND IT_PARENT_KEY = {" + (lstValues.Count - 1) + "}";
			}
			sSql += FilterSql(m_xeQuery, lstValues) + " ORDER BY IT_SEQUENCE, ITEM_KEY";
			DataSet ds = new DataSet();
			m_App.DataConn.SqlQuery(m_App.SqlCommand(sSql, lstValues.ToArray()), ds, "ITEM");
			foreach (DataRow dr in ds.Tables[0].Rows)
				lstKeys.Add(DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]));
			return lstKeys;
		}

		/// <summary>
		/// The conditions of the Filter elements on ITEM columns, their values as parameters
		/// (TODAY stands for today's date).
		/// </summary>
		private string FilterSql(XmlElement xeQuery, List<object> lstValues)
		{
			string sSql = string.Empty;
			foreach (XmlElement xeFilter in xeQuery.SelectNodes("Filter"))
			{
				string sField = Attr(xeFilter, "Field").ToUpper();
				string sOperator = Attr(xeFilter, "Operator").ToUpper();
				if (!m_App.DataConn.ItemColumnExists(sField) || Array.IndexOf(OPERATORS, sOperator) < 0)
					throw new ArgumentException("Report filter " + sField + " " + sOperator + " is not allowed");
				if (sOperator.StartsWith("IS"))
				{
					sSql += " AND " + sField + " " + sOperator;
					continue;
				}
				string sValue = Attr(xeFilter, "Value");
				object oValue = sValue;
				if (App.ItemFieldType(sField) == App.FieldType.FIELD_TYPE_DATE)
					oValue = string.Compare(sValue, "TODAY", true) == 0 ? DateTime.Today : DateTime.Parse(sValue, System.Globalization.CultureInfo.InvariantCulture);
				else if (App.ItemFieldType(sField) == App.FieldType.FIELD_TYPE_NUMERIC)
					oValue = decimal.Parse(sValue, System.Globalization.CultureInfo.InvariantCulture);
				lstValues.Add(oValue);
				sSql += " AND " + sField + " " + sOperator + " {" + (lstValues.Count - 1) + "}";
			}
			return sSql;
		}

		/// <summary>The items of a key group (&lt;GROUP&gt;&lt;KEY&gt;..) with their fields and the items below them.</summary>
		public XmlDocument XmlResult(XmlNode xnKeys)
		{
			XmlDocument xd = new XmlDocument();
			XmlElement xeResult = xd.CreateElement("DornenoResult");
			xd.AppendChild(xeResult);
			foreach (XmlNode xnKey in xnKeys.SelectNodes("KEY"))
				AddItem(xeResult, m_xeQuery, xnKey.InnerText.Trim());
			return xd;
		}

		private void AddItem(XmlElement xeParent, XmlElement xeQuery, string sItemKey)
		{
			DataRow dr = m_App.DataConn.SqlFirstRow(new SqlCommandParam { DbCommand = m_App.SqlCommand("SELECT * FROM ITEM WHERE ITEM_KEY = {0}", sItemKey) });
			if (dr == null)
				return;
			XmlDocument xd = xeParent.OwnerDocument;
			XmlElement xeItem = (XmlElement)xeParent.AppendChild(xd.CreateElement("ITEM"));
			xeItem.SetAttribute("KEY", sItemKey);
			foreach (XmlElement xeField in xeQuery.SelectNodes("Fields/Field[@Show='1']"))
			{
				string sField = Attr(xeField, "Name").ToUpper();
				XmlElement xeValue = (XmlElement)xeItem.AppendChild(xd.CreateElement(sField));
				object oValue = dr.Table.Columns.Contains(sField) ? dr[sField] : DBNull.Value;
				string sFormat = Attr(xeField, "Format");
				string sValue = oValue is DateTime && sFormat.Length > 0 ? ((DateTime)oValue).ToString(sFormat) : DornenoGlobal.ConvertNullAndTrim(oValue);
				if (sValue.Length > 0)
					xeValue.InnerText = sValue;
			}
			foreach (XmlElement xeSubQuery in xeQuery.SelectNodes("Query"))
			{
				XmlElement xeItems = xd.CreateElement("ITEMS");
				xeItems.SetAttribute("TYPE", Attr(xeSubQuery, "ItemType"));
				foreach (string sChildKey in ChildKeys(xeSubQuery, sItemKey))
					AddItem(xeItems, xeSubQuery, sChildKey);
				if (xeItems.HasChildNodes)
					xeItem.AppendChild(xeItems);
			}
		}

		/// <summary>The live items of a sub query linked below sParentKey (by its RelType when it names one).</summary>
		private List<string> ChildKeys(XmlElement xeSubQuery, string sParentKey)
		{
			List<object> lstValues = new List<object> { sParentKey, Attr(xeSubQuery, "ItemType") };
			string sSql = "SELECT I.ITEM_KEY FROM ITEMREL R, ITEM I WHERE R.PARENT_KEY = {0} AND R.CHILD_TYPE = {1} AND R.ITEMREL_DELETED IS NULL"
				+ " AND I.ITEM_KEY = R.CHILD_KEY AND I.ITEM_DELETED IS NULL";
			if (Attr(xeSubQuery, "RelType").Length > 0)
			{
				lstValues.Add(Attr(xeSubQuery, "RelType"));
				sSql += " AND R.RELTYPE_KEY = {2}";
			}
			sSql += FilterSql(xeSubQuery, lstValues).Replace(" AND ", " AND I.") + " ORDER BY R.SEQUENCE, I.ITEM_KEY";
			List<string> lstKeys = new List<string>();
			DataSet ds = new DataSet();
			m_App.DataConn.SqlQuery(m_App.SqlCommand(sSql, lstValues.ToArray()), ds, "ITEM");
			foreach (DataRow dr in ds.Tables[0].Rows)
				lstKeys.Add(DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]));
			return lstKeys;
		}

		/// <summary>Adds the query definition to the report node xnReport of xd.</summary>
		public void ToXml(ref XmlDocument xd, ref XmlNode xnReport)
		{
			if (m_xeQuery != null)
				xnReport.AppendChild(xd.ImportNode(m_xeQuery, true));
		}
	}
}
