/*
 * Represents a named template block stored as a row in ITEM, whose text comes from the inherited
 * Memo once its item key has been found by name. GetBlockFields writes that text to a temporary
 * .rtf file, passes the file to App.GetRTFTemplateFields, then deletes the file.
 * IsTemplateBlockNameExist looks for another undeleted block with the same upper-cased name, and
 * ParseBlockWithRow parses the block only when the merge row carries a matching column. Database
 * and file errors are traced and yield empty or false results.
 */
using System;
using System.Data;
using System.IO;

using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;

namespace Dorneno.GaltaNias
{
	public class OGaltaNiaTemplateBlock: OGaltaNia, IGaltaNiaTemplateBlock
	{
		private string m_sBlockContent	= String.Empty;
		private string m_sBlockName		= String.Empty;

		public OGaltaNiaTemplateBlock()
		{
		}

		public OGaltaNiaTemplateBlock(string sBlockName)
		{
			m_sBlockName = sBlockName;
		}

		public OGaltaNiaTemplateBlock(string sBlockName, App app)
		{
			m_sBlockName = sBlockName;
			Application  = app;
		}

		#region	Public Properties

		public string BlockName
		{
			get
			{
				return m_sBlockName;
			}
			set
			{
				m_sBlockName = value;
			}
		}
		
		public string BlockContent
		{
			get
			{
				// An empty string means not loaded yet, so if Memo is also empty the lookup
				// repeats on every read.
				if(m_sBlockContent.Length == 0)
				{
					SetBlockItemKey(m_sBlockName);
					m_sBlockContent = this.Memo;
				}

				return m_sBlockContent;
			}
			set
			{
				m_sBlockContent = value;
			}
		}

		#endregion Public Properties


		public string GetBlockFields()
		{
			string sBlockFields = String.Empty;

			try
			{
				string sFilePath = SaveContentToFile(this.BlockContent);

				// If saving failed, the path is empty or has no file behind it, and the result
				// stays empty.
				if(File.Exists(sFilePath))
				{
					sBlockFields = App.GetRTFTemplateFields(sFilePath + "\0");
					File.Delete(sFilePath);
				}
			}
			catch(Exception exc)
			{
				System.Diagnostics.Trace.WriteLine(exc);
			}

			return sBlockFields;
		}


		#region	Private methods

		private	void SetBlockItemKey(string sBlockName)
		{
			string sBlockItemKey = String.Empty;

			try
			{
				// A key that is already set is kept, even if it came from a different name.
				if(this.ItemKey.Length == 0)
				{
					string sSql = "SELECT ITEM_KEY FROM ITEM WHERE " +
						Application.DataConn.UpperWhenNeeded("MARK") + " = " + Application.DataConn.SqlEncode(sBlockName.ToUpper()) +
						" AND IT_PARENT_KEY = 'TEMPLATEBLOCKS' AND ITEMTYPE_KEY = 'TEMPLATEBLOCK'" +
						" AND ITEM_DELETED IS NULL";

					sBlockItemKey = Application.DataConn.SqlFirstString(sSql, Db.Index.QueryWithFetchAll);

					// When no row matches, ItemKey is left unchanged.
					if(sBlockItemKey.Length > 0)
					{
						this.ItemKey = sBlockItemKey;
					}
				}
			}
			catch(Exception exc)
			{
				System.Diagnostics.Trace.WriteLine(exc);
			}
		}

		private string SaveContentToFile(string sBlockContent)
		{
			string sFilePath = String.Empty;

			try
			{
				string sTempFile = Path.GetTempFileName();

				// GetTempFileName creates a placeholder such as tmp1.tmp; its extension is
				// swapped, giving tmp1.rtf, and the placeholder is deleted afterwards.
				int nIndex = sTempFile.LastIndexOf(".");

				sFilePath = sTempFile.Substring(0, nIndex) + ".rtf";

				System.IO.DornenoFso.WriteText(sFilePath, sBlockContent);

				System.IO.DornenoFso.DeleteFile(sTempFile);
			}
			catch(Exception exc)
			{
				System.Diagnostics.Trace.WriteLine(exc);
			}

			return sFilePath;
		}

		#endregion Private methods

		public bool IsTemplateBlockNameExist(string sBlockName)
		{
			bool bIsBlockNameExist = false;
			try
			{
				// A block without a key skips the check and reports false.
				if(ItemKey.Length > 0)
				{
					string sSql = "SELECT COUNT(ITEM_KEY) AS TEMPLATE_BLOCK_COUNT FROM ITEM WHERE " +
						"IT_PARENT_KEY = 'TEMPLATEBLOCKS' AND ITEMTYPE_KEY = 'TEMPLATEBLOCK' AND " +
						Application.DataConn.UpperWhenNeeded("MARK") + " = " + Application.DataConn.SqlEncode(sBlockName.ToUpper()) + 
						" AND ITEM_KEY <> " + Application.DataConn.SqlEncode(ItemKey) + " AND ITEM_DELETED IS NULL ";

					// An empty or non-numeric result makes Convert.ToInt32 throw, which is caught
					// and gives false.
					if(Convert.ToInt32(Application.DataConn.SqlFirstString(sSql, Db.Index.QueryCheckOnly)) > 0)
					{
						bIsBlockNameExist = true;
					}
				}
			}
			catch(Exception exc)
			{
				System.Diagnostics.Trace.WriteLine(exc);
			}

			return bIsBlockNameExist;
		}



		public string ParseBlockWithRow(DataRow drMergeData)
		{
			string sFieldName = "BLOCK_" + this.BlockName;
			// For BlockName Header the row must have a BLOCK_Header column, otherwise an empty
			// string is returned.
			if(drMergeData.Table.Columns.IndexOf(sFieldName) >= 0)
			{
				DornenoTemplateBlockParser parser = new DornenoTemplateBlockParser();
				parser.App = this.Application;
				parser.DotMerge = false;
				string sBlockParseText = parser.ParseBlockItem(this, drMergeData);
				return sBlockParseText;
			}
			return string.Empty;
		}
	}
}
