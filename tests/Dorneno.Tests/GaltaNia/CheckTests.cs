/*
 * Checks the CHECK item of a checklist: descriptions stored and reloaded per language, conditions
 * read from escaped XML into a DataTable, a macro built from those conditions, and the check's
 * sequence carried onto its checklist link.
 */
using System.Linq;
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;
using Dorneno.GaltaNias;
using Xunit;

namespace Dorneno.Tests
{
	/// <summary>The checks of a checklist: settings, description, conditions and their macro.</summary>
	[Collection("Database")]
	public class CheckTests
	{
		/// <summary>
		/// Three conditions joined by OR; the second is flagged as a math macro, and the third
		/// carries a profile key and no value.
		/// </summary>
		private const string CONDITIONS = "<CheckConditionArray composite=\"OR\">"
			+ "<condition><expression>{ZKN07}</expression><operator>=</operator><value>test</value></condition>"
			+ "<condition ismathmacro=\"1\"><expression>=SUBJECT1</expression><operator>like</operator><value>case</value></condition>"
			+ "<condition profilekey=\"P1\"><expression>TEXT3</expression><operator>is null</operator></condition>"
			+ "</CheckConditionArray>";

		private readonly App m_App;

		public CheckTests(TestDatabase db)
		{
			m_App = db.App;
		}

		private OGaltaNiaCheck NewCheck(string sChecklistKey, int iSequence)
		{
			var check = TestItems.New<OGaltaNiaCheck>(m_App, sChecklistKey, "CHECK", "Check " + iSequence);
			// IT_SEQUENCE is the check's place in its checklist, which the last test expects to
			// reach the link row.
			check.ItemDataRow["IT_SEQUENCE"] = iSequence;
			return check;
		}

		[Fact]
		public void KeepsADescriptionPerLanguage()
		{
			var checklist = TestItems.New<IGaltaNia>(m_App, "ROOT", "CHECKLIST", "Permit");
			var check = NewCheck(checklist.ItemKey, 1);
			check.SetDescription("Signed by the applicant", "EN");
			check.SetDescription("Getekend door de aanvrager", "NL");
			check.Commit();

			var loaded = TestItems.Load<OGaltaNiaCheck>(m_App, check.ItemKey);
			Assert.Equal("Signed by the applicant", loaded.Description("EN"));
			Assert.Equal("Getekend door de aanvrager", loaded.Description("NL"));

			// No Commit follows, and the reload shows that SetDescription stores the new text at
			// once.
			loaded.SetDescription("Signed", "EN");
			Assert.Equal("Signed", TestItems.Load<OGaltaNiaCheck>(m_App, check.ItemKey).Description("EN"));
		}

		[Fact]
		public void ReadsItsConditionsFromTheXmlDataAndMakesAMacro()
		{
			var check = NewCheck(TestItems.New<IGaltaNia>(m_App, "ROOT", "CHECKLIST", "Conditions").ItemKey, 1);
			// Stored as the text of the Dorneno element, as the checklist editor writes it.
			check.XmlData = "<Dorneno>" + System.Security.SecurityElement.Escape(CONDITIONS) + "</Dorneno>";
			check.CommitMemo();

			var loaded = TestItems.Load<OGaltaNiaCheck>(m_App, check.ItemKey);
			var conditions = loaded.GetConditionsAsDataTable();
			Assert.Equal(3, conditions.Rows.Count);
			// The first row gets the key CHECKCOND1, and a condition without ismathmacro or
			// profilekey reads as false and an empty string.
			Assert.Equal(new object[] { "CHECKCOND1", "{ZKN07}", "=", "test", "OR", false, "" },
				new[] { "ITEM_KEY", "EXPRESSION", "OPERATOR", "VALUE", "COMPOSITE", "ISMATHMACRO", "PROFILEKEY" }.Select(c => conditions.Rows[0][c]).ToArray());
			Assert.True((bool)conditions.Rows[1]["ISMATHMACRO"]);
			Assert.Equal("P1", conditions.Rows[2]["PROFILEKEY"]);
			Assert.Equal("", conditions.Rows[2]["COMPOSITE"]);

			// Traced: "=" gets spaces on both sides, "like" becomes LIKE with % after the value,
			// the macro flag drops the leading "=" of SUBJECT1, "is null" becomes "= NULL", and
			// the three parts are folded from the left as OR(OR(first, second), third).
			Assert.Equal("OR(OR({ZKN07} = \"test\",LIKE(SUBJECT1,\"case%\")),TEXT3 = NULL)", loaded.GetParsedMacro());
		}

		[Fact]
		public void GivesItsPlaceInTheChecklistToTheLink()
		{
			var checklist = TestItems.New<IGaltaNia>(m_App, "ROOT", "CHECKLIST", "Order");
			var check = NewCheck(checklist.ItemKey, 1);
			check.LinkItemByKey(checklist.ItemKey, "CHECKLISTCHECK", true);
			// The sequence changes after the link exists, and Commit carries the new value 5 to
			// ITEMREL.SEQUENCE.
			check.ItemDataRow["IT_SEQUENCE"] = 5;
			check.Commit();

			Assert.Equal(5, m_App.DataConn.SqlFirstNum("SELECT SEQUENCE FROM ITEMREL WHERE RELTYPE_KEY='CHECKLISTCHECK' AND CHILD_KEY=" + m_App.DataConn.SqlEncode(check.ItemKey)));
		}
	}
}
