using System;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.XPath;

using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc;
using Dorneno.DornenoImage;
using Dorneno.GaltaNia;
using Dorneno.DornenoDBFileStorage.Interfaces;
using Dorneno.DornenoSec;
using Dorneno.SigningService.Client.Config;
using Dorneno.GaltaNias;
using Dorneno.QR;

namespace Dorneno.GaltaNias
{
	#region Using directives

	using System.Text;

	#endregion

	/// <summary>
	/// A GaltaNia object for itemtype: BLOB.
	/// </summary>
	/// <!-- Version: 20.1.628.0 -->
	/// <!-- ItemType: BLOB -->
	/// <!-- ItemConstant: DITI_BLOB -->
	/// <!-- GUID: {6E44B4E0-AF53-4E53-B1DA-FC61FED24930} -->
	public partial class OGaltaNiaBlob : OGaltaNia, IGaltaNiaBlob, IGaltaNia
	{
		//KOP-64150 increase file size
		private const Int64 MAX_DSC_SIZE = 524288000; //500MB
        private const int TIFF_HEADER_SIZE = 100;
        /// <summary>
        /// The scan page currently being converted.
        /// </summary>
        private int m_iCurrentScanPage = 0;
		private DataSet m_dsMergeItemDataset;
		private IDbFileStorageConfig m_cfgDbFileStorage;
		private IDbFileStorageDFile m_dfDatabaseBlob;
		private IDbFileStorageScan m_dsDatabaseScan;
#if false
		private NameValueCollection m_nvScanHeaderFooter;
#endif
		private string m_sScanSequenceMacro;
		private BlobError m_enumBlobError;
		private bool m_bAllowAllFileExtensions;
		private bool m_bInsideCommit;
		private bool m_bUpdateFileName;
		private bool m_bTargetBlobCached;
		private IGaltaNiaBlob m_dibTargetBlob;
		private string m_sVersion;
		private bool m_bHtmlEmailingImage;
		private const int MAXFILENAMELENGTH = 100;
		private const string _PDF = ".pdf";
		private string m_sIndexingResult;
		private int m_iRotation;
		private IGaltaNiaBlob m_dibSignedBlobStoredSeparately;
		private const string BLOB = "BLOB";
		private const string sHashField = "ITEMPROFILE_KEY2";
		private const string SIGNEDPDFRELTYPE = "SIGNEDPDF";
		private const string SIGNEDBLOBKEYFLD = "STRING_KEY";
		internal const string SIGNEDBLOBBOLFLD = "BOL7";
		private string m_sLocalPath = string.Empty;

		/// <summary>
		/// A flag signifying whether the user has tried, and successfully found, 3-status PDF for the BLOB.
		/// </summary>
		private int m_iHasPdfSet = -1;
		private int m_iSignedPDF = -1;
		private string m_sOrgPath = string.Empty;
		private int m_iParentSequence = -1;
		private string m_sShortPath = string.Empty;
		private string m_sFileName = string.Empty;
		private bool m_bSetPdfInfo = true;
		private int m_iVersionMgmt = -1;
		private int m_iTotalScanPages = -1;
		private long m_lFileSize = -1;
		private string m_sCachedFileName = string.Empty;
		private int m_iFileExists = -1;
		private string m_sExternalFileGenerationErrorMessage = string.Empty;
		private long m_lLockNextVersion = -1;

		public OGaltaNiaBlob()
		{
		}

		public OGaltaNiaBlob(string sItemKey, App app) : base(sItemKey, app)
		{
		}

		/// <summary>
		/// This method initiates the BLOB object.
		/// </summary>
		/// <param name="sBlobItemKey">The key belonging to the BLOB.</param>
		/// <param name="sDocumentItemKey">The key belonging to the document 
		/// where this BLOB belongs to.</param>
		public void Init(string sBlobItemKey, string sDocumentItemKey)
		{
			Init(sBlobItemKey, sDocumentItemKey, null);
		}

		/// <summary>
		/// Init
		/// </summary>
		/// <param name="sBlobItemKey"></param>
		/// <param name="app"></param>
		public void Init(string sBlobItemKey, App app)
		{
			Init(sBlobItemKey, string.Empty, app);
		}

		/// <summary>
		/// Initialize the BLOB object.
		/// </summary>
		/// <param name="sBlobItemKey">The key belonging to the BLOB.</param>
		/// <param name="sDocumentItemKey">The key belonging to the document 
		/// where this BLOB belongs to.</param>
		/// <param name="app">The DornenoApp pointer to DORNENODOC.</param>
		public void Init(string sBlobItemKey, string sDocumentItemKey, App app)
		{
			m_enumBlobError = BlobError.NoError;

			ItemKey = sBlobItemKey;
			if(app!= null)
				Application = app;

			// An explicit document key wins. Otherwise the parent is read from the item row, which
			// requires an application and a non-empty BLOB key.
			if(sDocumentItemKey != null && sDocumentItemKey.Length>0)
				ParentItem = sDocumentItemKey;
			else if(app != null && sBlobItemKey != null && sBlobItemKey.Length>0)
				ParentItem = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["IT_PARENT_KEY"]);
		}

