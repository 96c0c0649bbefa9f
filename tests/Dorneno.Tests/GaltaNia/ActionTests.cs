using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;
using Dorneno.GaltaNias;
using Xunit;

namespace Dorneno.Tests
{
	/// <summary>Action types (ACTION) of folders and documents, with their settings in the row.</summary>
	[Collection("Database")]
	public class ActionTests
	{
		private readonly App m_App;

		public ActionTests(TestDatabase db)
		{
			m_App = db.App;
		}

		[Fact]
		public void IsMadeForItsItemTypeAndReadsItsSettings()
		{
			var action = (OGaltaNiaAction)GaltaNia.GaltaNia.GetIGaltaNiaFromType("ACTION");
			action.Application = m_App;
			Assert.True(action.NewItem("FOLDERACTION", "ACTION"));
			string sKey = action.ItemKey;
			// Made and stored at once, for the workflow (AUDIT and USEWORKFLOW are on) of folders.
			Assert.Equal("WORKFLOWLINKINSTANCE|FOLDER", m_App.DataConn.SqlFirstString("SELECT CONCAT(ITEMPROFILE_KEY, '|', ITEMTYPE_KEY2) FROM ITEM WHERE ITEM_KEY=" + m_App.DataConn.SqlEncode(sKey)));

			action.ItemDataRow["SUBJECT1"] = "Send reminder";
			action.ItemDataRow["NUM1"] = 14;
			action.ItemDataRow["NUM2"] = 2;
			action.ItemDataRow["NUM3"] = (int)ActionExecutionType.Notification;
			action.ItemDataRow["BOL2"] = "1";
			action.ItemDataRow["BOL3"] = "1";
			action.ItemDataRow["TEXT2"] = "7";
			action.Commit();

			var loaded = TestItems.Load<OGaltaNiaAction>(m_App, sKey);
			Assert.Equal("Send reminder", loaded.Description);
			Assert.Equal(14.0, ((IGaltaNiaAction)loaded).DueTerm);
			Assert.Equal(2.0, loaded.MinTime);
			Assert.Equal(ActionExecutionType.Notification, loaded.UseWorkflow);
			Assert.True(loaded.CalculateInWorkdays);
			Assert.True(loaded.Explanatory);
			Assert.Equal("7", loaded.RappelSetting);
			Assert.Equal("Send reminder", loaded.DornenoString("EN", "SINGULAR"));
		}
	}
}
