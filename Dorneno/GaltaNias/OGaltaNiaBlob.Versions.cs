using Dorneno.DornenoDoc;
using Dorneno.DornenoDoc.Orm.Model;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDBFileStorage.Interfaces;
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Dorneno.GaltaNia;
using Dorneno.KCS.Client;

namespace Dorneno.GaltaNias {
	public partial class OGaltaNiaBlob : OGaltaNia, IGaltaNiaBlob {

		#region Update method

		/// <summary>
		/// Update document from local file
		/// </summary>
		/// <param name="sFileOnClient">full path to SourceFile on client</param>
		/// <param name="bCreateNewVersion">make backupcopy of old file</param>
		private bool UpdateInternal(string sFileOnClient, bool bCreateNewVersion, bool bCompressed, bool bIndexContents)
		{
			bool bSucceeded = true;
			bool bCreated = false;
			string sDir = string.Empty;
			string tmpExtractFile;

			if(Application.Config.DatabaseFileStorageEnabled)
			{
				tmpExtractFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			}
			else
			{
				tmpExtractFile = OriginalPath;
			}

			IDbFileStorageFileVersion oDatabaseBinaryFileVersion = null;

			try
			{
				bool bMayUpdate = false;
				long lOldFileSize = -1;
				string sOldPath = GetFileName();

				if (Application.Config.DatabaseFileStorageEnabled)
				{
					oDatabaseBinaryFileVersion = DatabaseBlob.CurrentFileVersion;
					lOldFileSize = oDatabaseBinaryFileVersion.DefaultFileRepresentation.DBinary.FileSize;
					bMayUpdate = true; // always allow overwrite database version
				}
				else
				{
					//determine directory to use
					if (IsTemplate ||
						IsXSDSchema)
					{
						sDir = Application.Config.DotRoot;
					}
					else
					{
						sDir = Application.Config.DocRoot;
					}

					//  Is the document own dir created on this :DOCROOT?
					if (DornenoGlobal.CheckFilePath(sDir))
					{
						lOldFileSize = DornenoFSO.FileLength(sOldPath);

						if (DornenoGlobal.CheckFilePath(DornenoFSO.GetDirectoryName(sOldPath)))
						{
							bMayUpdate = true;
						}
						else
						{
							Trace.WriteLine("ShortPath of current document book can't be created");
						}
					}
					else
					{
						Trace.WriteLine(string.Concat("DocRoot/DotRoot can't be created: ", sDir));
					}
				}

				//file could be created or checked if it's a 'new' document and allowed dir
				if (bMayUpdate)
				{
					bool bSucceeded_ODatabaseBinaryFileExists = false;
					string sSourceFile = bCompressed ? tmpExtractFile : sFileOnClient;

					bool bCheckedOut = (GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(ParentItem, Application, null).CheckedOutBy.Length > 0);
					
					// Content is copied only when the client path differs from the stored path;
					// updating from the stored file itself goes straight to versioning and
					// metadata.
					if (string.Compare(sOldPath, sFileOnClient) != 0)
					{
						//extract file to new location if compressed!
						// only if file newly created or replaced. (so not version file)
						try
						{
							bSucceeded = bSucceeded && this.FileTypeIsAllowed(sSourceFile);

							if (bSucceeded && bCompressed)
							{
								// The appended ".extract" marks the extracted copy as temporary so
								// the cleanup after the copy step deletes it.
								sSourceFile += ".extract";
								if (!DornenoGlobal.ExtractFile(sFileOnClient, sSourceFile))
								{
									bSucceeded = false;
								}
							}
							
							// Create DailyUsage check.
							if (Application.Config.MeasureDiskUsage)
							{
								// Allowed to update (create new version)
								bSucceeded = bSucceeded && Application.DailyUsage.IsUsageAllowed(DornenoDailyUsage.UsageAction.ChangeBlob, lOldFileSize, DornenoFSO.FileLength(sSourceFile));
							}

							if (bSucceeded)
							{
								long lNewFileSize = -1;

								if (Application.Config.DatabaseFileStorageEnabled)
								{
									// A size of -1 is the marker for a current database version
									// that has no binary yet; only then is the content read in
									// here, otherwise it is written in the versioning step below.
									if (lOldFileSize == -1)
									{
										if (!bCreateNewVersion)
										{
											bSucceeded_ODatabaseBinaryFileExists = oDatabaseBinaryFileVersion.DefaultFileRepresentation.DBinary.ReadFromDisk(sSourceFile);
										}
										if (bCheckedOut)
										{
											if (!DatabaseBlob.IsCheckedOut)
											{
												DatabaseBlob.CheckOut();
											}
											else if (DatabaseBlob.CheckedOutFileVersion.DefaultFileRepresentation.DBinary.FileSize == -1)
											{
												DatabaseBlob.CheckedOutFileVersion.DefaultFileRepresentation.DBinary.ReadFromDisk(sSourceFile);
											}
										}
									}
									lNewFileSize = DatabaseBlob.CurrentFileVersion.DefaultFileRepresentation.DBinary.FileSize;
								}
								else
								{
									// OriginalPath is filled only the first time, so it keeps the
									// first uploaded content while later updates replace only the
									// current file.
									if (!DornenoFSO.FileExists(OriginalPath))
									{
										// copy file to original location 
										DornenoFSO.CopyFile(sSourceFile, OriginalPath);
									}

									// Refuses to replace a non-empty stored file with an empty or
									// missing source, so an interrupted upload cannot wipe out the
									// document.
									if (DornenoFSO.FileLength(sOldPath) > 0 && DornenoFSO.FileLength(sSourceFile) <= 0)
									{	// check if content is a living file (we do not want to overwrite the main file)
										Trace.WriteLine("Attempt to overwrite server file with empty file: " + sOldPath, "WARNING");
										bSucceeded = false;
										bCreated = true;
									}
									else
									{
										// copy new file to current location
										DornenoFSO.CopyFile(sSourceFile, sOldPath);

										lNewFileSize = DornenoFSO.FileLength(OriginalPath);

										bSucceeded_ODatabaseBinaryFileExists = DornenoFSO.FileExists(OriginalPath);
										bCreated = DornenoFSO.FileExists(sOldPath);

										// Create DailyUsage get for filesize of updated file.
										if (Application.Config.MeasureDiskUsage)
										{
											Application.DailyUsage.UpdateDailyUsage(DornenoDailyUsage.UsageAction.ChangeBlob, lOldFileSize, lNewFileSize);
										}

										bCreated = bSucceeded_ODatabaseBinaryFileExists | bCreated;
									}
								}

							}
						}
						catch(Exception err)
						{
							Trace.WriteLine(err);
							bSucceeded = false;
						}
					}

					if (bSucceeded) 
					{
						bool bVersionAllowed = Application.Config.UseVersionManagement &&
								   DornenoGlobal.ConvertNullToBool(ItemDataRow["BOL9"]);

						if (Application.Config.DatabaseFileStorageEnabled)
						{
							// Writes the content into the database when the earlier step did not
							// store it, or when a new version is requested; a checked-out blob
							// always receives it in its checked-out version.
							if (!bSucceeded_ODatabaseBinaryFileExists || bCreateNewVersion)
							{
								IDbFileStorageFileVersion oDatabaseBinaryFileVersionLatest = null;

								if (DatabaseBlob.IsCheckedOut)
								{
									oDatabaseBinaryFileVersionLatest = DatabaseBlob.CheckedOutFileVersion; // het hele DBlob object is zelf door een check-out opgevraagd
								}
								else if (bVersionAllowed && bCreateNewVersion)
								{
									oDatabaseBinaryFileVersionLatest = DatabaseBlob.CreateAndAddFileVersion();
								}
								else
								{
									oDatabaseBinaryFileVersionLatest = DatabaseBlob.CurrentFileVersion;
								}

								if (oDatabaseBinaryFileVersionLatest != null && oDatabaseBinaryFileVersionLatest.DefaultFileRepresentation.DBinary.ReadFromDisk(sSourceFile))
								{
									OldHash = oDatabaseBinaryFileVersionLatest.DefaultFileRepresentation.DBinary.Hash;
								}
							}
						}
						else
						{
							// make a copy of the file before update it!
							if (!bCheckedOut && bVersionAllowed && bCreateNewVersion)
							{
								string sVersionFile = GetFileVersionName();
								if (sVersionFile.Length > 0)
								{
									// create version file, even if there are not allowed file types
									DornenoGlobal.SendCallToCreateVersionFile(sFileOnClient, sVersionFile, bCompressed, string.Compare(sFileOnClient, sOldPath, true) != 0, Application);
									string sOldHash = new DornenoDoc.FileHash(this).GetHash(false);
									if (sOldHash.Length > 0)
									{
										OldHash = sOldHash;
									}
								}
							}
						}
					}

					if (bCompressed)
					{
						if (tmpExtractFile.EndsWith(".extract"))
						{
							DornenoFSO.DeleteFile(tmpExtractFile);
						}
						if (sSourceFile.EndsWith(".extract"))
						{
							DornenoFSO.DeleteFile(sSourceFile);
						}
					}

					// When the update fails and no file was produced, the item record is removed
					// so no entry is left pointing at missing content.
					if (!bSucceeded && !bCreated)
					{
						DeleteItem();
					}

					if (bSucceeded)
					{
						// Trigger before save contents.
						Application.ItemEvent("UPLOAD", this);

						// Create and save MemoField only if indexing is on.
						if (bIndexContents && Application.Config.FullTextDirectUpdate)
						{
							IndexContentsInMemoField();
						}

						// Save information about blob into ITEM.
						UpdateBlobMetaData();

						// Nothing is persisted before this commit; a failure earlier in the method
						// returns false without committing.
						Commit();

						if (Application.AppId.StartsWith("CONNECT-"))
						{
							string sActionCategory = string.Empty;
							string sTriggerProfile = string.Empty;
							string sDossierTypeName = string.Empty;
							int nDossierTypeID = 0;
							
							DornenoDoc.DornenoDC.GetFileInfoFromBlobKey(ItemKey, Application, out sActionCategory, out sTriggerProfile, out sDossierTypeName, out nDossierTypeID);			
							Application.Audit.Data.AddModifyFileAudit(sActionCategory, "MODIFY", ItemKey, ParentItem);
						}
					}
					return bSucceeded;
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
			}
			// Also reached when neither the document root nor the document directory could be
			// created, so no update is tried.
			return false;
		}

		/// <summary>
		/// Update document from local file
		/// </summary>
		/// <param name="sFileOnClient">full path to SourceFile on client</param>
		/// <param name="bCreateNewVersion">make backupcopy of old file</param>
		public bool Update(string sFileOnClient, bool bCreateNewVersion)
		{
			return UpdateInternal(sFileOnClient, bCreateNewVersion, false, true);
		}

		#endregion

		#region FileVersionDataSet method
		public DataSet GetFileVersionDataSet() {
			DataRelation relVersions;

			return GetFileVersionDataSet(out relVersions);
		}

		public DataSet GetFileVersionDataSet(out DataRelation drVersionToRepresentations) {

			// A symbolic blob lists the versions of its target.
			if (this.IsSymbolicBlob && this.TargetBlob != null) {
				return this.TargetBlob.GetFileVersionDataSet(out drVersionToRepresentations);
			}
			
			DataSet dsVersionsAndRepresentations = new DataSet("FileVersionWithRepresentations");
			// Constraints are off so that rows whose key parts are null, such as a missing
			// VersionMinor, do not throw when they are added.
			dsVersionsAndRepresentations.EnforceConstraints = false;

			// Add FileVersion and FileRepresentation variable
			DataTable dtVersions = CreateFileVersionTable();
			dsVersionsAndRepresentations.Tables.Add(dtVersions);
			DataTable dtFileRepresentations = CreateFileRepresentationTable();
			dsVersionsAndRepresentations.Tables.Add(dtFileRepresentations);

			// Create FileRepresentation and FileVersion variable relationship
			drVersionToRepresentations = dsVersionsAndRepresentations.Relations.Add("FV_one_to_many_FR",
																					dtVersions.PrimaryKey,
																					dtFileRepresentations.PrimaryKey);
			try
			{
				// Find file version display name in resource.
				string sVersionDisplayNameFormat = Application.LoadString("FILEVERSION_DISPLAY_FORMAT");

				if (Application.Config.DatabaseFileStorageEnabled)
				{
					// Update datarows from Database.
					UpdateVersionsAndRepresentationsDataSet(dsVersionsAndRepresentations);
				}
				else
				{
					// Trivial fileversion management.
					string sLocalPath = LocalPath;
					string sRoot = System.IO.Path.GetFileNameWithoutExtension(sLocalPath);
					string sExtension = System.IO.Path.GetExtension(sLocalPath);

					int nVersionMajor = 0;
					DataRow drDefaultFile = dtVersions.NewRow();

					// ItemDataRow is not reloaded, so value may be outdated!
					if (Application.Config.UseVersionManagement && this.UseVersionManagement &&
						string.Compare(Application.AppId, "DORNENOSERVICEBUS", true) != 0)
					{
						nVersionMajor = 1;
					}
					string sUserName = string.Empty;

					DateTime lastModified = DornenoFSO.GetLastWriteTime(sLocalPath);

					// Fill default FileVersion and FileRepresentation after strings are setted
					drDefaultFile["VersionMajor"] = nVersionMajor;
					drDefaultFile["LastModified"] = lastModified;
					drDefaultFile["UserName"] = sUserName;
					drDefaultFile["DisplayValue"] = System.IO.Path.GetFileName(sLocalPath);
					drDefaultFile["FilePath"] = sLocalPath;

					dtVersions.Rows.Add(drDefaultFile);

					// Fill default FileRepresentation
					DataRow drFileRepresentation = dtFileRepresentations.NewRow();

					drFileRepresentation["VersionMajor"] = nVersionMajor;
					drFileRepresentation["LastModified"] = lastModified;
					drFileRepresentation["Extension"] = sExtension;
					drFileRepresentation["FileSize"] = DornenoFSO.FileLength(sLocalPath);

					dtFileRepresentations.Rows.Add(drFileRepresentation);

					// Find other versions including eventual symbolic version directory
					string sVersionPath = GetDirectory(false);
					string sVersionAlternativePath = string.Empty;	// Used in MultiDocument (DOCUMENTTEMPLATE)
					bool bExistAlternativeVersionDir = false;
					bool bExistVersionDir = false;

					if (Application.Config.UseVersionManagement)
					{
						// DOCUMENTTEMPLATE items also keep versions in a subfolder named after
						// IT_SEQUENCE, and those files are merged with the regular ones.
						if (0 == string.Compare(ParentItem, "DOCUMENTTEMPLATE", true))
						{
							// In DOCUMENTTEMPLATE Revision is SequenceNumber (EG: 1, 2, etc).
							sVersionAlternativePath = DornenoGlobal.AssemblePath(sVersionPath, DornenoGlobal.ConvertNullAndTrim(ItemDataRow["IT_SEQUENCE"]));

							if (sVersionAlternativePath.Length > 0 && System.IO.DornenoFso.DirectoryExists(sVersionAlternativePath))
							{
								bExistAlternativeVersionDir = true;
							}
						}
						// Retrieve document version folder from link to version.
						sVersionPath = GetVersionDirectory(sVersionPath);
					}

					if (sVersionPath.Length > 0 && System.IO.DornenoFso.DirectoryExists(sVersionPath))
					{
						bExistVersionDir = true;
					}

					// Retrieve versions (if exists directory)
					if (bExistVersionDir || bExistAlternativeVersionDir)
					{
						string[] arrVersionFiles = new string[0];

						if (bExistVersionDir)
							arrVersionFiles = DornenoFSO.GetFiles(sVersionPath, sRoot + "_*" + sExtension + "*");

						if (bExistAlternativeVersionDir)
						{
							string[] arrPersonalVersionFiles = DornenoFSO.GetFiles(sVersionAlternativePath, sRoot + "_*" + sExtension + "*");

							string[] arrAllVersionFiles = new string[arrVersionFiles.Length + arrPersonalVersionFiles.Length];
							if (arrVersionFiles.Length > 0)
								arrVersionFiles.CopyTo(arrAllVersionFiles, 0);
							if (arrPersonalVersionFiles.Length > 0)
								arrPersonalVersionFiles.CopyTo(arrAllVersionFiles, arrVersionFiles.Length);

							arrVersionFiles = arrAllVersionFiles;
						}

						// Sorting newest first puts the highest version just after the current
						// file's row, which was added before the loop.
						Array.Sort(arrVersionFiles, new SortFilesByDescendingVersion(sLocalPath));
						foreach (string sFile in arrVersionFiles)
						{
							// If is a readable filename:
							nVersionMajor = OGaltaNiaBlob.GetVersionOfFile(sFile, sLocalPath);
							if (nVersionMajor >= 0)
							{
								// Strips "<root>_<n>_" and then, on the next line, the extension
								// plus the four-character ".dz-" suffix, leaving the user name;
								// "report_3_JOHN.docx.dz-" gives "JOHN".
								sUserName = System.IO.Path.GetFileName(sFile).Replace(sRoot + "_" + nVersionMajor.ToString() + "_", "");
								sUserName = sUserName.Substring(0, sUserName.Length - sExtension.Length - 4);

								DataRow drFileVersion = dtVersions.NewRow();
								DateTime lastModifiedFileVer = DornenoFSO.GetLastWriteTime(sFile);

								drFileVersion["VersionMajor"] = nVersionMajor;
								drFileVersion["UserName"] = sUserName;
								drFileVersion["LastModified"] = lastModifiedFileVer;
								drFileVersion["DisplayValue"] = string.Format(sVersionDisplayNameFormat, nVersionMajor, sUserName, DornenoDate.DateFormat(lastModifiedFileVer, true, true, this.Application.User.Language));
								drFileVersion["FilePath"] = sFile;

								dtVersions.Rows.Add(drFileVersion);

								// Fill FileRepresentation
								DataRow drVersionRepresentation = dtFileRepresentations.NewRow();

								drVersionRepresentation["VersionMajor"] = nVersionMajor;
								drVersionRepresentation["LastModified"] = lastModifiedFileVer;
								drVersionRepresentation["Extension"] = sExtension;
								drVersionRepresentation["FileSize"] = DornenoFSO.FileLength(sFile);

								dtFileRepresentations.Rows.Add(drVersionRepresentation);

							}
						}
					}
				}
			}
			catch (Exception exc)
			{
				Trace.WriteLine(exc);
			}
			return dsVersionsAndRepresentations;
		}

		private void UpdateVersionsAndRepresentationsDataSet(DataSet dsVersionsAndRepresentations)
		{
			try
			{
				if (dsVersionsAndRepresentations != null && dsVersionsAndRepresentations.Tables.Count > 0)
				{
					DataTable dtVersions = null;
					DataTable dtFileRepresentations = null;

					// Read database datatables.
					if (dsVersionsAndRepresentations.Tables.Contains("FileVersion"))
					{
						dtVersions = dsVersionsAndRepresentations.Tables["FileVersion"];
					}
					if (dsVersionsAndRepresentations.Tables.Contains("FileRepresentation"))
					{
						dtFileRepresentations = dsVersionsAndRepresentations.Tables["FileRepresentation"];
					}

					if (dtFileRepresentations != null && dtVersions != null)
					{
						foreach (IDbFileStorageFileVersion fv in DatabaseBlob.FileVersions)
						{
							DataRow drVersion = GetFileVersionDataRow(false, dtVersions, fv);
							dtVersions.Rows.Add(drVersion);

							foreach (IDbFileStorageFileRepresentation repres in fv.FileRepresentations)
							{
								DataRow drRepres = GetFileRepresentationDataRow(false, dtFileRepresentations, repres, fv);
								dtFileRepresentations.Rows.Add(drRepres);
							}
						}
					}
				}
			}
			catch (Exception exc)
			{
				Trace.WriteLine(exc);
				return;
			}
		}

		private DataRow GetFileVersionDataRow(bool bMainFile, DataTable dtVersions, IDbFileStorageFileVersion fv)
		{
			DataRow dr = null;

			// Find file version display name in resource.
			string sVersionDisplayNameFormat = Application.LoadString("FILEVERSION_DISPLAY_FORMAT");

			// Retrieve local file path.
			string sLocalPath = LocalPath;

			bool bIsDatabaseFile = bMainFile != true && fv != null;

			try
			{
				if (dtVersions != null && sVersionDisplayNameFormat.Length > 0 && sLocalPath.Length > 0)
				{
					dr = dtVersions.NewRow();

					if (bIsDatabaseFile)
					{
						// Assemble user info with version info.
						dr["VersionMajor"] = fv.Major;
						dr["VersionMinor"] = fv.Minor;
					}

					dr["UserName"] = bIsDatabaseFile ? fv.VersionCreator : string.Empty;
					dr["LastModified"] = bIsDatabaseFile ? fv.LastModified : DornenoFSO.GetLastWriteTime(sLocalPath);
					dr["DisplayValue"] = bIsDatabaseFile ? string.Format(sVersionDisplayNameFormat, fv.VersionNumber, fv.VersionCreator, fv.LastModified) : System.IO.Path.GetFileName(sLocalPath);
				}
			}
			catch (Exception exc)
			{
				Trace.WriteLine(exc);
			}
			return dr;
		}

		private DataRow GetFileRepresentationDataRow(bool bMainFile, DataTable dtFileRepresentations, IDbFileStorageFileRepresentation repres, IDbFileStorageFileVersion fv)
		{
			DataRow dr = null;

			// Retrieve local file path.
			string sLocalPath = LocalPath;

			bool bIsDatabaseFile = bMainFile != true && fv != null && repres != null;

			try
			{
				if (dtFileRepresentations != null && sLocalPath.Length > 0)
				{
					dr = dtFileRepresentations.NewRow();

					if (bIsDatabaseFile)
					{
						// Assemble user info with version info.
						dr["VersionMajor"] = fv.Major;
						dr["VersionMinor"] = fv.Minor;
					}

					dr["LastModified"] = bIsDatabaseFile ? fv.LastModified : DornenoFSO.GetLastWriteTime(sLocalPath);
					dr["Extension"] = bIsDatabaseFile ? repres.Extension : System.IO.Path.GetExtension(sLocalPath);
					dr["FileSize"] = bIsDatabaseFile ? repres.DBinary.FileSize : DornenoFSO.FileLength(sLocalPath);
				}
			}
			catch (Exception exc)
			{
				Trace.WriteLine(exc);
			}
			return dr;
		}

		private DataTable CreateFileVersionTable()
		{
			DataTable dtVersions = new DataTable("FileVersion");
			DataColumn dc;

			// Create new DataColumn, set DataType, ColumnName and add to DataTable.    
			dc = dtVersions.Columns.Add("VersionMajor", typeof(Int32));
			DataColumn dcMinor = dtVersions.Columns.Add("VersionMinor", typeof(Int32));
			dtVersions.Columns.Add("UserName", typeof(String));
			DataColumn dcLastModified = dtVersions.Columns.Add("LastModified", typeof(DateTime));
			dtVersions.Columns.Add("DisplayValue", typeof(string));
			dtVersions.Columns.Add("FilePath", typeof(string));

			dtVersions.PrimaryKey = new DataColumn[] { dc, dcMinor, dcLastModified };

			return dtVersions;
		}

		private DataTable CreateFileRepresentationTable()
		{
			DataTable dtFileRepresentations = new DataTable("FileRepresentation");
			DataColumn dc;

			// Create new DataColumn, set DataType, ColumnName and add to DataTable.    
			dc = dtFileRepresentations.Columns.Add("VersionMajor", typeof(Int32));
			DataColumn dcMinor = dtFileRepresentations.Columns.Add("VersionMinor", typeof(Int32));
			DataColumn dcDate = dtFileRepresentations.Columns.Add("LastModified", typeof(DateTime));
			dtFileRepresentations.Columns.Add("Extension", typeof(string));
			dtFileRepresentations.Columns.Add("FileSize", typeof(Int64));

			dtFileRepresentations.PrimaryKey = new DataColumn[] { dc, dcMinor, dcDate };

			return dtFileRepresentations;
		}

		#endregion

		#region GetVersionName
		public string GetFileVersionName(string sDirectory, string sFileName)
		{
			try
			{
				if (Application.Config.UseVersionManagement)
				{
					string sRoot = System.IO.Path.GetFileNameWithoutExtension(sFileName);
					long lVerNum = 0;

					// check whether dir exists
					if (DornenoFSO.DirectoryExists(sDirectory))
					{
						string[] arrVersionFiles = System.IO.DornenoFso.GetFiles(sDirectory, sRoot + "_*" + System.IO.Path.GetExtension(sFileName) + "*");
						foreach (string sFile in arrVersionFiles)
						{
							long nVer = GetVersionOfFile(sFile, sFileName);
							if (nVer > lVerNum)
								lVerNum = nVer;
						}
					}

					// Version numbers start at 1 when no version file exists; the name takes the
					// form "<root>_<n>_<USER><ext>.dz-", which GetVersionOfFile and the listing
					// code parse back.
					lVerNum++;
					sRoot = sRoot + "_" + lVerNum.ToString();

					sRoot = sRoot + "_" + Application.User.UserName.ToUpper();

					sRoot += System.IO.Path.GetExtension(sFileName);
					sRoot += ".dz-";

					sRoot = DornenoGlobal.AssemblePath(sDirectory, sRoot);

					return sRoot;
				}
			}
			catch (Exception exc)
			{
				Trace.WriteLine(exc);
			}
			return "";
		}

		public string GetFileVersionName(long lVersionNo)
		{
			string sVersionDisplayName;
			return GetFileVersionName(lVersionNo, out sVersionDisplayName);
		}

		public string GetFileVersionName(long lVersionNo, out string sVersionDisplayName)
		{
			sVersionDisplayName = string.Empty;
			try
			{
				if (Application.Config.DatabaseFileStorageEnabled)
				{
					// No FileName, can't find FileVersions so return current filepath.
					return LocalPath;
				}

				//Find version path
				string sOriginalFilename = LocalPath;

				// Retrieve FileVersions in ascending order from major.
				try
				{
					DataRelation relVersions;
					// Picks the lowest version that is at least the one asked for; if none exists,
					// a new version file name is returned instead.
					DataRow[] symFileVersions = GetFileVersionDataSet(out relVersions).Tables[0].Select(string.Format("VersionMajor >= {0}", lVersionNo), "VersionMajor ASC");
					if (symFileVersions.Length > 0)
					{
						sVersionDisplayName = DornenoGlobal.ConvertNullAndTrim(symFileVersions[0]["DisplayValue"]);
						return DornenoGlobal.ConvertNullAndTrim(symFileVersions[0]["FilePath"]);
					}
				}
				catch (Exception exc)
				{
					Trace.Write(exc);
				}
				return GetFileVersionName();
			}
			catch (Exception exc)
			{
				Trace.WriteLine(exc);
			}
			return string.Empty;
		}

		internal string GetFileVersionName()
		{
			return GetFileVersionName(ItemDataRow);
		}


		internal string GetFileVersionName(DataRow drItemRow)
		{
			try
			{
				if (Application.Config.UseVersionManagement)
				{
					if (Application.Config.DatabaseFileStorageEnabled)
					{
						// Versioning is going to be created in database or returned if already exist.
						return LocalPath;
					}
					else
					{
						string sOriginalFilename = GetFileNameInternal(false);
						string sVersionDirectory = DornenoFSO.GetDirectoryName(sOriginalFilename);

						Int64 nSequence = -1;
						try
						{
							nSequence = Application.Item.QueryNumericField("IT_SEQUENCE", ParentItem);
						}
						catch { }
						// Without a positive IT_SEQUENCE no version name is built and the empty
						// string is returned, so UpdateInternal skips the version copy.
						if (nSequence > 0)
						{
							sVersionDirectory = DornenoGlobal.AssemblePath(sVersionDirectory, nSequence.ToString());

							string sRoot = System.IO.Path.GetFileNameWithoutExtension(sOriginalFilename);

							long lVerNum = 0;

							// check whether dir exists
							if (DornenoFSO.DirectoryExists(sVersionDirectory))
							{
								string[] arrVersionFiles = System.IO.DornenoFso.GetFiles(sVersionDirectory, sRoot + "_*" + System.IO.Path.GetExtension(sOriginalFilename) + "*");
								foreach (string sFile in arrVersionFiles)
								{
									long nVer = GetVersionOfFile(sFile, sOriginalFilename);
									if (nVer > lVerNum)
										lVerNum = nVer;
								}
							}
							else
							{
								// create dir
								System.IO.DornenoFso.CreateDirectory(sVersionDirectory);
							}
							lVerNum++;
							sRoot = sRoot + "_" + lVerNum.ToString();

							sRoot = sRoot + "_" + Application.User.UserName.ToUpper();

							sRoot += System.IO.Path.GetExtension(sOriginalFilename);
							sRoot += ".dz-";

							sRoot = DornenoGlobal.AssemblePath(sVersionDirectory, sRoot);

							return sRoot;
						}
					}
				}
			}
			catch (Exception exc)
			{
				Trace.WriteLine(exc);
			}
			return "";
		}

		private static int GetVersionOfFile(string sVersionFile, string sMainFile)
		{
			int nVer = -1;
			try
			{
				string sRoot = System.IO.Path.GetFileNameWithoutExtension(sMainFile);
				string sFileName = System.IO.Path.GetFileName(sVersionFile);
				// GetFileName never keeps a directory separator, so in practice the plain
				// "<root>_" prefix is the one removed.
				if (sFileName.StartsWith("\\"))
				{
					sFileName = sFileName.Replace("\\" + sRoot + "_", "");
				}
				else
				{
					sFileName = sFileName.Replace(sRoot + "_", "");
				}
				int i = 0;
				while (Char.IsDigit(sFileName, i)) i++;
				if (!Int32.TryParse(sFileName.Substring(0, i), out nVer))
				{
					nVer = -1;
				}
			}
			catch
			{
				nVer = -1;
			}
			return nVer;
		}
		#endregion

		#region Visibility

		public override GaltaNia.GaltaNia.ItemVisibleState GetItemVisible() {
			return GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["IT_PARENT_KEY"]), Application, null).GetItemVisible();
		}

