/*
 * Checks user roles (USRROLE) and their four action books, whose keys are AB_<book>_<role name>.
 * NewRole commits the role with its name in SUBJECT1 and then calls InitActionBooksForUserRole to
 * make the books. One test renames the role and counts the book rows in ITEM directly. The other
 * links a pending workflow item to the role's inactive book and checks that DeleteValidation
 * refuses the role until that item is deleted.
 */
using System;
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;
using Dorneno.GaltaNias;
using Xunit;

namespace Dorneno.Tests
{
	/// <summary>User roles (USRROLE) with their action books AB_&lt;book&gt;_&lt;role&gt;.</summary>
	[Collection("Database")]
	public class UserRoleTests
	{
		private readonly App m_App;

		public UserRoleTests(TestDatabase db)
		{
			m_App = db.App;
		}

		/// <summary>
		/// Returns the first number of the query result, which is a COUNT(*) in these tests.
		/// </summary>
		private int Count(string sSql)
		{
			return m_App.DataConn.SqlFirstNum(sSql);
		}

		private OGaltaNiaUserRole NewRole(string sName)
		{
			var role = TestItems.New<OGaltaNiaUserRole>(m_App, "ROOT", "USRROLE", sName);
			role.ItemDataRow["SUBJECT1"] = sName;
			role.Commit();
			// Run after Commit, so the role's key and name are stored before its books are made.
			role.InitActionBooksForUserRole();
			return role;
		}

		[Fact]
		public void MakesItsActionBooksAndRenamesThemWithTheRole()
		{
			// The random suffix keeps role names unique in the shared database. Substring(6) later
			// cuts off "Clerks", so "Clerks 1a2b3c" becomes "Archivists 1a2b3c".
			string sName = "Clerks " + Guid.NewGuid().ToString("N").Substring(0, 6);
			var role = NewRole(sName);
			Assert.Equal(sName, role.UserRoleName);
			foreach (string sBook in new[] { "ROOT", "ACTIVE", "HANDLED", "INACTIVE" })
				Assert.Equal(1, Count("SELECT COUNT(*) FROM ITEM WHERE ITEM_KEY='AB_" + sBook + "_" + sName + "'"));

			var loaded = TestItems.Load<OGaltaNiaUserRole>(m_App, role.ItemKey);
			loaded.ItemDataRow["SUBJECT1"] = "Archivists" + sName.Substring(6);
			loaded.Commit();

			string sNewName = "Archivists" + sName.Substring(6);
			Assert.Equal(sNewName, TestItems.Load<OGaltaNiaUserRole>(m_App, role.ItemKey).UserRoleName);
			// In LIKE, _ is a wildcard, so it is escaped as \_. The C# literal "\\_" produces
			// that. No book may keep the old name.
			Assert.Equal(0, Count("SELECT COUNT(*) FROM ITEM WHERE ITEM_KEY LIKE 'AB\\_%\\_" + sName + "'"));
			Assert.Equal(4, Count("SELECT COUNT(*) FROM ITEM WHERE ITEM_KEY LIKE 'AB\\_%\\_" + sNewName + "' AND TEXT2='" + sNewName + "'"));
			Assert.Equal(sNewName, m_App.DataConn.SqlFirstString("SELECT TEXT1 FROM ITEM WHERE ITEM_KEY='AB_ROOT_" + sNewName + "'"));
			// The root book is expected to have three child items, as many as the other books.
			Assert.Equal(3, Count("SELECT COUNT(*) FROM ITEM WHERE IT_PARENT_KEY='AB_ROOT_" + sNewName + "'"));
		}

		[Fact]
		public void MayBeDeletedOnlyWithoutPendingWork()
		{
			string sName = "Desk " + Guid.NewGuid().ToString("N").Substring(0, 6);
			var role = NewRole(sName);
			// A new role with nothing pending may be deleted.
			Assert.True(role.DeleteValidation());

			var pending = TestItems.New<OGaltaNia>(m_App, "ROOT", "WORKFLOWLINKINSTANCE", "Approve invoice");
			// Links a workflow instance to the role's inactive book as WFINACTIVEPENDINGITEM. A
			// freshly loaded role should then refuse deletion.
			pending.LinkItemByKey("AB_INACTIVE_" + sName, "WFINACTIVEPENDINGITEM", true);
			Assert.False(TestItems.Load<OGaltaNiaUserRole>(m_App, role.ItemKey).DeleteValidation());

			pending.DeleteItem();
			Assert.True(TestItems.Load<OGaltaNiaUserRole>(m_App, role.ItemKey).DeleteValidation());
		}
	}
}
