using System;
using System.Data;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	public partial class Lock
	{
		/// <summary>
		/// Sets the counter of the children of type sChildType of sParentKey so that the next
		/// number it gives (GetNewSequence) is lNext.
		/// </summary>
		public void SetNextSequence(string sParentKey, string sChildType, long lNext)
		{
			EnsureLockRow(sParentKey, sChildType, string.Empty);
			m_App.DataConn.SqlExec(m_App.SqlCommand("UPDATE DORNENO_LOCK SET MAX_SEQUENCE = {0} WHERE ITEM_KEY = {1} AND CHILD_TYPE = {2} AND RELTYPE_KEY = ''",
				lNext - 1, sParentKey, sChildType));
		}
	}

	public partial class Email
	{
		/// <summary>The address of the program's own mailbox (setting MAILBOXADDRESS).</summary>
		public string DornenoMailBoxAddress()
		{
			return Config.Get("MAILBOXADDRESS");
		}
	}

	public partial class AuditData
	{
		/// <summary>
		/// Writes an audit row that the file of a blob changed: the action (MODIFY), its category,
		/// the blob and its parent.
		/// </summary>
		public void AddModifyFileAudit(string sActionCategory, string sAction, string sBlobKey, string sParentKey)
		{
			AddAuditData("CATEGORY|PARENT_KEY", (sActionCategory ?? string.Empty) + "|" + (sParentKey ?? string.Empty), sAction, sBlobKey);
		}
	}

	public partial class IniFile
	{
		/// <summary>A settings file in the INI form, read with any section (config: the program's settings).</summary>
		public IniFile(string sPath, Config config) : this(sPath, string.Empty)
		{
		}

		/// <summary>The value of sKey in sSection; sDefault when there is none.</summary>
		public string IniReadValue(string sSection, string sKey, string sDefault)
		{
			string sValue = System.IO.DornenoFso.ReadIniFile(m_sPath, sSection, sKey);
			return string.IsNullOrEmpty(sValue) ? sDefault : sValue;
		}
	}
}