		/// <summary>
		/// Sets the value of the ItemKey and ParentOfItem properties
		/// </summary>
		/// <param name="sBlobItemKey"></param>
		public void Init(string sBlobItemKey)
		{
			Init(sBlobItemKey, string.Empty);
		}

		/// <summary>
		/// Sets the value of the ItemKey property.
		/// </summary>
		public void Init()
		{
			Init(string.Empty);
		}

		/// <summary>
		/// Gets the Error property.
		/// </summary>
		public BlobError Error
		{
			get { return m_enumBlobError; }
		}
		/// <summary>
		/// Gets the ErrorMessage property.
		/// </summary>
		public string ErrorMessage
		{

			get
			{
				string sMessage = string.Empty;

				switch (Error)
				{
					case BlobError.FileTypeNotAllowedError:
						sMessage = (m_bHtmlEmailingImage)
							? Application.LoadString("DISALLOWED_IMAGE")
							: Application.LoadString("DISALLOWED_FILE");
						break;

					case BlobError.EmptyFileSelectedError:
						sMessage = Application.LoadString("EMPTYFILESELECTEDERROR");
						break;

					case BlobError.NoFileExtensionError:
						sMessage = Application.LoadString("NOFILEEXTENSIONERROR");
						break;

					default:
						break;
				}

				return sMessage;
			}
		}

		/// <summary>
		/// NewItem
		/// </summary>
		/// <param name="sDocumentItemKey"></param>
		/// <param name="sItemType"></param>
		/// <param name="sItemKey"></param>
		/// <param name="sFilePath"></param>
		/// <returns></returns>
		public bool NewItem(string sDocumentItemKey, string sItemType, string sItemKey, string sFilePath)
		{
			return NewItem(sDocumentItemKey, sItemType, sItemKey, sFilePath, Path.GetFileName(sFilePath));
		}

		/// <summary>
		/// NewItem
		/// </summary>
		/// <param name="sDocumentItemKey"></param>
		/// <param name="sItemType"></param>
		/// <param name="sItemKey"></param>
		/// <param name="sFilePath"></param>
		/// <param name="sTargetName"></param>
		/// <returns></returns>
		public bool NewItem(string sDocumentItemKey, string sItemType, string sItemKey, string sFilePath, string sTargetName)
		{
			return NewItem(sDocumentItemKey, sItemType, sItemKey, sFilePath, sTargetName, false);
		}

		/// <summary>
		/// Creates a new BLOB item with the information given.
		/// 
		/// </summary>
		/// <example>
		/// Callers will be expected to:
		/// <code>
		/// ' if there's a problem adding the BLOB do this:
		/// If Not NewItem(DitCodes.DITI_BLOB,"",sDescription) Then
		///		DornenoMsgError(I("UNABLE_BLOB"))
		///		Exit Function
		///	Else
		///	'  there's no problem adding the BLOB so do this:
		///	m_sBlobNumber = ItemKey
		///	End If
		/// </code>
		/// </example>
		public bool NewItem(string sDocumentItemKey, string sItemType, string sItemKey, string sFilePath, string sTargetName, bool bCreateBlankFile)
		{
			if (string.IsNullOrEmpty(sDocumentItemKey))
				return false;

			// This parent key switches ErrorMessage to the image-specific wording for disallowed
			// types.
			if(sDocumentItemKey == "HTMLMAILINGIMAGES")
				m_bHtmlEmailingImage = true;
			else
				m_bHtmlEmailingImage = false;

			if(FileTypeIsAllowed(sFilePath) == false)
				return false;

			// Based on the AllowEmptyFile setting we are going to decide whether we check for an empty file 
			if (IsEmptyFile(sFilePath) || NoFileExtension(sFilePath))
			{
				return false;
			}

			// Throws when sItemKey is null. An empty key gets a new unique key.
			if (sItemKey.Length==0) 
				sItemKey = DornenoGlobal.DornenoGetUID();

			// Check whether or not we've reach the diskusage limit
			if (Application.Config.MeasureDiskUsage)
			{
				// The quota check uses the source file's size, before any record exists, so a
				// rejected file leaves nothing behind.
				if (!Application.DailyUsage.IsUsageAllowed(DornenoDailyUsage.UsageAction.Action_CheckIn, 0, DornenoFSO.FileLength(sFilePath)))
				{
					return false;
				}
			}

			// When above conditions are met we insert the blob item into the database 
			if (NewItem(sDocumentItemKey, sItemType, sItemKey) == true)
			{
				// And attempt to link the actual file:
				if(bCreateBlankFile == false && System.IO.DornenoFso.FileExists(sFilePath) == false)
				{
					Trace.WriteLine("File to be linked is not found: " + sFilePath);
					return false;
				}


				if(IsTemplate || IsXSDSchema || IsPDFTemplate)   
					return StoreTemplateFile(sFilePath,  sTargetName, bCreateBlankFile);
				else
					return StoreFile(sDocumentItemKey, sFilePath,  sTargetName, bCreateBlankFile); //KOP-48665

			}
			else
			{
				Trace.WriteLine("NewItem returned false");
				return false;
			}

		}

