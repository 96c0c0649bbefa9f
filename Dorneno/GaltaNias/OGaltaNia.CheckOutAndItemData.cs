/*
 * Checks items and their files out and back in, and lazily loads and caches the item's own
 * database row and the values derived from it. UpdateCheckInOutStatus is the entry point for
 * check-in and check-out. It consults AllowItemCheckOut and MayCheckInOutItem, moves files through
 * CheckOutFiles or CheckInFiles, sets or clears the return date through SetCheckInDate, and links
 * the user relation or deletes it. ItemDataRow is the shared source for most reads; it calls
 * FetchItemData, which fills m_dsItem and m_drItem through either the ORM path or the SQL path.
 * When the item is shown under a parent, both paths put that relation's sequence into IT_SEQUENCE.
 * The check-in, check-out and fetch methods catch every exception, write it to Trace and return
 * the value they had reached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Caching;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoDoc.Orm;
using Dorneno.DornenoDoc.PerformanceCounters;
using Dorneno.GaltaNia;
namespace Dorneno.GaltaNias
{
	public partial class OGaltaNia : IGaltaNia
	{
        /// <summary>
        /// Finds who holds a check-out on a folder related to this item through FOLDERDOC1, or
        /// returns an empty string when there are no related folders or none is found. For each
        /// folder it reads a 15-second expiring cache first and then the FOLDERCHECKOUT app status.
        /// Only when every folder yields nothing does it fall back to a USRINFO/USERINFO relation
        /// in ITEMREL.
        /// </summary>
        public string CheckCheckedOutFolder()
        {
            string[] relItemKeys = GetRelItemKeys("FOLDER", "FOLDERDOC1", false);
            string checkedOutBy = string.Empty;
            try
            {
                if (relItemKeys != null && relItemKeys.Length > 0)
                {
                    string userKey = string.Empty;
                    string userKey18 = Application.User.UserKey18;
                    checkedOutBy = null;
                    foreach (string folderKey in relItemKeys)
                    {
                        // The cache key is formed only when an expiring cache exists; without one,
                        // every folder goes to the app status lookup and nothing is stored.
                        string cacheKey = m_App.Cache.ExpiringCache != null ? "FOLDERCHECKOUT." + folderKey : null;
                        checkedOutBy = cacheKey != null ? (string)m_App.Cache.ExpiringCache[cacheKey] : null;
                        if (checkedOutBy == null)
                        {
                            // An empty string, unlike null, means "looked up, nobody". It is
                            // cached too, so a folder without a check-out is not queried again for
                            // 15 seconds.
                            checkedOutBy = string.Empty;
                            DataRow appStatusAsDataRow = Application.User.GetAppStatusAsDataRow("FOLDERCHECKOUT", 1, folderKey);
                            if (appStatusAsDataRow != null)
                            {
                                userKey = DornenoGlobal.ConvertNullAndTrim(appStatusAsDataRow["USER_KEY"]);
                                if (userKey.Length > 0)
                                {
                                    // When the item's creator or the status owner is the current
                                    // user, the status counts only if it was recorded after the
                                    // item was created, so an older check-out is ignored. A status
                                    // owned by another user on an item created by another user
                                    // counts as it is.
                                    if (string.Compare(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEM_CREATED_BY"]), userKey18, true) == 0 || string.Compare(userKey, userKey18, true) == 0)
                                    {
                                        // An item without an ITEM_CREATED value (MinValue) never
                                        // passes this test, so in the same-user case it is treated
                                        // as not checked out.
                                        if (DornenoGlobal.ConvertNullToDate(ItemDataRow["ITEM_CREATED"]) != DateTime.MinValue && DornenoDate.StringToDate(appStatusAsDataRow["SESSION_VALUE"]) > DornenoGlobal.ConvertNullToDate(ItemDataRow["ITEM_CREATED"]))
                                            checkedOutBy = userKey;
                                    }
                                    else
                                        checkedOutBy = userKey;
                                }
                            }
                            if (cacheKey != null)
                                Application.Cache.ExpiringCache.Insert(cacheKey, checkedOutBy, null, Cache.NoAbsoluteExpiration, new TimeSpan(0, 0, 15));
                        }
                        // The first folder with a non-empty holder ends the search; later folders
                        // are neither examined nor cached.
                        if (checkedOutBy.Length > 0)
                            break;
                    }
                    if (checkedOutBy == null || checkedOutBy.Length == 0)
                    {
                        checkedOutBy = string.Empty;
                        // Example: keys k1 and k2 give " IN (<k1>,<k2>)" with each key
                        // SQL-encoded, and a single key gives "=<k1>". relItemKeys is non-empty
                        // here, so index 0 exists.
                        string keyCondition = relItemKeys.Length > 1 ? " IN (" + string.Join(",", relItemKeys.Select(k => Application.DataConn.SqlEncode(k))) + ")" : "=" + Application.DataConn.SqlEncode(relItemKeys[0]);
                        string sql = "SELECT PARENT_KEY FROM ITEMREL WHERE PARENT_TYPE IN ('USRINFO','USERINFO') AND CHILD_KEY" + keyCondition + " AND ITEMREL_DELETED IS NULL";
                        // The first PARENT_KEY found is converted to a user name. The app-status
                        // path above returns the USER_KEY value without such a conversion.
                        checkedOutBy = Application.DataConn.SqlFirstString(sql, Dorneno.DornenoApp.Db.Index.IX_I_CHILD_KEY_PARENT_KEY_RELTYPE_KEY);
                        if (checkedOutBy.Length > 0)
                            checkedOutBy = Application.User.UserNameFromItemKey(checkedOutBy);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return checkedOutBy;
        }
        /// <summary>
        /// Reports the current user's check-in/out state for this item. Allowed means nobody holds
        /// it, UserCheckedOut means CheckedOutBy equals the user name, and CheckedOutByOther covers
        /// any other holder. Uninitialized means the user has no name or has neither the
        /// check-in/out right nor admin status.
        /// </summary>
        public Dorneno.DornenoApp.App.CheckInOutStatus MayCheckInOutItem()
        {
            App.CheckInOutStatus checkInOutStatus = App.CheckInOutStatus.Uninitialized;
            try
            {
                // The stored status is reused only when it is not the -1 sentinel and the display
                // context carries a "cached" entry; otherwise it is recomputed on every call.
                if (m_MayCheckInOutItem != (App.CheckInOutStatus)(-1) && DisplayContext["cached"] != null)
                {
                    checkInOutStatus = m_MayCheckInOutItem;
                }
                else
                {
                    if (Application.User.UserName.Length > 0 && (Application.User.MayCheckInOut() || Application.User.IsAdminUser()))
                    {
                        string checkedOutBy = CheckedOutBy;
                        if (checkedOutBy.Length == 0)
                            checkInOutStatus = App.CheckInOutStatus.Allowed;
                        else if (checkedOutBy == Application.User.UserName)
                            checkInOutStatus = App.CheckInOutStatus.UserCheckedOut;
                        else
                            checkInOutStatus = App.CheckInOutStatus.CheckedOutByOther;
                    }
                    // Stored even when it is still Uninitialized. UpdateCheckInOutStatus writes -1
                    // here after every attempt, which forces a fresh evaluation.
                    m_MayCheckInOutItem = checkInOutStatus;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return checkInOutStatus;
        }
        /// <summary>
        /// Checks the item in when bCheckOut is false and out when it is true, and returns the
        /// alert from AllowItemCheckOut. A check-out with an alert enters the first branch, but its
        /// inner test needs bCheckOut false, so nothing changes and the alert is returned. A
        /// check-out without an alert proceeds only when CheckedOutBy is empty.
        /// </summary>
        public string UpdateCheckInOutStatus(bool bCheckOut)
		{
			string alert = string.Empty;
			try
			{
				// The relation type depends on the item type, e.g. CHECKOUTDOCUMENT for a
				// document. The same value links the user on check-out and selects the rows
				// deleted on check-in.
				string relType = "CHECKOUT" + ItemType;
				string[] checkOutUserKeys = GetRelItemKeys("USRINFO", relType, false);
				// The event payload is the parent item key and the acting user name, joined by
				// control character 2.
				string eventInfo = string.Concat(ParentItem, ((char)2).ToString(), this.m_App.User.UserName);
				bool changed = false;
				if (!bCheckOut || !AllowItemCheckOut(ref alert))
				{
					if (checkOutUserKeys != null && !bCheckOut)
					{
						bool mayCheckIn = false;
						// Only the first linked user key is taken as the holder of the check-out.
						string checkedOutByUser = Application.User.UserNameFromItemKey(checkOutUserKeys[0]);
						// The holder may always check in, as may an admin; anyone else needs the
						// delegate button right and must be a delegate of the holder. The name
						// comparison here is case-sensitive.
						if (string.Compare(Application.User.UserName, checkedOutByUser) == 0 || Application.User.IsAdminUser())
						{
							mayCheckIn = true;
						}
						else if (Application.User.CheckInOrCheckOutButtonRight(DornenoUser.DornenoActionButtonRights.CheckInOrCheckOutDelegate))
						{
							mayCheckIn = Application.User.IsDelegateFor(checkedOutByUser);
						}
						if (mayCheckIn)
						{
							DataSet blobItems = new DataSet();
							// Items that are not documents, such as folders, supply the blobs
							// reached indirectly through their contents; a document supplies its
							// own blob list.
							if (string.Compare(ItemType, "DOCUMENT") != 0)
							{
								blobItems = ((IGaltaNiaFolder)this).GetIndirectBlobItems();
							}
							else
							{
								blobItems = ((IGaltaNiaDocument)this).GetBlobItems(string.Empty);
							}
							// CheckInFiles copies files back only when MayCheckInOutItem reports
							// UserCheckedOut. The date, relation, lock and event steps below run
							// either way.
							CheckInFiles(blobItems, checkedOutByUser);
							SetCheckInDate(true);
							// Deletes every ITEMREL row that has this item as child under the
							// check-out relation type, not only the first holder's row.
							Application.DataConn.SqlExec(string.Concat("DELETE FROM ITEMREL WHERE CHILD_KEY = ", Application.DataConn.SqlEncode(ItemKey), " AND RELTYPE_KEY = ", this.m_App.DataConn.SqlEncode(relType)));
							// The lock counter is keyed by the acting user's
							// AB_WK<type>_<UserKey18> name, the same key linked on check-out, and
							// the item's IT_SEQUENCE is passed with it.
							Application.Lock.DecrementLockValue(string.Concat("AB_WK", ItemType, "_", Application.User.UserKey18), ItemType, relType, DornenoGlobal.ConvertNullToInt64(ItemDataRow["IT_SEQUENCE"]));
							this.m_App.ItemEvent("CHECKIN", ItemType, ItemKey, eventInfo);
							changed = true;
						}
					}
				}
				else if (CheckedOutBy.Length == 0)
				{
					// Check-out links the item both to the user's own item and to the user's
					// AB_WK<type>_<UserKey18> key, under the same relation type.
					LinkItemByKey(Application.User.UserItemKey, relType, true, false);
					LinkItemByKey(string.Concat("AB_WK", ItemType, "_", Application.User.UserKey18), relType, true, false);
					DataSet blobItems = new DataSet();
					if (string.Compare(ItemType, "DOCUMENT") != 0)
					{
						blobItems = ((IGaltaNiaFolder)this).GetIndirectBlobItems();
					}
					else
					{
						// Unlike the check-in branch, GetBlobItems is called here without an
						// argument.
						blobItems = ((IGaltaNiaDocument)this).GetBlobItems();
					}
					CheckOutFiles(blobItems);
					SetCheckInDate(false);
					this.m_App.ItemEvent("CHECKOUT", ItemType, ItemKey, eventInfo);
					changed = true;
				}
				// Reset on every path, even when nothing changed, so the next MayCheckInOutItem
				// call evaluates again.
				this.m_MayCheckInOutItem = (App.CheckInOutStatus)(-1);
				if (changed)
				{
					// The expiring-cache entry CheckedOutBy.<ItemKey> is dropped only after an
					// actual change, so a later lookup under that key does not return the state
					// from before it.
					this.m_App.Cache.ExpiringCache.Remove(string.Concat("CheckedOutBy.", ItemKey));
				}
			}
			catch (Exception exception)
			{
				Trace.WriteLine(exception);
			}
			return alert;
		}

        /// <summary>
        /// Returns true when check-out may go ahead and puts the alert text into sReturn. Folders
        /// use the folder check-out alert. Types listed in the pipe-delimited FileMainItemTypes,
        /// matched as |TYPE|, use GetCheckOutAlert(false). Any other type is refused without an
        /// alert, and any non-empty alert also refuses.
        /// </summary>
        private bool AllowItemCheckOut(ref string sReturn)
        {
            bool allowed = true;
            try
            {
                if (string.Compare(ItemType, "FOLDER", true) == 0)
                    sReturn = ((IGaltaNiaFolder)this).GetCheckOutAlert();
                else if (Application.FileMainItemTypes.IndexOf("|" + ItemType + "|") >= 0)
                    sReturn = GetCheckOutAlert(false);
                else
                    allowed = false;
                if (sReturn.Length > 0)
                    allowed = false;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return allowed;
        }

        /// <summary>
        /// Brings each checked-out file back from the holder's subfolder into its storage folder,
        /// or checks the database blob in when database file storage is on. It returns at once when
        /// there are no rows or MayCheckInOutItem is not UserCheckedOut.
        /// </summary>
        private void CheckInFiles(DataSet dsFiles, string sCheckOutByUser)
        {
            try
            {
                if (dsFiles.Tables.Count == 0 || dsFiles.Tables[0].Rows.Count == 0 || MayCheckInOutItem() != App.CheckInOutStatus.UserCheckedOut)
                    return;
                foreach (DataRow fileRow in dsFiles.Tables[0].Rows)
                {
                    // Rows with a TEXT8 value are skipped, here and in CheckOutFiles.
                    if (DornenoGlobal.ConvertNullAndTrim(fileRow["TEXT8"]).Length > 0)
                        continue;
                    IGaltaNiaBlob blob = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(DornenoGlobal.ConvertNullAndTrim(fileRow["ITEM_KEY"]), Application, "BLOB") as IGaltaNiaBlob;
                    if (Application.Config.DatabaseFileStorageEnabled)
                    {
                        // In database storage mode the blob handles its own check-in, and the
                        // file-system steps are skipped.
                        blob.DatabaseBlob.CheckIn();
                        continue;
                    }
                    string fileName = DornenoGlobal.ConvertNullAndTrim(fileRow["SUBJECT2"]);
                    string folder = DornenoGlobal.AssemblePath(Application.Config.DocRoot, DornenoGlobal.ConvertNullAndTrim(fileRow["SUBJECT1"]));
                    string userFolder = DornenoGlobal.AssemblePath(folder, sCheckOutByUser);
                    string targetFile = DornenoGlobal.AssemblePath(folder, fileName);
                    string checkedOutFile = DornenoGlobal.AssemblePath(userFolder, fileName);
                    // When the holder's copy is missing there is nothing to bring back, so the row
                    // is skipped.
                    if (!DornenoFSO.FileExists(checkedOutFile))
                        continue;
                    IGaltaNia blobItem = blob;
                    // A missing target needs only its folder created; the copy below then
                    // recreates the file.
                    if (!DornenoFso.FileExists(targetFile))
                    {
                        if (!DornenoFSO.DirectoryExists(folder))
                            DornenoFSO.CreateDirectory(folder);
                    }
                    else if (m_App.Config.UseVersionManagement && DornenoGlobal.ConvertNullAndTrim(blobItem.ItemDataRow["BOL9"]) == "1" && DornenoFso.GetLastWriteTime(checkedOutFile) > DornenoFso.GetLastWriteTime(targetFile))
                    {
                        // Versioning applies when version management is on, BOL9 is "1" and the
                        // checked-out copy is newer than the target. The current target is first
                        // saved as version 1 if that version file does not exist yet, and the
                        // checked-out copy is then saved as a further version. The current user's
                        // name segment is cut from the path, so versions sit in the main folder
                        // rather than the user subfolder.
                        string versionFile = blob.GetFileVersionName(1L).Replace("\\" + m_App.User.UserName + "\\", "\\");
                        if (versionFile.Length > 0 && !DornenoFso.FileExists(versionFile))
                        {
                            if (!DornenoFSO.DirectoryExists(DornenoFSO.GetDirectoryName(versionFile)))
                                DornenoFSO.CreateDirectory(DornenoFSO.GetDirectoryName(versionFile));
                            if (DornenoFso.FileExists(targetFile))
                                DornenoGlobal.SendCallToCreateVersionFile(targetFile, versionFile, true, false, Application);
                        }
                        if (versionFile.Length > 0)
                            versionFile = blob.GetFileVersionName(DornenoFSO.GetDirectoryName(versionFile), fileName);
                        if (versionFile.Length > 0)
                            DornenoGlobal.SendCallToCreateVersionFile(checkedOutFile, versionFile, true, false, Application);
                    }
                    // The copy overwrites the target only when it is missing or differs in length
                    // or last write time, so an unchanged check-out leaves the target untouched.
                    if (!DornenoFso.FileExists(targetFile) || DornenoFso.FileLength(checkedOutFile) != DornenoFso.FileLength(targetFile) || DornenoFso.GetLastWriteTime(checkedOutFile) != DornenoFso.GetLastWriteTime(targetFile))
                    {
                        DornenoFso.CopyFile(checkedOutFile, targetFile, true);
                        // When BOL8 is set it is cleared and committed with math macros disabled,
                        // and a PDF conversion is then requested for the blob under the current
                        // user name.
                        if (DornenoGlobal.ConvertNullToBool(blobItem.ItemDataRow["BOL8"]))
                        {
                            blobItem.ItemDataRow["BOL8"] = "0";
                            blobItem.DisableMathMacros = true;
                            blobItem.DisableUpdateLinkedMathMacros = true;
                            blobItem.Commit();
                            DornenoGlobal.SendCallToConvertToPdf(Application, blobItem.ItemKey, string.Empty, Application.User.UserName, false, false, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Copies each file into a subfolder named after the current user beside the original, or
        /// calls the database blob's CheckOut when database file storage is on. An empty data set
        /// is ignored.
        /// </summary>
        private void CheckOutFiles(DataSet dsFiles)
        {
            try
            {
                if (dsFiles.Tables.Count == 0 || dsFiles.Tables[0].Rows.Count == 0)
                    return;
                foreach (DataRow fileRow in dsFiles.Tables[0].Rows)
                {
                    if (DornenoGlobal.ConvertNullAndTrim(fileRow["TEXT8"]).Length > 0)
                        continue;
                    if (Application.Config.DatabaseFileStorageEnabled)
                    {
                        IGaltaNiaBlob blob = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(fileRow["ITEM_KEY"].ToString(), Application, "BLOB") as IGaltaNiaBlob;
                        // Every returned status is logged: AlreadyCheckedOut and Failed get their
                        // own messages and any other value gets the generic one. No status stops
                        // the loop.
                        Dorneno.DornenoDBFileStorage.Interfaces.CheckInOutStatus status = blob.DatabaseBlob.CheckOut();
                        object primaryKey = ((Dorneno.DornenoDBFileStorage.Interfaces.IDbFileStorageFileStorage)blob.DatabaseBlob).PrimaryKey;
                        if (status == Dorneno.DornenoDBFileStorage.Interfaces.CheckInOutStatus.AlreadyCheckedOut)
                            Trace.WriteLine("Checking out file " + primaryKey?.ToString() + " was skipped. File was already checked out.");
                        else if (status == Dorneno.DornenoDBFileStorage.Interfaces.CheckInOutStatus.Failed)
                            Trace.WriteLine("Checking out file " + primaryKey?.ToString() + " has failed for an unknown reason. Please look into the log files of DornenoDBFileStorage.");
                        else
                            Trace.WriteLine("Checking out file " + primaryKey?.ToString() + " returned an unexpected value: " + status.ToString());
                    }
                    else
                    {
                        string fileName = DornenoGlobal.ConvertNullAndTrim(fileRow["SUBJECT2"]);
                        string folder = DornenoGlobal.AssemblePath(Application.Config.DocRoot, DornenoGlobal.ConvertNullAndTrim(fileRow["SUBJECT1"]));
                        string userFolder = DornenoGlobal.AssemblePath(folder, Application.User.UserName);
                        // The user subfolder is created before copying. A missing source is logged
                        // and the loop moves on to the next row.
                        DornenoFso.CreateDirectory(userFolder);
                        string sourceFile = DornenoGlobal.AssemblePath(folder, fileName);
                        // CopyFile is called here without the overwrite argument that CheckInFiles
                        // passes.
                        if (DornenoFso.FileExists(sourceFile))
                            DornenoFso.CopyFile(sourceFile, DornenoGlobal.AssemblePath(userFolder, fileName));
                        else
                            Trace.WriteLine(string.Format("Could not check out file [{0}] - file not found", sourceFile));
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Sets the item's return date when bReset is false and clears it when bReset is true, and
        /// does the same for the FOLDERCHECKOUT app status of a folder. Returns whether the form
        /// has a check-in date field, not whether a value was written.
        /// </summary>
        public bool SetCheckInDate(bool bReset)
        {
            string dateField = GetCheckInDateField();
            bool hasDateField = dateField.Length > 0;
            try
            {
                if (bReset)
                {
                    if (hasDateField)
                    {
                        ItemDataRow[dateField] = DBNull.Value;
                        Commit();
                    }
                    // For folders, the FOLDERCHECKOUT status keyed by ItemKey is removed, passing
                    // the current CheckedOutBy value.
                    if (string.Compare(ItemType, "FOLDER") == 0)
                        m_App.User.DeleteAppStatus("FOLDERCHECKOUT", 1, ItemKey, CheckedOutBy);
                }
                else
                {
                    if (hasDateField)
                    {
                        int days = 0;
                        // The parent's NUM3 field overrides the configured period. Example: NUM3
                        // "14" gives today plus 14 days. An empty or zero NUM3 falls back to
                        // DocumentCheckOutDays, and when that is not positive no date is written.
                        string folderDays = Application.Item.QueryField("NUM3", ParentItem);
                        if (folderDays.Length > 0)
                            days = (int)DornenoGlobal.ConvertStrToNum(folderDays);
                        if (days == 0)
                            days = Application.Config.DocumentCheckOutDays;
                        if (days > 0)
                        {
                            DateTime returnDate = DateTime.Today.AddDays(days);
                            ItemDataRow[dateField] = DornenoGlobal.Parse(dateField, returnDate);
                            Commit();
                        }
                    }
                    // A folder records the current timestamp string as its FOLDERCHECKOUT app
                    // status.
                    if (string.Compare(ItemType, "FOLDER") == 0)
                        m_App.User.SetAppStatus("FOLDERCHECKOUT", 1, ItemKey, DornenoGlobal.TimestampString());
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return hasDateField;
        }

        /// <summary>
        /// Finds the first date-type form field whose default is the %DATE_CHECKIN% macro, compared
        /// after trimming and upper-casing. Returns its name, or an empty string when no field
        /// qualifies.
        /// </summary>
        public string GetCheckInDateField()
        {
            string dateField = string.Empty;
            try
            {
                foreach (DornenoField field in FormFields)
                {
                    if (field.DefaultIsMacro && string.Compare(field.DefaultValue.ToUpper().Trim(), "%DATE_CHECKIN%") == 0 && field.FieldType == App.FieldType.FIELD_TYPE_DATE)
                    {
                        dateField = field.Field;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return dateField;
        }

		/// <summary>
		/// Serializes the whole item DataSet to XML, fetching the data first if needed; while the
		/// stored string is non-empty, later reads return it.
		/// </summary>
		public string ItemXml
        {
            get
            {
                if (m_sItemXml.Length == 0)
                {
                    if (m_dsItem == null)
                        FetchItemData();
                    StringWriter stringWriter = new StringWriter();
                    m_dsItem.WriteXml(stringWriter);
                    m_sItemXml = stringWriter.ToString();
                }
                return m_sItemXml;
            }
        }
        public DataRow ItemDataRow
        {
            get
            {
                // Sets how many columns the row must have; with the ORM feature one fewer is
                // required. Example: ItemFieldsCount 40 with ORM on means a row with fewer than 39
                // columns is reloaded.
                int fieldsCount = m_App.Item.ItemFieldsCount - (m_App.Config.FeatureEnabled(Feature.Orm, null) ? 1 : 0);
                if (m_drItem == null || m_drItem.Table.Columns.Count < fieldsCount)
                {
                    // Cleared first because FetchItemData queries only when m_drItem is null. If
                    // the fetch finds no row, null is returned.
                    m_drItem = null;
                    FetchItemData();
                }
                return m_drItem;
            }
        }
        /// <summary>
        /// Created on first read through the pluggable-object factory, which calls Init with this
        /// item; the setter can replace it.
        /// </summary>
        public Dorneno.GaltaNia.IGaltaNiaXml Xml
        {
            get
            {
                if (m_Xml == null)
                    m_Xml = (IGaltaNiaXml)DornenoObjectManager.InstantiatePluggableObject(typeof(IGaltaNiaXml), "Init", new object[1]
                    {
            this
                    });
                return m_Xml;
            }
            set
            {
                m_Xml = value;
            }
        }
        /// <summary>
        /// Returns null for an item that does not exist. Otherwise it builds the list profile when
        /// none is held or its key differs from m_sItemProfileKey, and it updates the table-level
        /// fields whenever TableLevel has changed.
        /// </summary>
        public virtual DornenoProfile ListFields
        {
            get
            {
                if (!Exists)
                    return null;
                if (m_ListFields == null || string.Compare(m_ListFields.ProfileKey, m_sItemProfileKey) != 0)
                {
                    string sProfileKey = string.Empty;
                    // A parent key starting with AB_NOTIF_ selects NOTIFICATIONFOLDERDEF, and
                    // WORKFLOWLINKINSTANCE items take their type's default profile. Every other
                    // item uses ItemProfileKey.
                    string parentKey = DisplayContext["ParentKey"] as string;
                    if (parentKey != null && parentKey.StartsWith("AB_NOTIF_"))
                        sProfileKey = "NOTIFICATIONFOLDERDEF";
                    else if (ItemType != null && string.Compare(ItemType, "WORKFLOWLINKINSTANCE") == 0)
                        sProfileKey = DornenoProfile.GetDefaultProfileByType(ItemType);
                    else
                        sProfileKey = ItemProfileKey;
                    m_ListFields = new DornenoProfile(Application, sProfileKey, DornenoProfile.ProfileType.List);
                    m_ListFields.SetMainItem(this);
                    m_ListFields.AddBookFieldsInList = AddBookFields;
                    m_ListFields.Load();
                }
                if (TableLevel != m_ListFields.TableLevel)
                    m_ListFields.UpdateTableLevelFields(TableLevel, ItemDataRow);
                return m_ListFields;
            }
        }
        /// <summary>
        /// ITEM_DELETED is cached as a string, and any non-empty value means deleted. An empty
        /// value is not cached, so the row is read again on each call; with no row the answer is
        /// false.
        /// </summary>
        public bool IsDeleted
        {
            get
            {
                try
                {
                    if (m_sDeleted.Length == 0)
                    {
                        if (ItemDataRow != null)
                            m_sDeleted = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEM_DELETED"]);
                        else
                            return false;
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                }
                return m_sDeleted.Length > 0;
            }
        }
        public bool IsArchived
        {
            get
            {
                // Only a row that has an ARCHIVED column can report true.
                if (ItemDataRow != null && ItemDataRow.Table.Columns.Contains("ARCHIVED"))
                    return DornenoGlobal.ConvertNullToBool(this.ItemDataRow["ARCHIVED"]);
                return false;
            }
        }
        /// <summary>
        /// Returns DEFAULT_TIMESTAMP when there is no row or the item does not exist. A missing
        /// ITEM_TIMESTAMP is generated and stored through SetTimestamp before it is returned.
        /// </summary>
        public virtual string Timestamp
        {
            get
            {
                if (ItemDataRow == null || !Exists)
                    return DornenoDate.DEFAULT_TIMESTAMP;
                string sTimestamp = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEM_TIMESTAMP"]);
                if (sTimestamp.Length == 0)
                {
                    sTimestamp = DornenoGlobal.TimestampString();
                    SetTimestamp(sTimestamp);
                }
                // Normalized to exactly 14 characters: a 10-character value gets four zeros
                // appended, and a longer one is cut to its first 14.
                return (sTimestamp + "00000000000000").Substring(0, 14);
            }
        }
        /// <summary>
        /// Loads the item row into m_dsItem and m_drItem and returns true only when this call
        /// loaded a row. Without an ItemKey both are cleared. When a row is already present nothing
        /// is queried and false is returned.
        /// </summary>
        protected virtual bool FetchItemData()
        {
            try
            {
                if (ItemKey == null || ItemKey.Length == 0)
                {
                    m_dsItem = null;
                    m_drItem = null;
                }
                else if (m_drItem == null)
                {
                    m_dsItem = new DataSet("ITEM");
                    if (m_App.Config.FeatureEnabled(Feature.Orm, null))
                        FetchItemDataUsingOrm(m_dsItem);
                    else
                        FetchItemDataUsingSql(m_dsItem);
                    // Only a found row increments the SQL-query performance counter and clears
                    // m_htPreviousMultiLevelTableValues; when no row is found, m_drItem stays
                    // null.
                    if (m_dsItem.Tables.Count > 0 && m_dsItem.Tables[0].Rows.Count > 0)
                    {
                        m_App.Performance.IncrementPerformanceCounter(DornenoPerformanceCounterType.AmountSqlQueriesDatabase);
                        m_drItem = m_dsItem.Tables[0].Rows[0];
                        m_htPreviousMultiLevelTableValues = null;
                        return true;
                    }
                    m_drItem = null;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return false;
        }
        /// <summary>
        /// True only for a CONTACT item whose display context carries WindowName, MainItemKey and a
        /// MainItemIsParent flag set to true. The ORM fetch uses this method, and the SQL fetch
        /// tests the same condition inline.
        /// </summary>
        private bool MainItemIsParent()
        {
            if (DisplayContext["WindowName"] != null && DisplayContext["MainItemKey"] != null && (DisplayContext["MainItemIsParent"] != null && string.Compare(ItemType, "CONTACT", true) == 0))
                return (bool)DisplayContext["MainItemIsParent"];
            return false;
        }
		private void FetchItemDataUsingOrm(DataSet ds)
		{
			try
			{
				DataTable itemTable = ds.Tables.Add("ITEM");

				// Workflow link instances and activities under an AB_ parent take IT_SEQUENCE from
				// their CONTAINER relation.
				bool isWorkflowLinkInstance = m_sItemType != null && "|WORKFLOWLINKINSTANCE|ACTIVITY|".IndexOf("|" + m_sItemType + "|") >= 0 && m_sParentItem.StartsWith("AB_");
				bool mainItemIsParent = MainItemIsParent();

				DornenoDoc.Orm.Model.Item itemOrm = m_App.DataConn.Orm.Item.GetById(ItemKey, false, false);
				if (isWorkflowLinkInstance)
				{
					// FirstOrDefault yields 0 when no undeleted relation exists, so the item then
					// gets sequence 0.
					int seqNr = m_App.DataConn.Orm.ItemRel
						.Query(rel => rel.ParentKey == m_sParentItem && rel.ParentType == "CONTAINER" && rel.ChildKey == ItemKey && rel.ItemRelDeleted == null)
						.Select(rel => rel.Sequence)
						.FirstOrDefault();

					itemOrm = JoinItemRelSequence(itemOrm, seqNr);
				}
				else if (mainItemIsParent)
				{
					// For a contact shown under its main item, the sequence comes from the
					// relation to that main item, matched by its key and its looked-up type.
					string parentKey = (string)DisplayContext["MainItemKey"];
					string parentType = Application.Item.GetItemType(parentKey);
					int seqNr = m_App.DataConn.Orm.ItemRel
						.Query(rel => rel.ParentKey == parentKey && rel.ParentType == parentType && rel.ChildKey == ItemKey && rel.ItemRelDeleted == null)
						.Select(rel => rel.Sequence)
						.FirstOrDefault();

					itemOrm = JoinItemRelSequence(itemOrm, seqNr);
				}
				// With no item found the table stays empty, so FetchItemData sees no rows and
				// leaves m_drItem null.
				if (itemOrm == null)
				{
					Trace.WriteLine(string.Format("Unable to query {0} WorkflowInstance: {1} MainItemIsParent: {2}", ItemKey, isWorkflowLinkInstance, mainItemIsParent), "ERROR");
					return;
				}

				DataRow itemRow = m_App.DataConn.Orm.EntityConverter.ToDataRow(itemOrm, itemTable);
				itemTable.Rows.Add(itemRow);
				// AcceptChanges marks the converted row as unchanged, just as a row filled from
				// the database would be.
				itemTable.AcceptChanges();
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}

		/// <summary>
		/// Changes and returns the same entity, so the sequence set here becomes IT_SEQUENCE in the
		/// converted row.
		/// </summary>
		private DornenoDoc.Orm.Model.Item JoinItemRelSequence(DornenoDoc.Orm.Model.Item i, int iSequence)
		{
			// ITEMREL.SEQUENCE is named IT_SEQUENCE
			i.Sequence = iSequence;
			return i;
		}

		private void FetchItemDataUsingSql(DataSet ds)
		{
			try
			{
				Dorneno.DornenoApp.Db.CommandParameterCollection sqlCmdParams = new Dorneno.DornenoApp.Db.CommandParameterCollection();
				string strSQL = "SELECT " + m_App.Item.ItemFields + " FROM ITEM WHERE";
				m_App.DataConn.AddParamToSqlStatement(ref strSQL, ref sqlCmdParams, "ITEM_KEY", string.Empty, "ITEM", ItemKey, Dorneno.DornenoApp.Db.DbDataType.Unicode);
				Dorneno.DornenoApp.Db.Index iIndexHint = Dorneno.DornenoApp.Db.Index.NONE;
				string sTableAlias = string.Empty;

				if (m_sItemType != null && "|WORKFLOWLINKINSTANCE|ACTIVITY|".IndexOf("|" + m_sItemType + "|") >= 0 && m_sParentItem.StartsWith("AB_"))
				{
					// Does in SQL what the ORM path does: IT_SEQUENCE is replaced by the
					// relation's SEQUENCE, and ITEMREL R is joined on CHILD_KEY. The join is
					// limited to CONTAINER relations of the parent and to undeleted rows, with an
					// index hint and the alias R.
					strSQL = strSQL.Replace("IT_SEQUENCE", "R.SEQUENCE AS IT_SEQUENCE");
					strSQL = strSQL.Replace(" FROM ITEM WHERE ", " FROM ITEM, ITEMREL R WHERE ") + " AND R.CHILD_KEY=ITEM_KEY AND R.PARENT_TYPE='CONTAINER'";
					m_App.DataConn.AddParamToSqlStatement(ref strSQL, ref sqlCmdParams, Dorneno.DornenoApp.Db.SqlOp.EqualsAnd, "PARENT_KEY", "R", "ITEMREL", m_sParentItem, Dorneno.DornenoApp.Db.DbDataType.Unicode);
					strSQL += " AND R.ITEMREL_DELETED IS NULL";
					iIndexHint = Dorneno.DornenoApp.Db.Index.IX_I_CHILD_KEY_PARENT_KEY_RELTYPE_KEY;
					sTableAlias = "R";
				}
				// Tests the same condition as MainItemIsParent and joins the relation to the main
				// item by parent type and key.
				if (DisplayContext["WindowName"] != null && DisplayContext["MainItemKey"] != null && (DisplayContext["MainItemIsParent"] != null && string.Compare(ItemType, "CONTACT", true) == 0) && (bool)DisplayContext["MainItemIsParent"])
				{
					string key = (string)DisplayContext["MainItemKey"];
					string itemType = Application.Item.GetItemType(key);
					strSQL = strSQL.Replace("IT_SEQUENCE", "R.SEQUENCE AS IT_SEQUENCE");
					strSQL = strSQL.Replace(" FROM ITEM WHERE ", " FROM ITEM, ITEMREL R WHERE ") + " AND R.CHILD_KEY=ITEM_KEY";
					m_App.DataConn.AddParamToSqlStatement(ref strSQL, ref sqlCmdParams, Dorneno.DornenoApp.Db.SqlOp.EqualsAnd, "PARENT_TYPE", "R", "ITEMREL", itemType, Dorneno.DornenoApp.Db.DbDataType.Unicode);
					m_App.DataConn.AddParamToSqlStatement(ref strSQL, ref sqlCmdParams, Dorneno.DornenoApp.Db.SqlOp.EqualsAnd, "PARENT_KEY", "R", "ITEMREL", key, Dorneno.DornenoApp.Db.DbDataType.Unicode);
					strSQL += " AND R.ITEMREL_DELETED IS NULL";
					iIndexHint = Dorneno.DornenoApp.Db.Index.IX_I_CHILD_KEY_PARENT_KEY_RELTYPE_KEY;
					sTableAlias = "R";
				}


				// Runs the assembled statement into the ITEM table of ds and marks it for the
				// statement cache.
				m_App.DataConn.SqlQuery(ds, "ITEM", new SqlCommandParam
				{
					Sql = strSQL,
					IndexHint = iIndexHint,
					TableAlias = sTableAlias,
					CmdParams = sqlCmdParams,
					AddStatementToCache = true
				});
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}
        /// <summary>
        /// Created on first read for this item and the current user, then reused.
        /// </summary>
        public virtual DornenoRights Rights
        {
            get
            {
                if (m_Rights == null)
                    m_Rights = new DornenoRights(m_App, this, m_App.User);
                return m_Rights;
            }
        }
        public string OrderByItemRelExtensionField
        {
            get
            {
                return m_sOrderByItemRelExtensionField;
            }
            set
            {
                m_sOrderByItemRelExtensionField = value;
            }
        }
        public virtual bool UseStrictFilterCondition
        {
            get
            {
                // Strict filtering applies only to item types listed in MainItemTypes, and then it
                // follows the parent's BOL4 flag.
                if (Application.MainItemTypes.IndexOf("|" + ItemType + "|") >= 0)
                {
                    object oStrictFilter = this.Application.Item.QueryField("BOL4", ParentItem);
                    if (DornenoGlobal.ConvertNullToBool(oStrictFilter))
                        return true;
                }
                return false;
            }
        }
        public Dorneno.GaltaNia.IGaltaNiaDisplayContext DisplayContext
        {
            get
            {
                // Created empty on first access, so this getter always returns an object.
                if (m_dcDisplayContext == null)
                    m_dcDisplayContext = new OGaltaNiaDisplayContext();
                return m_dcDisplayContext;
            }
        }
        public string RefCopySkipItemTypes
        {
            get
            {
                return m_sRefCopySkipItemTypes;
            }
            set
            {
                m_sRefCopySkipItemTypes = value.Trim();
            }
        }
        public bool AddBookFields
        {
            get
            {
                return m_bAddBookFields;
            }
            set
            {
                m_bAddBookFields = value;
            }
        }
        public Dorneno.DornenoApp.Item.ProgressChanged onLinkItemProgressChanged
        {
            get
            {
                return m_evtOnLinkItemProgressChanged;
            }
            set
            {
                m_evtOnLinkItemProgressChanged = value;
            }
        }
        public string ExternalIdentifier
        {
            get
            {
                // While the identifier is empty, every read parses IT_EXTID again.
                if (m_sExternalIdentifier.Length == 0)
                    GetExternalIdentifier();
                return m_sExternalIdentifier;
            }
            set
            {
                m_sExternalIdentifier = value;
            }
        }
        public string ExternalIdentifierType
        {
            get
            {
                if (m_sExternalIdentifierType.Length > 0)
                    return m_sExternalIdentifierType;
                GetExternalIdentifier();
                return m_sExternalIdentifierType;
            }
            set
            {
                m_sExternalIdentifierType = value;
            }
        }
        /// <summary>
        /// Splits IT_EXTID at its first underscore into type and identifier. Example: ABC_12_3
        /// gives type ABC and identifier 12_3. Nothing is set when the column is not configured,
        /// there is no row, or the value has no underscore.
        /// </summary>
        private void GetExternalIdentifier()
        {
            try
            {
                if (ItemDataRow == null || !m_App.Config.ExternalIdColumnExists)
                    return;
                string sExtId = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["IT_EXTID"]);
                int iUnderscore = sExtId.IndexOf("_");
                if (iUnderscore <= -1)
                    return;
                // Assigned through the property setters, which fill both backing fields.
                ExternalIdentifier = sExtId.Substring(iUnderscore + 1);
                ExternalIdentifierType = sExtId.Substring(0, iUnderscore);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }
    }
}
