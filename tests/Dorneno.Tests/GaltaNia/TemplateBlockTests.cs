/*
 * Checks named RTF text blocks stored under TEMPLATEBLOCKS. NewBlock stores a block with its name
 * in MARK and its RTF in the memo. ByName builds a fresh block object that is given only a
 * BlockName, the way templates reach it. The tests then check three things: that the block's
 * content and merge fields are found, that the fields are filled from a DataRow, and that the
 * duplicate-name check works.
 */
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.GaltaNias;
using Xunit;

namespace Dorneno.Tests
{
	/// <summary>The RTF text blocks that templates take in by name (items below TEMPLATEBLOCKS).</summary>
	[Collection("Database")]
	public class TemplateBlockTests
	{
		/// <summary>
		/// The RTF holds two MERGEFIELD fields, NAME and then CITY. GetBlockFields is expected to
		/// list them in that order, joined by a comma.
		/// </summary>
		private const string CONTENT = @"{\rtf1\ansi Dear {\field{\*\fldinst MERGEFIELD NAME}{\fldrslt NAME}}, see {\field{\*\fldinst MERGEFIELD CITY}{\fldrslt CITY}}.\par}";

		private readonly App m_App;

		public TemplateBlockTests(TestDatabase db)
		{
			m_App = db.App;
		}

		private OGaltaNiaTemplateBlock NewBlock(string sName, string sContent)
		{
			var block = TestItems.New<OGaltaNiaTemplateBlock>(m_App, "TEMPLATEBLOCKS", "TEMPLATEBLOCK", sName);
			// MARK holds the block's name next to TEXT1.
			block.ItemDataRow["MARK"] = sName;
			block.Memo = sContent;
			// The item row and the memo holding the RTF are committed by separate calls.
			block.Commit();
			block.CommitMemo();
			return block;
		}

		/// <summary>A block object as templates get it: by type, with the block's name.</summary>
		private OGaltaNiaTemplateBlock ByName(string sName)
		{
			var block = (OGaltaNiaTemplateBlock)GaltaNia.GaltaNia.GetIGaltaNiaFromType("TEMPLATEBLOCK");
			block.Application = m_App;
			block.BlockName = sName;
			return block;
		}

		[Fact]
		public void FindsItsContentByNameAndListsItsFields()
		{
			NewBlock("Greeting", CONTENT);
			// The lookup ignores case: "greeting" finds the block stored as "Greeting".
			var block = ByName("greeting");
			Assert.Equal(CONTENT, block.BlockContent);
			Assert.Equal("NAME,CITY", block.GetBlockFields());
		}

		[Fact]
		public void FillsItsFieldsFromARow()
		{
			NewBlock("Address line", CONTENT);
			DataTable dt = new DataTable();
			// The row carries a BLOCK_ column named after the block, with an empty value, next to
			// the field columns.
			dt.Columns.Add("BLOCK_Address line");
			dt.Columns.Add("NAME");
			dt.Columns.Add("CITY");
			DataRow dr = dt.Rows.Add("", "Ann {Smith}", "Delft");

			// NAME and CITY are replaced by the row's values. The braces in "Ann {Smith}" come out
			// escaped as \{ and \}, so the RTF group structure stays intact.
			Assert.Equal(@"{\rtf1\ansi Dear Ann \{Smith\}, see Delft.\par}", ByName("Address line").ParseBlockWithRow(dr));
			// A name with no stored block yields an empty string.
			Assert.Equal(string.Empty, ByName("Other").ParseBlockWithRow(dr));
		}

		[Fact]
		public void TellsWhetherAnotherBlockHasTheName()
		{
			var first = NewBlock("Closing", CONTENT);
			var second = NewBlock("Closing words", CONTENT);

			// Names are compared ignoring case and as whole names. "closing" matches the first
			// block when asked from the second. The first block does not count itself, and
			// "Closing words" is not a match for "Closing".
			Assert.True(second.IsTemplateBlockNameExist("closing"));
			Assert.False(first.IsTemplateBlockNameExist("Closing"));
			first.DeleteItem();
			Assert.False(second.IsTemplateBlockNameExist("Closing"));
		}
	}
}
