/*
 * Exercises lookup tables against the shared test database. Each fact builds a table through the
 * GaltaNia factory with type TABLE, adds values, and usually reloads it by key through TestItems
 * before checking anything. The facts cover single-value lookups both ways, value keys per level
 * of a multi-level table, converting values to descriptions through a profile field, clearing
 * workflows on delete, and an XML round trip. NewTable and Load are the building blocks and
 * Colours gives the three-value table most facts start from.
 */
using System;
using System.Linq;
using System.Xml;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;
using Dorneno.GaltaNias;
using Xunit;

namespace Dorneno.Tests
{
	/// <summary>Lookup tables (containers below TABLEMENU) and their values (TABLECON).</summary>
	[Collection("Database")]
	public class TableTests
	{
		private readonly App m_App;

		public TableTests(TestDatabase db)
		{
			m_App = db.App;
		}

		private OGaltaNiaTable NewTable(string sName)
		{
			var table = (OGaltaNiaTable)GaltaNia.GaltaNia.GetIGaltaNiaFromType("TABLE");
			table.Application = m_App;
			// NewItem must succeed here, so a failed creation stops the test before any value is
			// added.
			Assert.True(table.NewItem(sName));
			return table;
		}

		private OGaltaNiaTable Load(string sKey)
		{
			return TestItems.Load<OGaltaNiaTable>(m_App, sKey, "TABLE");
		}

		/// <summary>A colour table: R Red, G Green, and X Grey that is no longer used.</summary>
		private OGaltaNiaTable Colours()
		{
			var table = NewTable("Colours");
			Assert.True(table.AddTableValue("R", "Red"));
			Assert.True(table.AddTableValue("G", "Green"));
			Assert.True(table.AddTableValue("X", "Grey", true));
			return table;
		}

		[Fact]
		public void LooksUpTheValuesOfATable()
		{
			// Reloading by key makes the lookups go through a fresh object rather than the one
			// that added the values.
			var table = Load(Colours().ItemKey);
			Assert.Equal("Red", table.LookupTableValue("R"));
			// The reverse lookup finds the value whose TEXT1 is Green and returns its SUBJECT1,
			// "G".
			Assert.Equal("G", table.LookupTableValue("Green", "TEXT1", "SUBJECT1"));
			// X was added with true as third argument, so it looks up as an empty string.
			Assert.Equal(string.Empty, table.LookupTableValue("X"));

			// The values of the table, also after those of a first level (none: it has one level) were asked for.
			Func<int, string[]> values = iLevel => Load(table.ItemKey).GetTableValues(table.ItemKey, "TABLECON", string.Empty, false, iLevel, null)
				.Tables[0].Rows.Cast<System.Data.DataRow>().Select(dr => dr["DISPLAYMEMBER"] + "=" + dr["VALUEMEMBER"]).ToArray();
			// Each row is value, a no-break space and description as display member, with the
			// value as value member, sorted by value; X is listed here although LookupTableValue
			// gives nothing for it.
			string[] asValues = { "G\u00a0Green=G", "R\u00a0Red=R", "X\u00a0Grey=X" };
			Assert.Equal(asValues, values(0));
			Assert.Empty(values(1));
			Assert.Equal(asValues, values(0));
		}

		[Fact]
		public void FindsTheValuesOfEachLevelOfAMultiLevelTable()
		{
			var table = NewTable("Places");
			Assert.True(table.NewSubItem("Country"));
			Assert.True(table.NewSubItem("City"));
			// SubLevels starts with the table's own name, then each sub level in the order it was
			// added.
			Assert.Equal(new[] { "Places", "Country", "City" }, Load(table.ItemKey).SubLevels.Cast<string>().ToArray());
			table.AddMultiLevelTableValue("NL", new[] { "Netherlands" });
			table.AddMultiLevelTableValue("NL-DFT", new[] { "Netherlands", "Delft" });
			table.AddMultiLevelTableValue("BE-GNT", new[] { "Belgium", "Gent" });
			table.AddMultiLevelTableValue("NL-GNT", new[] { "Netherlands", "Gent" });

			var loaded = Load(table.ItemKey);
			// An empty parent key with level 1 searches the top level by description; the result
			// is an item key, read back through QueryField.
			string sNetherlands = loaded.FindTableValueKey(string.Empty, 1, "Netherlands");
			Assert.Equal("Netherlands", m_App.Item.QueryField("TEXT1", sNetherlands));
			// Searching level 2 under the Netherlands key picks NL-GNT, not BE-GNT, although both
			// are described as Gent.
			string sGent = loaded.FindTableValueKey(sNetherlands, 2, "Gent");
			Assert.Equal("NL-GNT", m_App.Item.QueryField("SUBJECT1", sGent));
			// A description with no match gives an empty string, not null.
			Assert.Equal(string.Empty, loaded.FindTableValueKey(sNetherlands, 2, "Paris"));
		}

