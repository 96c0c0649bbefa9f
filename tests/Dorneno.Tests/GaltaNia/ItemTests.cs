using System.Data;
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;
using Xunit;

namespace Dorneno.Tests
{
	/// <summary>
	/// The jobs of the item class, through GaltaNia's statics as callers reach items.
	/// </summary>
	[Collection("Database")]
	public class ItemTests
	{
		private readonly App m_App;

		public ItemTests(TestDatabase db)
		{
			m_App = db.App;
		}

		private IGaltaNia NewItem(string sParentKey, string sItemType, string sText)
		{
			IGaltaNia item = GaltaNia.GaltaNia.GetIGaltaNiaFromType(sItemType);
			item.Application = m_App;
			Assert.True(item.NewItem(sParentKey, sItemType));
			item.ItemDataRow["TEXT1"] = sText;
			item.Commit();
			return item;
		}

		[Fact]
		public void CreatesAnItemUnderAParentAndLoadsItByKey()
		{
			IGaltaNia book = NewItem("ROOT", "CONTAINER", "Letters");
			IGaltaNia document = NewItem(book.ItemKey, "DOCUMENT", "Invoice 12");

			IGaltaNia loaded = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(document.ItemKey, m_App);
			Assert.Equal("DOCUMENT", loaded.ItemType);
			Assert.Equal("Invoice 12", loaded.ItemDataRow["TEXT1"]);
			Assert.Equal(book.ItemKey, loaded.ItemDataRow["IT_PARENT_KEY"]);
			Assert.True(loaded.Exists);
		}
	}
}
