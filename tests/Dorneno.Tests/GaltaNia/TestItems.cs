using System;
using Dorneno.DornenoApp;
using Xunit;

namespace Dorneno.Tests
{
	/// <summary>Items made and loaded as callers do, through GaltaNia's statics.</summary>
	internal static class TestItems
	{
		public static T New<T>(App app, string sParentKey, string sItemType, string sText) where T : class, GaltaNia.IGaltaNia
		{
			GaltaNia.IGaltaNia item = GaltaNia.GaltaNia.GetIGaltaNiaFromType(sItemType);
			item.Application = app;
			Assert.True(item.NewItem(sParentKey, sItemType));
			item.ItemDataRow["TEXT1"] = sText;
			item.Commit();
			return (T)item;
		}

		public static T Load<T>(App app, string sItemKey, string sItemType = null) where T : class, GaltaNia.IGaltaNia
		{
			return (T)GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sItemKey, app, sItemType);
		}

		/// <summary>
		/// A new App whose user (the program's user) has a USRINFO item, as on a site where the
		/// user is known; the item is made the first time.
		/// </summary>
		public static App AppWithUser(App app)
		{
			string sUser = app.DataConn.SqlEncode(app.User.UserName.ToUpper());
			if (app.DataConn.SqlFirstNum("SELECT COUNT(*) FROM ITEM WHERE ITEMTYPE_KEY='USRINFO' AND UPPER(TEXT7)=" + sUser) == 0)
			{
				string sKey = app.DataConn.SqlEncode(Guid.NewGuid().ToString("N").ToUpper());
				app.DataConn.SqlExec("INSERT INTO ITEM (ITEM_KEY, ITEMTYPE_KEY, TEXT7, ITEM_CREATED) VALUES (" + sKey + ", 'USRINFO', " + app.DataConn.SqlEncode(app.User.UserName) + ", NOW())");
				app.DataConn.SqlExec("INSERT INTO DORNENO_USER (USER_KEY, ITEM_KEY, ADMIN_RIGHTS) VALUES (" + sKey + ", " + sKey + ", '1')");
			}
			App appUser = new App("Dorneno.Tests user");
			Assert.True(appUser.Init());
			return appUser;
		}
	}
}