		/// <summary>
		/// Creates a new BLOB item record with the information given but doesn't store the file.
		/// 
		/// </summary>
		/// <param name="sParentKey">This specifies the parent item that the current 
		/// BLOB record will point to in the database table.</param>
		/// <param name="sItemType">The item type that the BLOB record will be of.</param>
		/// <returns>Whether the operation succeded or not.</returns>
		public override bool NewItem(string sParentKey, string sItemType)
		{
			if(base.NewItem(sParentKey, sItemType)==true)
			{
				m_iTotalScanPages = 0;
				// Only the mail template menu parent needs the HTML emailing file. Creating it
				// must succeed for NewItem to return true.
				if(sParentKey == null || !sParentKey.Equals("HTMLMAILTEMPLATEMENU") || CreateHtmlEmailingFile())
					return true;
			}

			return false;
		}

		/// <summary>
		/// Deletes this item from Dorneno and from the file system after confirming 
		/// with the user.
		/// 
		/// The base class handles the confirmation prompt (if any).
		/// 
		/// Callers will be expected to:
		/// <code>
		/// If Not DeleteItem() Then DornenoMsgError(I("UNABLE_DELETE"));
		/// </code>
		/// </summary>
		/// <!-- Initial version: 20.1.628.0 -->
		[Obsolete("DeleteItem with a string parameter is obsolete, use the overload with a DateTime parameter instead", false)]
		public override void DeleteItem(string sTimeStamp)
		{
			try
			{
				string sPath;
				string sSql;
				string sItemRelKey;
				// The symbolic links are collected before anything is deleted. When links exist,
				// the file and scans are kept and ownership passes to the first linked BLOB.
				string[] sSymLinks = GetRelItemKeys(BLOB, "SYMLINK", true);

				bool bIsSymLnk = (sSymLinks != null && sSymLinks.Length > 0);

				if(Application.Config.MeasureDiskUsage)
				{
					Application.DailyUsage.UpdateDailyUsage(DornenoDailyUsage.UsageAction.Action_CheckInUndo, GetFileSize());
				}

				if (OriginalFileIsScan)
				{
					// Scan pages are only deleted when no other BLOB links to this one and this
					// BLOB is not itself a link. Otherwise the pages stay for the linked BLOB to
					// take over.
					if(!bIsSymLnk && !IsSymbolicBlob)
					{
						//KOP-26380 delete scan
						// See if there areRelationships there.  If so, find out what they are
						string sRelScanKeys = ExclusiveChildren("SCAN", "BLOBSCAN");

						if(sRelScanKeys.Length > 0)
						{
							string[] relatedScans = sRelScanKeys.Split(Convert.ToChar(","));

							for(int i = 0; i < relatedScans.Length; i++)
							{
								if(relatedScans[i].Length > 0)
								{
									// The keys come back quoted and comma-separated, so the quotes
									// are stripped before each key is looked up.
									relatedScans[i] = relatedScans[i].Replace("'", "");

									Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(relatedScans[i], Application, "SCAN").DeleteItem(sTimeStamp);
								}
							}
						}
					}

					//Only update the Diskusage if the file is actually deleted.
					bool bFileExists = false;
					long lFileSize = -1;
					if (Application.Config.DatabaseFileStorageEnabled)
					{
						if(DatabaseScan.PDF != null)
						{
							if (DatabaseScan.PDF.Exists)
							{
								IDbFileStorageDBinary dbinary = DatabaseScan.PDF.DBinary;
								bFileExists = dbinary.Exists;
								lFileSize = dbinary.FileSize;
							}							
						}
					}
					else
					{
						string sPdfFileName = Path.GetFileNameWithoutExtension(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT2"])) + "_" + ItemKey + ".PDF";
						sPath = DornenoGlobal.AssemblePath(Application.Config.ScanRoot, sPdfFileName);
						bFileExists = Dorneno.DornenoDoc.DornenoFSO.FileExists(sPath);
						lFileSize = Dorneno.DornenoDoc.DornenoFSO.FileLength(sPath);
					}

					// Disk usage is only reduced by the scan PDF's size when that PDF really
					// exists.
					if (bFileExists && Application.Config.MeasureDiskUsage)
					{
						Application.DailyUsage.UpdateDailyUsage(DornenoDailyUsage.UsageAction.Action_CheckInUndo, lFileSize);
					}
				}
				
				if(Application.Config.DatabaseFileStorageEnabled)
				{
					bool bDeleted;

					// In database storage, scans and ordinary files are kept in separate entity
					// stores. A failure here is only traced, and the delete carries on.
					if(IsScan)
						bDeleted = DatabaseScan.DeleteEntity();
					else
						bDeleted = DatabaseBlob.DeleteEntity();

					if(!bDeleted)
					{
						Trace.WriteLine("Failed to delete or mark the Blob as deleted from File Storage " +
							"Database. ItemKey: " + ItemKey + ", IsScan: " +IsScan.ToString());
					}

				}
				else
				{
					if (Application.Config.DeleteFiles)
					{
						if(!bIsSymLnk && !IsSymbolicBlob)
						{
							//delete the Blob
							sPath = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT1"]);
							sPath = DornenoGlobal.AssemblePath(Application.Config.DocRoot, sPath);
							sPath = DornenoGlobal.AssemblePath(sPath, DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT2"]));
							if (DornenoFso.FileExists(sPath))
							{
								//KOP-72071 Delete folder

								string sBlobFolder = DornenoGlobal.AssemblePath(Path.GetDirectoryName(LocalPath), Application.Item.QueryField("IT_SEQUENCE", ParentItem));
								if (DornenoFso.DirectoryExists(sBlobFolder))
								{
									string sBaseFileName = Path.GetFileNameWithoutExtension(sPath.Length > 0 ? sPath : LocalPath);
									string sFileExtension = Path.GetExtension(sPath.Length > 0 ? sPath : LocalPath);
									//KOP-50655 delete with related files
									string[] files = DornenoFSO.GetFiles(sBlobFolder, sBaseFileName + "_*" + sFileExtension + "*");

									foreach (string file in files)
									{
										if (DornenoFso.FileExists(file))
										{
											DornenoFso.DeleteFile(file);
										}
									}

									// The per-parent folder is only removed once the related files
									// have left it empty.
									if (DornenoFso.LocalDirectoryIsEmpty(sBlobFolder))
										DornenoFso.DeleteDirectory(sBlobFolder);
								}

								if (!DornenoFso.DeleteFile(sPath))
								{
									Trace.WriteLine("Failed to delete the Blob (" + ItemKey + ") from file " +
										"system with path " + sPath);
								}
							}
						}
					}
				}

				if (bIsSymLnk)
				{			
					MakeSymLinkAsTargetBlob(sSymLinks);				
				}

				//Log who deleted the Blob only if this blob is currently linked to a document
				sSql = "SELECT ITEMREL_KEY FROM ITEMREL WHERE PARENT_KEY=" + Application.DataConn.SqlEncode(ParentItem) + 
					   " AND CHILD_TYPE='BLOB' AND CHILD_KEY=" + Application.DataConn.SqlEncode(ItemKey);

				sItemRelKey = Application.DataConn.SqlFirstString(sSql, Db.Index.XPK46ITEMREL);

                // DornenoGlobal.ConvertNullToBool() is used because the key "FileDelete" could be absent. 
                string sTableToLog = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullToBool(DisplayContext["FileDelete"]) ? "ITEM" :"ITEMREL" ;

				Application.AuditRecord(
					sTableToLog,
					sItemRelKey,
					App.AuditType.AuditDelete,
					string.Empty,
					Db.Index.XIE12ITEMSTRING,
					(object) Application.Audit.AuditLinkUnlinkItemAttempts(ItemKey, BLOB, "Unlink"));

				#region DCS-5109
				// This runs inside the try, so any earlier exception skips the unlink. The base
				// delete still always runs afterwards.
				UnlinkSignedBlobs();
				#endregion DCS-5109
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}

			base.DeleteItem(sTimeStamp);
		}		

		private void MakeSymLinkAsTargetBlob(string[] sSymlinks)
		{
			try
			{
				string insertid = string.Empty, symLnkDeleted;
				IGaltaNiaBlob dibBlob = null;

				symLnkDeleted = Application.DataConn.DateToSql(System.DateTime.Now, true);

				if (sSymlinks != null && sSymlinks.Length > 0)
				{
					// The first link becomes the new owner. Its own link marker (ITEMTYPE_KEY2) is
					// cleared, so it is no longer a symbolic BLOB.
					insertid = sSymlinks[0];

					dibBlob = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(insertid, Application, BLOB) as IGaltaNiaBlob;

					if (dibBlob != null && dibBlob.Exists)
					{
						dibBlob.ItemDataRow["ITEMTYPE_KEY2"] = "";
						dibBlob.Commit();

						if (sSymlinks.Length > 1)
						{
							StringCollection coll = new StringCollection();

							// On PostgreSQL the IN list is split into batches of 1000 keys. Other
							// databases get one batch.
							int iBatch = Application.DataConn.DbType == DbProvider.PostgreSql?1000:int.MaxValue;

							for (int i = 1; i < sSymlinks.Length; i++)
							{
								coll.Add(Application.DataConn.SqlEncode(sSymlinks[i]));
							}

							string filterQuery = Dorneno.DornenoDoc.DornenoGlobal.GetFilterQueryFromKeyBatch(coll, iBatch, "ITEM_KEY", Dorneno.DornenoDoc.DornenoGlobal.FilterQueryOperator.OperatorIN, "");

							// The same key filter is reused on ITEMREL by renaming the column.
							// This works because both filters are built from the same keys.
							string refilterQuery = filterQuery.Replace("ITEM_KEY", "CHILD_KEY");

							Application.DataConn.SqlExec("UPDATE ITEM SET ITEMTYPE_KEY2 = " + 
								Application.DataConn.SqlEncode(insertid) + " WHERE " + filterQuery + " AND ITEMTYPE_KEY = 'BLOB' AND ITEMTYPE_KEY2 IS NOT NULL", Db.Index.XIE36ITEM
								);
							Application.DataConn.SqlExec("UPDATE ITEMREL SET PARENT_KEY = " + 
								Application.DataConn.SqlEncode(insertid) + " WHERE " + refilterQuery + " AND PARENT_TYPE ='BLOB' AND RELTYPE_KEY = 'SYMLINK'",  Db.Index.XIE47ITEMREL
								);
						}

						// The link relations that pointed at the new owner are marked deleted,
						// since it is no longer a link.
						Application.DataConn.SqlExec("UPDATE ITEMREL SET ITEMREL_DELETED = " + symLnkDeleted + " WHERE CHILD_KEY = " + 
							Application.DataConn.SqlEncode(insertid) + " AND PARENT_TYPE ='BLOB' AND RELTYPE_KEY = 'SYMLINK'",  Db.Index.XIE47ITEMREL
							);

						// For scans, the pages and BLOBSCAN relations are moved over to the new
						// owner. This is why DeleteItem did not delete them.
						if (OriginalFileIsScan == true)
						{
							// Now we have to reset the scan smart links
							Application.DataConn.SqlExec("UPDATE ITEM SET IT_PARENT_KEY = " + Application.DataConn.SqlEncode(insertid) + 
								" WHERE IT_PARENT_KEY = " + Application.DataConn.SqlEncode(ItemKey)  + " AND ITEMTYPE_KEY = 'SCAN'",  Db.Index.XIE30ITEM
								);

							Application.DataConn.SqlExec("UPDATE ITEMREL SET PARENT_KEY = " + Application.DataConn.SqlEncode(insertid) + 
								" WHERE PARENT_KEY = " + Application.DataConn.SqlEncode(ItemKey) + " AND CHILD_TYPE = 'SCAN' AND RELTYPE_KEY = 'BLOBSCAN'", Db.Index.XPK46ITEMREL
								);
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
		/// Move this BLOB from one document to another.
		/// 
		/// After the base move, the BLOB gets the file folder of the book it now belongs to
		/// and a default file name, and its file is moved to that new location.
		/// </summary>
		/// <param name="sNewParentKey">The new parent item</param>
		/// <param name="sParentType">The new parent item type</param>
		/// <param name="sChildType">The item type of this item</param>
		/// <param name="bRenumber">Passed on to the base move</param>
		/// <returns>Whether the move succeeded</returns>
		public override bool MoveItem(string sNewParentKey, string sParentType, string sChildType, ref Boolean bRenumber)
		{
			Boolean bItemMoved = base.MoveItem(sNewParentKey, sParentType, sChildType, ref bRenumber);

			try
			{
				if (bItemMoved)
				{
					// Retrieve current file name
					string sOrgFileName = GetFileName();

					string sBookParent = Application.Item.GetParentContFromKey(ItemKey, BLOB);

					string sRealBookFolderName = String.Empty;

					// Without a book parent, SUBJECT1 is cleared.
					if (sBookParent.Length > 0)
						sRealBookFolderName = Application.Item.GetFileFolderNameForBook(sBookParent);

					ItemDataRow["SUBJECT1"] = sRealBookFolderName;
					ItemDataRow["SUBJECT2"] = GetDefaultFileName(Path.GetExtension(GetFileName()));
					Commit();

					// Overwrite file in its new location
					m_sCachedFileName = string.Empty;
					string sNewFileName = GetFileName();
					DornenoFso.CreateDirectory(Path.GetDirectoryName(sNewFileName));
					// File.Move throws if the target already exists. The exception is caught, and
					// false is returned even though the base move has already happened.
					File.Move(sOrgFileName, sNewFileName);
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
				bItemMoved = false;
			}

			return bItemMoved;
		}

		#region PDF related calls

		/// <summary>
		/// Gets the PDF of this BLOB as a stream.
		/// </summary>
		/// <returns></returns>
		public Stream GetPdfStream()
		{
			if (IsScan && !ScanPdfExists)
			{
				ToPDF();
			}

			// A scan is always served from its PDF file, which the ToPDF call above creates when
			// it is missing.
			if (HasPDF || IsScan)
			{
				return new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			}
			else
			{
				// Requesting a PDF convertion and waiting until a PDF is available.
				string value = Dorneno.DornenoDoc.DornenoGlobal.SendCallToConvertToPdf(Application, ItemKey, string.Empty, Application.User.UserName, false, false, false);

				if (string.IsNullOrEmpty(value))
				{
					int iMaxSecsToWait = 240;
					int iIterator = 0;
					bool bTmpHasPdf = false;

					// The loop polls every 250 ms for up to 240 iterations, which is about 60
					// seconds. The variable name counts these as seconds, but they are quarter
					// seconds. Past that limit an exception is thrown.
					while (!bTmpHasPdf)
					{
						iIterator++;
						if (iIterator > iMaxSecsToWait)
						{
							throw new Exception("Pdf conversion not supported");
						}

						Thread.Sleep(250);
						bTmpHasPdf = DornenoGlobal.ConvertNullToBool(Application.Item.QueryField("BOL8", ItemKey, false));
					}

					//After a PDF was available set the value of the memory stream.
					if (bTmpHasPdf)
					{
						// The cached file name is cleared so FileName resolves again once BOL8 is
						// set.
						m_sFileName = string.Empty;
						ItemDataRow["BOL8"] = bTmpHasPdf;
						MemoryStream xMemStream = new MemoryStream();
						DornenoGlobal.CopyStream(new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), xMemStream, true, false);
						xMemStream.Position = 0;
						// The converted file is copied into memory first, so the returned stream
						// stays readable after the file is deleted and BOL8 is reset to 0.
						DornenoFSO.DeleteFile(FileName);
						Application.DataConn.SqlExec("UPDATE ITEM SET BOL8 = '0' WHERE ITEM_KEY = " + Application.DataConn.SqlEncode(ItemKey));
						return xMemStream;
					}
				}
			}

			return null;
		}

        /// <summary>
        /// This method checks whether the 3-status PDF has been created already for the current scan.
        /// </summary>
        /// <returns>Whether the file has been created already or not.</returns>
        /// <remarks>
        /// </remarks>
        public bool ScanPdfExists
		{
			get
			{
				bool bPdfExists = false;

				try
				{
					string sPdfFile = string.Empty;
					string sPdfCreated = string.Empty;
					string sDbModified = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEM_TIMESTAMP"]);

					if (Application.Config.DatabaseFileStorageEnabled)
					{
                        // In database storage, a stored PDF counts only if the scan has at least
                        // one page.
                        if (DatabaseScan.ScanPages.Count > 0)
                        {
							IDbFileStorageFileRepresentation pdfFile = DatabaseScan.PDF;
						
							if( pdfFile!= null && pdfFile.Exists == true)
							{
								bPdfExists = true;
								sPdfCreated = Dorneno.DornenoDoc.DornenoGlobal.TimestampString(pdfFile.CreationDate);
							}
						}
					}
					else // Not DBFS
					{
						//Get the pdf path (from the foreign key column if a directory bucket is found, else from the current directory bucket
						sPdfFile = FileName;
						// Outside database storage, a PDF only counts when its DSC file exists as
						// well.
						if (DornenoFso.FileExists(DscFile))
						{
							bPdfExists = DornenoFso.FileExists(sPdfFile);
							if (bPdfExists)
							{
								sPdfCreated = Dorneno.DornenoDoc.DornenoGlobal.TimestampString(DornenoFso.GetLastWriteTime(sPdfFile));
							}
						}
					}


					// Delete possible old version
					// KOP-24745: Wanneer scannen voor 03.01.00 is gedaan en de server bijgewerkt word naar
					// 03.01.00 is er een probleem bij het aanpassen van scan in het document. De PDF word gerecreate,
					// terwijl er niets veranderd is. Met deze fix wordt dit opgelost.
					if ((sPdfCreated.Length > 0 && String.Compare(sPdfCreated, sDbModified) != 0) || Application.Config.IgnoreCachedPdfFilesOfScans)
					{
						bool bTest = false;

						if (Application.Config.DatabaseFileStorageEnabled)
						{
							bTest = true;
						}
						else
						{
							bTest = DornenoFso.DeleteFile(sPdfFile);
						}
						if (!bTest)
						{
							Trace.WriteLine("Could not delete PDF (creation time " + sPdfCreated + "): " + sPdfFile);
						}
						else
						{
							bPdfExists = false;
						}
					}
				}
				catch (Exception oException)
				{
					Trace.WriteLine(oException);
				}

				return bPdfExists;
			}
		}

		/// <summary>
		/// Converts the images found in the BLOB linked to the given scan 
		/// to a 3-status PDF and stores the PDF to the specified location
		/// </summary>
		/// <param name="sLocalTargetFileName">
		/// If specified, it is the full path/file.pdf to be created and stored.  This <b>CAN NOT</b> be a remote file!
		/// If not specified, the file is stored to a temporary file.
		/// If using a database store, the stored file is always regenerated
		///		This is the behaviour of the overriden ToPDF.
		/// </param>
		/// <exception cref="System.Exception">
		/// An exception is thrown if the sLocalTargetFileName is a remote file.
		/// </exception>
		/// <returns>The full path of the converted pdf. If using a database, the path to a temporary file.</returns>
		public string ToPDF(string sLocalTargetFileName)
		{
			// The check only applies when a target is given. An empty target means the PDF is only
			// produced at its own location or temp file.
			if (sLocalTargetFileName.Length > 0 && DornenoFso.IsRemote(sLocalTargetFileName))
			{
				throw new Exception("Cannot specify a remote file name as sLocalTargetFileName parameter");
			}

			string sPdfFile = string.Empty;

			try
			{
				string sDbModified = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEM_TIMESTAMP"]);
				bool bDscExists = false;
				string sDscFile = string.Empty;
				//Get the pdf path (from the foreign key column if a directory bucket is found, else from the current directory bucket
				if (Application.Config.DatabaseFileStorageEnabled)
				{
					// In database storage the PDF is built in a fresh temp file, and only when
					// there are scan pages. Otherwise sPdfFile stays empty.
					if (DatabaseScan.ScanPages.Count > 0)
					{
						bDscExists = true;
						sPdfFile = Path.GetTempFileName();
					}
				}
				else
				{
					sPdfFile = FileName;

                    sDscFile = DscFile;
                    
                    if (DornenoFSO.FileExists(sDscFile))
                    {
                        bDscExists = true;
                    }
				}

				if(bDscExists == false)
				{
					Trace.WriteLine("DSC file does not exist on the server.");
				}

				// ScanPdfExists may delete a stale PDF as a side effect, so after this check only
				// a fresh PDF counts as present.
				if(ScanPdfExists == false)
				{

					// Is the PDF being created by another thread or process, then return?
					if(PdfaWriter.AlreadyCreatingPdf(sPdfFile, 60))
					{
						Trace.WriteLine(string.Format("The file {0} is already being created by another process or thread.",
                            System.IO.Path.GetFileName(sPdfFile)));
					}
					else
					{

						DataSet oDataSetScan = new DataSet("ITEM");
						string sSql = "SELECT ITEM_KEY, NUM1, NUM2, SUBJECT2, NUM3 FROM ITEM WHERE IT_PARENT_KEY=" + Application.DataConn.SqlEncode(ItemKey)
							+ " AND ITEMTYPE_KEY='SCAN' AND ITEM_DELETED IS NULL ORDER BY IT_SEQUENCE";
						Application.DataConn.SqlQuery(sSql, oDataSetScan, "ITEM", Db.Index.XIE30ITEM);
						if (oDataSetScan.Tables.Count > 0)
                        {
                            // Now get the items from the currently scanned time
                            DataTable oDataTableMarkings = GetScanMarkingsData(oDataSetScan.Tables[0]);
                            m_bSetPdfInfo = Application.Config.SetPdfInfo;
                            
                            DateTime dtStart = DateTime.Now;

                            using(PdfaWriter oPdfaWriter = new PdfaWriter(sPdfFile))
							{
								Application.Config.ConfigurePdfaWriter(oPdfaWriter);
								oPdfaWriter.BeginDocument();

								// Here we set up the variable for configuring the progress status
								m_iTotalScanPages = oDataSetScan.Tables[0].Rows.Count;
								if (m_bSetPdfInfo) // KOP-56724: Aanroep verwijderd, aangezien het uitsluitend gebruikt wordt bij SetPdfInfo
									m_sScanSequenceMacro = GetScanSequenceMacro();

								string sConvertMsg = Application.LoadString("SCANPDF_CONVERT_MSG").Replace("%2", m_iTotalScanPages.ToString());
								int iProgressPercentage = 0;
								bool bPdfConverted = false;
                                
                                for (int iCounter = 0; iCounter < oDataSetScan.Tables[0].Rows.Count; iCounter++)
								{
									m_iCurrentScanPage = iCounter + 1;
									// The page counter is 1-based, so the last page gives exactly
									// 100. For example, page 3 of 12 gives 3*100/12 = 25. The loop
									// only runs when there is at least one row, so the total is
									// never zero here.
									iProgressPercentage = (m_iCurrentScanPage * 100) / m_iTotalScanPages;

									Application.Item.Status = sConvertMsg.Replace("%1", m_iCurrentScanPage.ToString());
									Application.Item.SetProgress(iProgressPercentage);

									DataRow oScanRow = oDataSetScan.Tables[0].Rows[iCounter];
									sDscFile = DscFilePath(DornenoGlobal.ConvertNullAndTrim(oScanRow["SUBJECT2"]));

									// When the scan row's own SUBJECT2 does not resolve to a .DSC
									// path, the BLOB's own DSC file is used instead.
									if (sDscFile.EndsWith(".DSC") == false)
									{
                                        sDscFile = DscFile;
                                        
									}

									#region QR Scanning Flow

									string sDetectedQRCodeInImage = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT8"]);
                                    // A scan that originated as a file with a detected QR code
                                    // always takes its pages from the BLOB's own DSC file,
                                    // overriding the per-row path.
                                    if (this.OriginalFileIsScan && !string.IsNullOrEmpty(sDetectedQRCodeInImage))
									{
										sDscFile = DscFile;
									}
									#endregion
																
									if (AddScanToPdf(oPdfaWriter, oScanRow, sDscFile, oDataTableMarkings, oDataSetScan.Tables[0].Rows.Count))
									{
										bPdfConverted = true;
									}
								}

								// The parent's timestamp is only touched when at least one page
								// was actually added to the PDF.
								if (bPdfConverted)
								{
									string sParentOfScans = ParentItem;
									if (sParentOfScans.Length > 0)
									{
										Application.Item.SetItemTimeStamp(sParentOfScans);
									}
								}

								oPdfaWriter.EndDocument();
							}

							//KOP-47190: PDF signen met Dorneno.PDFSigningservice
							//
							using (var client = new PDFSigningServiceClient(Application))
							{
								// Signing happens after the writer is disposed, so it works on the
								// completed, closed file.
								client.PDFSign(sPdfFile);
							}

							//Set create-time of pdf-file to modify date of the document selected to convert
							//Used for conversion in case of mixed documents: for example image-files
							//and pdf-files within one document
							if(DateTime.Compare(DornenoGlobal.TimestampToDate(sDbModified), DateTime.MinValue) != 0)
							{
								Dorneno.DornenoDoc.DornenoFSO.SetLastWriteTime(sPdfFile, DornenoGlobal.TimestampToDate(sDbModified));
							}

							double xDuration = Math.Round(DateTime.Now.Subtract(dtStart).TotalSeconds, 3);
							Trace.WriteLine("PDF file " + sPdfFile +  " created in " + xDuration.ToString() + " seconds.");

							if(Application.Config.DatabaseFileStorageEnabled)
							{
								// In database storage the PDF was built in a temp file. It is read
								// into the store with the item timestamp and copied to the target,
								// then the temp file is removed.
								DatabaseScan.ReadPDFFromDisk(sPdfFile, DornenoGlobal.TimestampToDate(sDbModified));
								if (sLocalTargetFileName.Length > 0)
									DornenoFso.CopyFile(sPdfFile, sLocalTargetFileName, true);
								DornenoFso.DeleteFile(sPdfFile);
							}
						}
					}

					//KOP-47664: As a user I don't want every time a PDF-file to be stored on disk and copied to the AppCache
					//indien DatabaseFileStorage is ingeschakeld
					if (sLocalTargetFileName.Length > 0 && File.Exists(sPdfFile))
					{
						DornenoFso.CopyFile(sPdfFile, sLocalTargetFileName, true);
					}
				}
				else
				{
					if (sLocalTargetFileName.Length > 0)
					{
						if(Application.Config.DatabaseFileStorageEnabled)
							DatabaseScan.WritePDFToDisk(sLocalTargetFileName);
						else
							DornenoFso.CopyFile(sPdfFile, sLocalTargetFileName, true);
					}
					// In database storage the temp file returned gets the stored PDF.
					else if (Application.Config.DatabaseFileStorageEnabled && sPdfFile.Length > 0)
						DatabaseScan.WritePDFToDisk(sPdfFile);

				}

				return sPdfFile;
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}

			return string.Empty;
		}

		#endregion

		#region "Private Methods"

		/// <summary>
		/// Get the scan markings for the specified scans
		/// </summary>
		/// <param name="dtScans"></param>
		/// <returns>
		/// A DataTable containing the all the donnotations for the given scans. This data table is either null (when there are no scans) or has rows in it (types MARKINGS & STICKYNOTE)
		/// </returns>
		DataTable GetScanMarkingsData(DataTable dtScans)
		{
			DataTable dtScanMarkings = null;

			// With no scans, no query is run and null is returned. Callers must therefore accept a
			// null markings table.
			if (dtScans.Rows.Count > 0)
			{
				StringBuilder sbScanMarkingsSql = new StringBuilder("SELECT IT_PARENT_KEY, ITEM_CREATED_BY, ITEM_KEY, ITEMTYPE_KEY, NUM1, NUM2, NUM3, NUM4 FROM ITEM WHERE IT_PARENT_KEY"); // KOP-56393: NUM3, NUM4 als AND ITEMTYPE_KEY='MARKING' toegevoegd

				// With exactly one scan, a plain equality is used, so no list or comma trimming is
				// needed.
				if (dtScans.Rows.Count == 1)
				{
					// 1 scan
					sbScanMarkingsSql.Append("=" + Application.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(dtScans.Rows[0]["ITEM_KEY"])));
				}
				else
				{
					//To bad "IN (SELECT..)" doesn't work on all database platforms as we'd like
					sbScanMarkingsSql.Append(" IN (");

					// Outside SQL Server, 100 or more scans are matched with a subquery instead of
					// a literal key list. The subquery selects every live scan of this BLOB again,
					// so it must stay in line with the filter used in ToPDF.
					if(Application.DataConn.DbType != DbProvider.SqlServer && dtScans.Rows.Count >= 100)
					{
						string sTempScanMarkingsSql = "SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY=" + Application.DataConn.SqlEncode(ItemKey)
							+ " AND ITEMTYPE_KEY='SCAN' AND ITEM_DELETED IS NULL";

						sbScanMarkingsSql.Append(Application.DataConn.AddIndexHint(sTempScanMarkingsSql, Db.Index.XIE30ITEM));
					}
					else
					{

						foreach (DataRow drScan in dtScans.Rows)
						{
							sbScanMarkingsSql.Append(Application.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(drScan["ITEM_KEY"])) + ",");
						}
					}
					sbScanMarkingsSql.Append(")");

					// Every key in the loop above is written with a trailing comma, so the last
					// "'," before the closing bracket is cut back to "'". The subquery branch
					// never adds that comma, so this has no effect there.
					sbScanMarkingsSql.Replace("',)", "')");
				}

				sbScanMarkingsSql.Append(" AND ITEMTYPE_KEY IN ('MARKING','STICKYNOTE') AND ITEM_DELETED IS NULL ORDER BY"
					+ " IT_PARENT_KEY, ITEMTYPE_KEY, ITEM_KEY");

				DataSet oDataSetMarkings = new DataSet("MARKINGS");

				Application.DataConn.SqlQuery(sbScanMarkingsSql.ToString(), oDataSetMarkings, "MARKINGS", Db.Index.XIE30ITEM);

				// Null is also returned when the query yields no rows, so a non-null result always
				// holds at least one marking or sticky note.
				if (oDataSetMarkings.Tables.Count > 0)
				{
					if(oDataSetMarkings.Tables[0].Rows.Count > 0)
					{
						dtScanMarkings = oDataSetMarkings.Tables[0];
					}
				}
			}

			return dtScanMarkings;

			}

		#endregion
	}
}
