using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The audit trail: rows of DORNENO_AUDIT (who, when, which row of which table, what kind of
	/// change, and its data), written through App.AuditDataConn while the AUDIT setting is on.
	/// </summary>
	public class Audit
	{
		private readonly App m_App;

		public Audit(App app)
		{
			m_App = app;
			Data = new AuditData(this);
		}

		/// <summary>Audit rows that list the fields and values of a change.</summary>
		public AuditData Data { get; private set; }

		/// <summary>The audit data of linking (sAction Link) or unlinking (Unlink) an item.</summary>
		public string AuditLinkUnlinkItemAttempts(string sItemKey, string sItemType, string sAction)
		{
			return "<LinkItem action=\"" + SecurityElement.Escape(sAction) + "\" key=\"" + SecurityElement.Escape(sItemKey)
				+ "\" type=\"" + SecurityElement.Escape(sItemType ?? string.Empty) + "\"/>";
		}

		/// <summary>
		/// The history of the items (KEY|KEY): their audit rows, oldest first, as the XML of a
		/// DataSet (AUDITHISTORY/AUDIT rows) turned into a report by the XSL file.
		/// </summary>
		public string CreateHistoryReport(string sXslFile, string sItemKeys)
		{
			List<string> lstKeys = new List<string>();
			foreach (string sKey in sItemKeys.Split('|'))
			{
				if (sKey.Trim().Length > 0 && !lstKeys.Contains(sKey.Trim()))
					lstKeys.Add(sKey.Trim());
			}
			DataSet ds = new DataSet("AUDITHISTORY");
			if (lstKeys.Count > 0)
			{
				string[] asPlaces = new string[lstKeys.Count];
				for (int i = 0; i < asPlaces.Length; i++)
					asPlaces[i] = "{" + i + "}";
				IElsaRio db = m_App.AuditDataConn;
				db.SqlQuery(m_App.SqlCommand(db, "SELECT AUDIT_KEY, USER_KEY, TABLE_NAME, KEY_REF, AUDIT_DATE, AUDIT_TYPE, AUDIT_DATA FROM DORNENO_AUDIT WHERE KEY_REF IN ("
					+ string.Join(", ", asPlaces) + ") ORDER BY AUDIT_DATE", lstKeys.ToArray()), ds, "AUDIT");
			}
			XslCompiledTransform xslt = new XslCompiledTransform();
			xslt.Load(sXslFile);
			XmlDocument xmlHistory = new XmlDocument();
			xmlHistory.LoadXml(ds.GetXml());
			StringBuilder sbReport = new StringBuilder();
			using (StringWriter sw = new StringWriter(sbReport))
				xslt.Transform(xmlHistory, null, sw);
			return sbReport.ToString();
		}

		/// <summary>True while the AUDIT setting turns auditing on (for all or some audit types).</summary>
		internal bool AuditOn
		{
			get
			{
				string sAudit = Config.Get("AUDIT");
				return sAudit.Length > 0 && sAudit != "0" && string.Compare(sAudit, "false", true) != 0;
			}
		}

		/// <summary>Writes an audit row for the user of the App.</summary>
		internal void Write(string sTableName, string sKey, string sAuditType, string sAuditData)
		{
			IElsaRio db = m_App.AuditDataConn;
			db.SqlExec(m_App.SqlCommand(db, "INSERT INTO DORNENO_AUDIT (AUDIT_KEY, USER_KEY, TABLE_NAME, KEY_REF, AUDIT_DATE, AUDIT_TYPE, AUDIT_DATA) VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6})",
				DornenoGlobal.DornenoGetUID(), m_App.User.UserName.ToUpper(), sTableName, sKey, DateTime.Now, sAuditType, sAuditData ?? string.Empty));
		}
	}

	/// <summary>
	/// Audit rows of the administration program, whose data lists the fields and their values:
	/// &lt;Fields&gt;&lt;Field name="F"&gt;value&lt;/Field&gt;...&lt;/Fields&gt;.
	/// </summary>
	public partial class AuditData
	{
		private readonly Audit m_Audit;

		public AuditData(Audit audit)
		{
			m_Audit = audit;
		}

		/// <summary>Writes an audit row of the item: fields and values as F|F and V|V, the action (NEWITEM, ...) as audit type.</summary>
		public void AddAuditData(string sFields, string sValues, string sAction, string sItemKey)
		{
			AddAuditDataFromArrayLists(new ArrayList(sFields.Split('|')), new ArrayList(sValues.Split('|')), sAction, sItemKey);
		}

		/// <summary>Writes an audit row of the item: the fields and values side by side.</summary>
		public void AddAuditDataFromArrayLists(ArrayList alFields, ArrayList alValues, string sAction, string sItemKey)
		{
			if (!m_Audit.AuditOn)
				return;
			StringBuilder sbData = new StringBuilder("<Fields>");
			for (int i = 0; i < alFields.Count; i++)
			{
				string sValue = i < alValues.Count ? DornenoGlobal.ConvertNullAndTrim(alValues[i]) : string.Empty;
				sbData.Append("<Field name=\"").Append(SecurityElement.Escape(DornenoGlobal.ConvertNullAndTrim(alFields[i]))).Append("\">")
					.Append(SecurityElement.Escape(sValue)).Append("</Field>");
			}
			sbData.Append("</Fields>");
			m_Audit.Write("ITEM", sItemKey, sAction, sbData.ToString());
		}
	}
}