		public override bool SetItemVisible(bool bVisible) {
			return GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["IT_PARENT_KEY"]), Application, null).SetItemVisible(bVisible);
		}

		#endregion
		#region ProfileKey

		public override string ItemProfileKey {
			get {

				if (IsScan) {
					return Application.Item.DefaultProfile("SCAN", ItemKey);
				} else {
					return Application.Item.DefaultProfile(this);
				}
			}
		}

		#endregion
		#region IsScan

		/// <summary>
		/// A scan is treated as a scan only when it has no signed PDF or the signing service is
		/// off; otherwise the signed PDF is handled as an ordinary file.
		/// </summary>
		public bool IsScan { get { return OriginalFileIsScan && (HasSignedPDF == false || Application.Config.SigningServiceEnabled == false); } }

		private bool OriginalFileIsScan { get { return ItemDataRow != null && DornenoGlobal.ConvertNullToBool(ItemDataRow["BOL1"]); } }
		#endregion

		#region Scanpages
		/// <summary>
		/// Retrieves the <see cref="IGaltaNiaScan"/> object from this blobfile.
		/// </summary>
		/// <param name="bFirstOnly"> flag to indicate whether to retrieve only the first one</param>
		/// <returns>an array of <see cref="IGaltaNiaScan"/> objects or null
		/// has this blobfile no scanpages</returns>
		public IGaltaNiaScan[] GetScanPages(bool bFirstOnly)
		{
			if (!Exists || !IsScan)
				return null;

			string sKey=ItemKey;

			if (IsSymbolicBlob && TargetBlob != null)
			{
				sKey = TargetBlob.ItemKey;
			}

			IGaltaNiaScan[] aoScanPages = null;

			// Pages come back in IT_SEQUENCE order, and deleted pages are left out.
			string sSQL=string.Format("SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY={0} AND ITEMTYPE_KEY='SCAN'" +
				" AND ITEM_DELETED IS NULL ORDER BY IT_SEQUENCE ASC", Application.DataConn.SqlEncode(sKey));

			try
			{

				if (bFirstOnly)
				{
					string sFirstKey = Application.DataConn.SqlFirstString(sSQL, Index.ItemParentKey);

					if (sFirstKey.Length > 0)
					{
						aoScanPages= new IGaltaNiaScan[1];
						aoScanPages[0]= new OGaltaNiaScan(sFirstKey,Application);
					}
				}
				else
				{
					DataSet dsScanPages = new DataSet();

					Application.DataConn.SqlQuery(sSQL, dsScanPages, "SCAN", Index.ItemParentKey);

					if (dsScanPages != null && dsScanPages.Tables.Count>0 &&
						dsScanPages.Tables["SCAN"].Rows.Count>0)
					{
						// Rows with an empty key leave a null entry in the array, so callers must
						// expect null elements.
						aoScanPages = new IGaltaNiaScan[dsScanPages.Tables["SCAN"].Rows.Count];

						int i=0;
						foreach(DataRow oRow in dsScanPages.Tables["SCAN"].Rows)
						{
							string sScanKey = DornenoGlobal.ConvertNullAndTrim(oRow["ITEM_KEY"]);

							if (sScanKey.Length > 0)
							{
								aoScanPages[i]= new GaltaNiaScan(sScanKey,Application);
							}

							i++;
						}

					}
				}

			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}

			return aoScanPages;
		}



		#endregion

		#region IsSymbolicBlob Extension

		public string Extension {
			get {
				if (this.OriginalFileIsScan) {
					return ".PDF";
				} else {
					return Path.GetExtension( DornenoGlobal.ConvertNullAndTrim( this.ItemDataRow["SUBJECT2"] ) ).ToUpper();
				}
			}
		}

		#endregion

		#region Indexing

		public bool IndexContentsInMemoField()
		{
			bool bChangedHash = false;
			string sPath = LocalPath;
			try
			{
				string sNewMemo = string.Empty;
				string sNewContents = string.Empty;

				if (System.IO.DornenoFso.IsRemote(sPath))
				{
					// Cannot index remote files
					IndexingResult = "Can't retrieve the index contents of a remote file";
				}
				else
				{
					bool bCleanupTempFile = false;

					// Mogelijk bestand nog opvragen bij databasestorage
					if (Application.Config.DatabaseFileStorageEnabled)
					{
						bCleanupTempFile = true;
						sPath = DornenoTempFile.GetTempFileName(Application.Config.TempPath, System.IO.Path.GetExtension(sPath));

						// Under database storage the binary is first written to a temp file, since
						// the text filter only reads from disk.
						if (!DatabaseBlob.WriteDefaultToDisk(sPath)) // or IGaltaNiaBlob.WriteToDisk
						{
							Trace.WriteLine("Can't fetch binary for " + ItemKey, "ERROR");
							IndexingResult = "Can't fetch binary for " + ItemKey;
							return false;
						}
					}

					if (System.IO.DornenoFso.FileExists(sPath) && System.IO.DornenoFso.FileLength(sPath) > 0)
					{
						DornenoIFilter oFilter = new DornenoIFilter();

						// When retrieving an .doc file, expect it is an .rtf
						if (sPath.ToLower().EndsWith(".doc") && DornenoGlobal.IsRtf(sPath))
						{
							bCleanupTempFile = true;
							File.Copy(sPath, sPath + ".rtf", true);
							sPath += ".rtf";
						}

						if (oFilter.IsParseable(sPath))
						{
							sNewContents = oFilter.Extract(sPath);
						}
						else
						{
							IndexingResult = "No IFilter available: " + sPath + " key: " + ItemKey;
						}

						// Retrieve attachments, e.g. "voicemails" - files with unknown extentions
						if (string.IsNullOrEmpty(sNewContents))
						{
							sNewContents = oFilter.ExtractXFilter(Application, sPath);
						}

						if (!string.IsNullOrEmpty(sNewContents))
						{
							string sHash = DornenoGlobal.ConvertNullAndTrim(ItemDataRow[sHashField]);
							string sPrnt = Application.Item.GetItemParent(ParentItem);
							// The hash field is set to the parent's parent key, and the method
							// reports true only when that value changed.
							if (string.Compare(sHash, sPrnt) != 0)
							{
								ItemDataRow[sHashField] = sPrnt;
								bChangedHash = true;
							}

							// Read in existing description
							sNewMemo = Application.DataConn.GetBlobColumn("ITEM", "ITEM_KEY", ItemKey, "MEMO");

							bool bMayReplaceContent = true;

							// Strip XSS 
							sNewContents = DornenoGlobal.StripXSS(sNewContents);

							// Strip invalid XML characters injected by the filter
							sNewContents = DornenoGlobal.StripInvalidXmlChars(sNewContents);

							// If memo is xml document, than look for content inside that xml
							if (Application.Item.IsValidXMLMemo(sNewMemo))
							{
								XmlDataDocument xmlMemoDoc = new XmlDataDocument();
								try
								{
									xmlMemoDoc.LoadXml(sNewMemo);
								}
								catch (XmlException)
								{
									// sNewMemo is dirty! clean it! XMLDecode is not the solution, because it could be double encapsuled.
									xmlMemoDoc.LoadXml(DornenoGlobal.StripInvalidXmlChars(sNewMemo));
								}
								XmlNode xmlNode = xmlMemoDoc.SelectSingleNode("//memo/info");
								if (xmlNode != null)
								{
									// A preserve value of "0" lets the extracted text replace the
									// memo; any other value keeps the existing memo.
									if (xmlNode.Attributes["preserve"] != null)
									{

										//For Celeos indexing, a preserve attribute with value 1 is set. This is to force indexing.
										//For -say- Documentum, a preserve attribute with value 0 (or nothing) is set, to prevent indexing.

										bMayReplaceContent = (xmlNode.Attributes["preserve"].Value == "0");
									}

									sNewMemo = DornenoGlobal.XmlDecode(xmlNode.InnerText);
								}
								else
								{
									// Memo isn't conform xml memo
									sNewMemo = string.Empty;
								}
							}
							else if (sNewMemo.Length > 0)
							{
								bMayReplaceContent = false;

								// nvt: in usage 2005 is max data lenght of memo 16000
								if (sNewMemo.Length >= 16000)
								{
									sNewMemo = sNewMemo.Substring(0, 15999);
								}
							}

							if (bMayReplaceContent)
							{
								// nvt: in usage 2005 is max data lenght of memo 16000
								if (sNewContents.Length >= 16000)
								{
									sNewMemo = sNewContents.Substring(0, 15999);
								}
								else
								{
									sNewMemo = sNewContents;
								}
							}

							// The full extracted text is passed along, while the memo itself may
							// be shortened.
							Application.Item.SetMemoDataInXml(ItemKey, sNewMemo, sNewContents);

							IndexingResult = "Succesfully indexed: " + sPath + " key: " + ItemKey;
						}
						else
						{
							IndexingResult = "No content extracted: " + sPath + " key: " + ItemKey;
						}

						// The deletion is skipped if an exception is thrown earlier, so the temp
						// file can stay behind.
						if (bCleanupTempFile)
						{
							File.Delete(sPath);
						}
						oFilter = null;
					}
					else
					{
						IndexingResult = "Empty or not existing file: " + sPath + " key: " + ItemKey;
					}
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
				IndexingResult = "Error raised for " + sPath;
			}
			return bChangedHash;
		}

		public string IndexingResult {
			get {
				return m_sIndexingResult;
			}
			set {
				m_sIndexingResult = value;
				if (this.Application.Config.IsProfiling && !string.IsNullOrEmpty(m_sIndexingResult)) {
					Trace.WriteLine(m_sIndexingResult);
				}
			}
		}

		#endregion

		#region Rotation

		public int Rotation {
			get {
				return m_iRotation;
			}
			set {
				m_iRotation = value;
			}
		}
		#endregion

		#region HasSignedPDF

		public bool HasSignedPDF {
			get
			{
				// Defaults to 0
				if (m_iSignedPDF == -1)
				{
					m_iSignedPDF = 0;
					if (Application.Config.License.LicenseOptionIsEnabled(Dorneno.DornenoApp.ConfigLicense.LicenseOption.SigningService))
					{
						// With the signing license on, any PDF counts as signed; no signature is
						// checked.
						if (HasPDF)
						{
							m_iSignedPDF = 1;
						}
					}
				}
				return m_iSignedPDF == 1;
			}
			set
			{
				m_iSignedPDF = value ? 1 : 0;
				// Required to reload the paths
				m_sOrgPath = string.Empty;
				m_sFileName = string.Empty;
			}
		} 
		#endregion

		#region Sorting

#if false
		/// <summary>
		/// Implements a Icomparer to sort files in descending Versionnumber order.
		/// </summary>
		internal class SortFilesByDescendingVersion : IComparer
		{
			string m_sMainFile;

			/// <summary>
			/// Init SortFilesByDescendingVersion.
			/// </summary>
			/// <param name="sMainFile">Path to main file.</param>
			public SortFilesByDescendingVersion(string sMainFile)
			{
				m_sMainFile = sMainFile;
			}

			public int Compare(Object x, Object y)
			{
				try
				{
					// Compare descending version numbers
					int nVersionX = OGaltaNiaBlob.GetVersionOfFile((string)x, m_sMainFile);
					int nVersionY = OGaltaNiaBlob.GetVersionOfFile((string)y, m_sMainFile);
					// Arguments are swapped so higher version numbers sort first; unparsable names
					// give -1 and sink to the end, and any exception counts the pair as equal.
					return nVersionY.CompareTo(nVersionX);
				}
				catch { }
				return 0;
			}
		}
#endif

		#endregion
	}
}