		[Fact]
		public void TurnsValuesIntoDescriptionsAndBack()
		{
			var table = Colours();
			table.ShowTableValueDescription = true;
			table.Commit();
			string sProfile = "COLOURS" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
			// The profile ties field TEXT2 to the table, so that field knows which table converts
			// its values.
			m_App.DataConn.SqlExec("INSERT INTO PROFILEFIELD (PROFILE_KEY, FIELD, SHOW_IN_FORM, TABLE_KEY) VALUES (" + m_App.DataConn.SqlEncode(sProfile) + ", 'TEXT2', '1', " + m_App.DataConn.SqlEncode(table.ItemKey) + ")");
			var book = TestItems.New<IGaltaNia>(m_App, "ROOT", "CONTAINER", "Cars");
			book.ItemDataRow["ITEMPROFILE_KEY2"] = sProfile;
			book.Commit();
			DornenoField field = TestItems.New<IGaltaNia>(m_App, book.ItemKey, "DOCUMENT", "Car").FormFields["TEXT2", true];

			var colours = new GaltaNiaTable(table.ItemKey, m_App);
			Assert.Equal("Red;Green", colours.TableValuesToDescriptions("R;G", field, "EN"));
			Assert.Equal("R;G", colours.TableDescriptionsToValues("Red;Green", field));
			// A description not found in the table is passed through unchanged.
			Assert.Equal("Purple", colours.TableDescriptionsToValues("Purple", field));
		}

		[Fact]
		public void DeletingATableClearsItFromTheWorkflowsThatNameIt()
		{
			var table = Colours();
			var workflow = TestItems.New<IGaltaNia>(m_App, "ROOT", "WORKFLOW", "Repaint");
			var step = TestItems.New<IGaltaNia>(m_App, workflow.ItemKey, "WORKFLOWLINK", "Choose a colour");
			foreach (IGaltaNia item in new[] { workflow, step })
			{
				// TITLE of both the workflow and its step holds the table key, which the delete
				// must empty.
				item.ItemDataRow["TITLE"] = table.ItemKey;
				item.Commit();
			}

			table.DeleteItem();
			Assert.Equal(string.Empty, m_App.Item.QueryField("TITLE", workflow.ItemKey));
			Assert.Equal(string.Empty, m_App.Item.QueryField("TITLE", step.ItemKey));
		}

		[Fact]
		public void ExportsATableAsXmlAndImportsItAgain()
		{
			var table = Colours();
			XmlElement xml = Load(table.ItemKey).ToXml();
			Assert.Equal("Colours", xml.GetAttribute("TEXT1"));
			Assert.Equal(3, xml.SelectNodes("TABLEVALUES/TABLEVALUE").Count);

			// Imported into a database where the table was removed and a value was changed.
			m_App.DataConn.SqlExec("UPDATE ITEM SET TEXT1='Rose' WHERE IT_PARENT_KEY=" + m_App.DataConn.SqlEncode(table.ItemKey) + " AND SUBJECT1='R'");
			table.DeleteItem();
			var imported = (OGaltaNiaTable)GaltaNia.GaltaNia.GetIGaltaNiaFromType("TABLE");
			imported.Application = m_App;
			imported.FromXML(xml);

			var loaded = Load(table.ItemKey);
			Assert.True(loaded.Exists);
			Assert.Equal("Red", loaded.LookupTableValue("R"));
			// Exporting the imported table again must give exactly the first export.
			Assert.Equal(xml.OuterXml, loaded.ToXml().OuterXml);
		}
	}
}
