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
		/// A new App whose user (the program's user) has a USRINFO item with administrator rights,
		/// as on a site where the user is known; the user is registered the first time.
		/// </summary>
		public static App AppWithUser(App app)
		{
			if (new DornenoDoc.DornenoUser(app, app.User.UserName).UserItemKey.Length == 0)
			{
				GaltaNia.IGaltaNia user = New<GaltaNia.IGaltaNiaUser>(app, "USERMENU", "USRINFO", "Test user");
				user.ItemDataRow["TEXT7"] = app.User.UserName;
				user.Commit();
				app.DataConn.SqlExec("UPDATE DORNENO_USER SET ADMIN_RIGHTS='1' WHERE ITEM_KEY=" + app.DataConn.SqlEncode(user.ItemKey));
			}
			App appUser = new App("Dorneno.Tests user");
			Assert.True(appUser.Init());
			return appUser;
		}
	}
}
