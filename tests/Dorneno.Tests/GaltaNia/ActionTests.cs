using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;
using Dorneno.GaltaNias;
using Xunit;

namespace Dorneno.Tests
{
	/// <summary>Action types (ACTION) of folders and documents, with their term in the row.</summary>
	[Collection("Database")]
	public class ActionTests
	{
		private readonly App m_App;

		public ActionTests(TestDatabase db)
		{
			m_App = db.App;
		}

		[Fact]
		public void IsMadeForItsItemTypeAndReadsItsTerm()
		{
			var action = (OGaltaNiaAction)GaltaNia.GaltaNia.GetIGaltaNiaFromType("ACTION");
			action.Application = m_App;
			Assert.True(action.NewItem("FOLDERACTION", "ACTION"));
			string sKey = action.ItemKey;
			// Made and stored at once, for the workflow (AUDIT and USEWORKFLOW are on) of folders.
			Assert.Equal("WORKFLOWLINKINSTANCE|FOLDER", m_App.DataConn.SqlFirstString("SELECT CONCAT(ITEMPROFILE_KEY, '|', ITEMTYPE_KEY2) FROM ITEM WHERE ITEM_KEY=" + m_App.DataConn.SqlEncode(sKey)));

			action.ItemDataRow["SUBJECT1"] = "Send reminder";
			action.ItemDataRow["NUM1"] = 14;
			action.Commit();

			var loaded = TestItems.Load<OGaltaNiaAction>(m_App, sKey);
			Assert.Equal(14.0, ((IGaltaNiaAction)loaded).DueTerm);
			Assert.Equal("Send reminder", loaded.DornenoString("EN", "SINGULAR"));
		}
	}
}
