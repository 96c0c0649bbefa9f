using System;
using System.IO;
using System.Data;
using System.Diagnostics;
using System.Collections;
using System.Xml;


using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;
using Dorneno.FileComparers;
using System.Collections.Generic;
using System.Threading;
using System.Web;

namespace Dorneno.GaltaNias
{
	public partial class OGaltaNiaBlob : OGaltaNia, IGaltaNiaBlob
	{
        /// <summary>
        /// Looks up a value in the .DSI file that sits beside a scanned page, but only when the
        /// page lies under the current user's scan source folder, with %USER% replaced by the user
        /// name. For example, page C:\Scan\jan\page.003 under that folder reads key "003" from
        /// C:\Scan\jan\page.DSI in the given section. A page outside the folder, a missing DSI file
        /// or any exception gives back sDefault.
        /// </summary>
        private string GetValueFromDsi(string sScanPageFileName, string sSection, string sDefault)
		{
			try
			{
				string sRootPath = Path.GetDirectoryName(sScanPageFileName);
				string sScanPath = Application.Config.ScanSource.Replace("%USER%", Application.User.UserName);
				// Plain case-sensitive prefix test, so a page stored elsewhere never reads a DSI
				// file.
				if (sRootPath.StartsWith(sScanPath))
				{
					string sScanPageShort = Path.GetFileNameWithoutExtension(sScanPageFileName);
					string sDsiPathFile = DornenoGlobal.AssemblePath(sRootPath, sScanPageShort + ".DSI");
					if (DornenoFSO.FileExists(sDsiPathFile))
					{
						IniFile DornenoDsicFile = new IniFile(sDsiPathFile, Application.Config);
						// Determine extra field
						string sKey = Path.GetExtension(sScanPageFileName).Replace(".", "");
						return DornenoDsicFile.IniReadValue(sSection, sKey, sDefault);
					}
				}
			}
			catch (Exception eGDVFD)
			{
				Trace.WriteLine(eGDVFD);
			}
			return sDefault;
		}

		/// <summary>
		/// Picks the DSC container file under ScanRoot that a TIFF page should go into, moving on
		/// to a numbered postfix while the chosen file would grow beyond MAX_DSC_SIZE. The postfix
		/// found is cached under a key built from the unconverted short path, so later calls start
		/// at the last postfix used instead of probing from the first file again.
		/// </summary>
		private string GetDscFilePath(string sShortPath, string sTiffPage)
		{
			try
			{
				string sDscFilePath = string.Empty;
                string sDscPostfix = string.Empty;
                string sLastDscKey = "LastDSCFilePostfix" + sShortPath;

                // A cache miss leaves the postfix unset, and the next line turns it into a usable
                // string before it is appended to the file name.
                Application.Cache.StaticCache.TryGetValue(sLastDscKey, out sDscPostfix);
                sDscPostfix = DornenoGlobal.ConvertNullAndTrim(sDscPostfix);

                sShortPath = DornenoGlobal.GetDscName(sShortPath);

				// The loop ends at the first file that has room for the page, or at a file that
				// does not exist yet, because a missing file counts as length 0.
				for (;;)
				{
					sDscFilePath = Application.Config.ScanRoot;
                    sDscFilePath = DornenoGlobal.AssemblePath(sDscFilePath, sShortPath + sDscPostfix + ".DSC");

					// Read existing DSC File
					long iDscLength = 0;
					if (File.Exists(sDscFilePath))
					{
						FileInfo fileDscFile = new FileInfo(sDscFilePath);
						iDscLength = fileDscFile.Length;
					}

					// Determine new file length
					FileInfo fileTifFile = new FileInfo(sTiffPage);
					// A page larger than the limit can only ever go into an empty file. If the
					// current file is missing or empty, the loop stops and uses it; otherwise the
					// postfix moves on.
					if (fileTifFile.Length > MAX_DSC_SIZE)
					{
						if (iDscLength > 0)
						{
                            // The leading "0" lets an empty postfix parse as 0. So "" becomes
                            // "001", and "001" parses as 1 and becomes "002".
                            sDscPostfix = ((Convert.ToInt32("0" + sDscPostfix) + 1).ToString("000"));
						}
						else
						{
							break;
						}
					}

					// For example, a file that is already near the limit plus a page that would
					// push it over makes the next pass check the file with the next postfix.
					if (iDscLength + fileTifFile.Length > MAX_DSC_SIZE)
					{
                        sDscPostfix = ((Convert.ToInt32("0" + sDscPostfix) + 1).ToString("000"));
						continue;
					}
					break;
				}
                // The unnumbered first file is never recorded, so a path with no cache entry
                // starts from the unnumbered file again.
                if (sDscPostfix.Length > 0)
                {
                    Application.Cache.StaticCache.TryAdd(sLastDscKey, sDscPostfix);
                }
				// Return name of file
				return sDscFilePath;
			}
			catch (Exception eGDFP)
			{
				Trace.WriteLine(eGDFP);
			}
			// An empty string means the path could not be worked out because an exception was
			// traced.
			return string.Empty;
		}

		#region Store Functions

        public bool StoreFile(string sDocumentItemKey, string sFilePath, string sTargetName)
        {
            // Same as the overload below, with no blank file requested.
            return StoreFile(sDocumentItemKey, sFilePath, sTargetName, false);
        }

		/// <summary>
		/// Works out the folder for an uploaded file and passes it to StoreFileInternal. With
		/// database storage, no folder is needed and both paths are passed as empty strings.
		/// </summary>
		public bool StoreFile(string sDocumentItemKey, string sFilePath, string sTargetName, bool bCreateBlankFile)
		{
            if (Application.Config.DatabaseFileStorageEnabled)
            {
                return StoreFileInternal(sFilePath, String.Empty, sTargetName, String.Empty, bCreateBlankFile);
            }

            string sTargetPath = Application.Config.DocRoot;
            string sShortPath = string.Empty;
			try
			{
                // Keys are compared case-insensitively. Templates go under DotRoot, mailing images
                // under DocRoot\Email\MAILINGPICS, and everything else under the folder of its
                // document container.
                if (String.Compare(sDocumentItemKey, "DOCUMENTTEMPLATE", true) == 0)
                {
                    sTargetPath = Application.Config.DotRoot;
                }
                else if (String.Compare(sDocumentItemKey, "HTMLMAILINGIMAGES", true) == 0)
                {
                    // Email images
                    sShortPath = "MAILINGPICS";
                    sTargetPath = DornenoGlobal.AssemblePath(sTargetPath, "Email\\" + sShortPath);
                }
                else
                {
                    // When the container or its folder name cannot be found, only a trace is
                    // written. The file then lands directly in DocRoot with an empty short path.
                    string sDocsKey = Application.Item.GetParentContFromKey(sDocumentItemKey, "DOCUMENT");
                    if (sDocsKey.Length > 0)
                    {
                        sShortPath = Application.Item.GetFileFolderNameForBook(sDocsKey);
                        if (sShortPath.Length > 0)
                        {
                            sTargetPath = DornenoGlobal.AssemblePath(sTargetPath, sShortPath);
                        }
                        else
                        {
                            Trace.WriteLine("Short path is empty");
                        }
                    }
                    else
                    {
                        Trace.WriteLine("Parent container can't be found");
                    }
                }

                // This is false only when DocRoot itself is empty, which makes the method return
                // false without storing.
                if (sTargetPath.Length > 0)
                {
                    return StoreFileInternal(sFilePath, sTargetPath, sTargetName, sShortPath, bCreateBlankFile);
                }
			}
			catch (Exception eSFin)
			{
				Trace.WriteLine(eSFin);
			}
			return false;
		}

        public bool IsTemplate
        {
            get
            {
                // Trimmed, case-sensitive comparison of the parent key, whereas IsPDFTemplate
                // compares case-insensitively.
                return String.Compare(DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["IT_PARENT_KEY"]), "DOCUMENTTEMPLATE") == 0;
            }
        }

        public bool IsXSDSchema
        {
            get
            {
                return String.Compare(DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["IT_PARENT_KEY"]), "XSDSCHEMATEMPLATE") == 0;
            }
        }

        public bool IsPDFTemplate
        {
            get
            {
                return String.Compare(DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["IT_PARENT_KEY"]), "PDFDOCUMENTTEMPLATE", true) == 0;
            }
        }

        public bool UpdateTemplate(string sFileOnClient)
        {
            // Only document templates and XSD schemas are updated here; PDF templates and other
            // items return false.
            if (IsTemplate || IsXSDSchema)
            {
                // BOL1 decides whether a new version is created. StoreFileInternal resets this
                // flag to "0" on every store.
                bool bCreateVerionFile = DornenoGlobal.ConvertNullToBool(ItemDataRow["BOL1"]);
                return Update(sFileOnClient, bCreateVerionFile);
            }
            return false;
        }

		/// <summary>
		/// Resolves the content-control file to the blob it came from, loads that blob's parent
		/// item through the expiring cache, and passes both on to the overload. Exceptions are
		/// traced and swallowed, so a file that is not valid simply changes nothing.
		/// </summary>
		public void UpdateParentItemFromContentControl(string sFilePath)
		{
            try
            {
                IGaltaNiaBlob outThisBlob;
                if (DornenoGlobal.IsValidContentControlFile(sFilePath, this.Application, out outThisBlob))
                {
                    IGaltaNia idi = GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(((IGaltaNia)outThisBlob).ParentItem, Application);

                    // be able to pass on the blobkey of the content control source (needed for refreshing the blob)
                    if (((IGaltaNia)outThisBlob).ItemKey != null && ((IGaltaNia)outThisBlob).ItemKey.Length > 0)
                        idi.DisplayContext["BlobKeyForContentControl"] = ((IGaltaNia)outThisBlob).ItemKey;

                    UpdateParentItemFromContentControl(idi, sFilePath);
                }
            }
            catch (Exception exception)
            {
                Trace.Write(exception);
            }
		}

		/// <summary>
		/// Overloaded
		/// </summary>
		public void UpdateParentItemFromContentControl(IGaltaNia di, string sFilePath)
		{
			// Reads the content control values from the file and builds a ContentControlFields XML
			// document. The document holds one element per field that exists as a column on the
			// item and whose value differs from the stored one. It then hands this to the item and
			// commits; without edit rights it returns silently.
			try
			{
				// TypeRight checking in galtaNia update function
				if (!di.Rights.MayEdit)
				{
					return;
				}

				Hashtable htCCFields = new Hashtable();

				// A null handler leaves the table empty, so an empty XML document is still passed
				// on and committed. A handler of any other type fails the cast, and the exception
				// is traced below.
				DornenoTemplateFile dtf = DornenoTemplateFile.GetInstance(System.IO.Path.GetExtension(sFilePath), true);
				if (dtf != null)
				{
					htCCFields = ((DornenoOpenXmlContentControlTemplate)dtf).GetContentControlFieldValues(sFilePath);
				}

				// create XML data
				XmlDocument xmlDoc = new XmlDocument();
				XmlElement rootElement = xmlDoc.CreateElement("ContentControlFields");
				xmlDoc.AppendChild(rootElement);

				foreach (DictionaryEntry de in htCCFields)
				{
					// Field names are compared with their merge macro removed, so only the bare
					// column name is matched against the item's columns.
					string sCCField = DornenoMerge.RemoveMacroFromMergeField(DornenoGlobal.ConvertNullAndTrim(de.Key));
					if (di.ItemDataRow.Table.Columns.Contains(sCCField))
					{
						string sCCValue = DornenoGlobal.ConvertNullAndTrim(de.Value);
                        
                        // Date fields are parsed and rewritten through DateTime.ToString so they
                        // compare in the same form as the stored value. Text that cannot be parsed
                        // (MinValue) counts as empty.
                        if (Dorneno.DornenoApp.App.ItemFieldType(sCCField) == Dorneno.DornenoApp.App.FieldType.DateTime && sCCValue.Length > 0)
                        {
                            DateTime dtValue = DornenoGlobal.StringToDate(sCCValue);
                            sCCValue = dtValue == DateTime.MinValue ? String.Empty : dtValue.ToString();
                        }

                        // The comparison ignores case, so a stored "Yes" and a control value "YES"
                        // produce no element.
                        if (string.Compare(DornenoGlobal.ConvertNullAndTrim(di.ItemDataRow[sCCField]), sCCValue, true) != 0)
						{
							XmlElement ccXmlElement = xmlDoc.CreateElement(sCCField);
							// The element holds the trimmed raw control value, not the
							// date-normalized text used for the comparison.
							ccXmlElement.InnerText = DornenoGlobal.ConvertNullAndTrim(de.Value);
							rootElement.AppendChild(ccXmlElement);
						}
					}
				}

				di.UpdateItemFromContentControl(xmlDoc);
				di.Commit();
			}
			catch (Exception exception)
			{
				Trace.Write(exception);
			}
		}

        /// <summary>
        /// Makes a file name distinct among the parent's live blobs when storing in the database.
        /// It counts siblings whose upper-cased SUBJECT2 matches NAME%.EXT%, and appends "_" plus
        /// that count when there are any. For example, with report.docx and report_1.docx already
        /// present, the pattern REPORT%.DOCX% counts 2 and gives report_2.docx. A null or empty
        /// name, or any exception, returns the input unchanged.
        /// </summary>
        private string CorrectFileNameForDBStorage(string sTargetFile)
        {
            string sTargetFileName = sTargetFile;
            try
            {
                if (sTargetFile != null && sTargetFile.Length > 0)
                {
                    // Determine if file is one of a kind.
                    DataSet ds = new DataSet();

                    string sFileNameWCWildcards = Path.GetFileNameWithoutExtension(sTargetFile) + "%" + Path.GetExtension(sTargetFile) + "%";

                    string sSqlOper = "SELECT COUNT(*) as FILESCOUNT FROM ITEM WHERE " +
                        "IT_PARENT_KEY = " + Application.DataConn.SqlEncode(ParentItem) +
                        " AND ITEMTYPE_KEY = '" + BLOB + "' AND " +
                        Application.DataConn.UpperWhenNeeded("SUBJECT2") +
                        " LIKE " + Application.DataConn.SqlEncode(sFileNameWCWildcards.ToUpper()) +
                        " AND ITEM_DELETED IS NULL";
                    // The result is read from the "ITEM" table; a COUNT query yields exactly one
                    // row.
                    Application.DataConn.SqlQuery(sSqlOper, ds, "ITEM", Db.Index.IX_ITEM_30);

                    if (ds != null && ds.Tables.Count > 0)
                    {
                        int nFilesCount = DornenoGlobal.ConvertNullToInt32(ds.Tables["ITEM"].Rows[0]["FILESCOUNT"]);
                        if (nFilesCount > 0)
                        {
                            // Yes, change it into something unique
                            sTargetFileName = Path.GetFileNameWithoutExtension(sTargetFile) + "_" + nFilesCount.ToString() + Path.GetExtension(sTargetFile);
                        }
                    }
                }
            }
            catch (Exception eCFN)
            {
                Trace.Write(eCFN);
            }
            return sTargetFileName;
        }
		/// <summary>
		/// Stores the file either as a database binary or as a file on disk, records names and
		/// paths in the item row, and commits. On disk it ensures the folder, picks the target
		/// file, copies the source or creates an empty file, and mirrors into the checkout folder.
		/// It returns true only after the commit succeeds; any exception is traced and yields
		/// false.
		/// </summary>
		private bool StoreFileInternal(string sSourceFilePath, string sTargetPath, string sTargetFileName, string sShortPath, bool bCreateBlankFile)
		{
			bool bReturn = false;
			string sTargetFile = String.Empty;
            long fileSize = -1;
			try
			{
				sTargetFileName = sTargetFileName.Trim();

				// The untouched name is kept for external templates, which store it as given in
				// SUBJECT2.
				string sTargetFileNameOrg = sTargetFileName;

				// Test for word file
				if (DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT2"]).Length == 0)
				{
					string sShortName = CalculateFileNameMacro(ParentItem);
					// A PDF whose name already starts with the macro and "_" is not prefixed
					// twice. For example, with macro 1234, 1234_scan.pdf stays as it is.
					if (sTargetFileName.StartsWith(sShortName + "_") && sTargetFileName.ToLower().EndsWith(_PDF))
					{
						sShortName = String.Empty;
					}
					sTargetFileName = DornenoGlobal.GetFileNameWithPrefix(sShortName, sTargetFileName);
				}

                if (Application.Config.DatabaseFileStorageEnabled)
                {
                    sTargetFile = sTargetFileName;

                    // SUBJECT2 receives the de-duplicated name, while a blank file created below
                    // uses the name before de-duplication.
                    ItemDataRow["SUBJECT2"] = CorrectFileNameForDBStorage(sTargetFile);

                    // If the source cannot be read, a blank file is created only when the caller
                    // asked for one; otherwise false is returned without a commit.
                    if (DatabaseBlob.ReadFromDiskToDefault(sSourceFilePath))
                    {
                        // The recorded size is taken from the stored binary, for the daily usage
                        // figure below.
                        fileSize = DatabaseBlob.CurrentFileVersion.DefaultFileRepresentation.DBinary.FileSize;
                        bReturn = true;
                    }
                    else if (bCreateBlankFile)
                    {
                        fileSize = 0;
                        DatabaseBlob.CreateBlankFile(sTargetFile);
                        bReturn = true;
                    }
                    else
                    {
                        Trace.WriteLine("File could not be read from disk or written into database. Blobkey: " + ItemKey);
                        return false;
                    }
                }
                else
                {
                    if (!DornenoFso.DirectoryExists(sTargetPath))
                    {
                        DornenoFso.CreateDirectory(sTargetPath);
                    }
                    if (!DornenoFso.DirectoryExists(sTargetPath))
                    {
                        DornenoFso.CreateDirectory(sTargetPath);
                    }

                    // Determine file name
                    if (bCreateBlankFile || !this.IsXSDSchema)
                    {
                        sTargetFile = DornenoGlobal.CorrectTargetFile(sTargetPath, sTargetFileName);
                    }
                    else
                    {
                        sTargetFile = DornenoGlobal.AssemblePath(sTargetPath, sTargetFileName);
                    }

                    bool bExternalTemplate = false;
                    // For an external template, SUBJECT2 keeps the original name and no empty file
                    // is created on disk.
                    if (this.IsTemplate && Application.Config.IsExternalTemplate(sTargetFile))
                    {
                        bExternalTemplate = true;
                        ItemDataRow["SUBJECT2"] = sTargetFileNameOrg;
                    }
                    else
                    {
                        ItemDataRow["SUBJECT2"] = Path.GetFileName(sTargetFile);
                    }

                    // A real source is copied over the target, and the target's write time is set
                    // to now.
                    if (!bCreateBlankFile && sSourceFilePath != null && sSourceFilePath.Length > 0)
                    {
                        DornenoFso.CopyFile(sSourceFilePath, sTargetFile);
                        DornenoFSO.SetLastWriteTime(sTargetFile, DateTime.Now);
                    }
                    else if (bExternalTemplate == false)
                    {
                        // A blank request truncates any existing file. Without a source or a blank
                        // request, an existing file is left as it is and only a missing one is
                        // created empty.
                        if ((bCreateBlankFile || !File.Exists(sTargetFile)))
                        {
                            File.Create(sTargetFile).Close();
                        }
                    }

                    // The size is measured on disk after copying, so it reflects the file actually
                    // stored.
                    fileSize = Dorneno.DornenoDoc.DornenoFSO.FileLength(sTargetFile);

                    CopyFileToCheckoutLocation(sTargetPath, sTargetFile, sSourceFilePath, bCreateBlankFile);
                }

                if (Application.Config.MeasureDiskUsage)
                {
                    Application.DailyUsage.UpdateDailyUsage(DornenoDailyUsage.UsageAction.ActionUpload, fileSize);
                }

                if (!Application.Config.DatabaseFileStorageEnabled)
                {
                    // The short path is stored with a leading and trailing separator. On Windows,
                    // "ABC" becomes "\ABC\", and an empty short path becomes "\".
                    string sPath = sShortPath;
                    if (!sPath.StartsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        sPath = Path.DirectorySeparatorChar + sPath;
                    }
                    if (!sPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        sPath = sPath + Path.DirectorySeparatorChar;
                    }

                    ItemDataRow["SUBJECT1"] = sPath;
                }

                // Storing a file clears BOL1, the flag UpdateTemplate reads to decide on a new
                // version.
                ItemDataRow["BOL1"] = "0";

                if (Application.Config.UseVersionManagement)
                {
                    if (!Application.Config.DatabaseFileStorageEnabled)
                    {
                        // Applications whose id starts with "CONNECT-" skip the first version
                        // file, but BOL9 is still set below.
                        if (!Application.AppId.StartsWith("CONNECT-"))
                        {
                            // Create first version file
                            CreateFirstVersionFile(sTargetFile);
                        }
                    }
                    ItemDataRow["BOL9"] = "1";
                }

                // A template's TEXT1 is filled from the file name only when it is empty, so an
                // existing title is kept.
                if (this.IsTemplate && DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT1"]).Length == 0)
                {
                    ItemDataRow["TEXT1"] = System.IO.Path.GetFileNameWithoutExtension(sTargetFile);
                }

                if (Application.Config.FullTextDirectUpdate)
                {
                    IndexContentsInMemoField();
                }

                // The upload event runs and the metadata fields are filled before the commit, so
                // hash and size are saved in the same commit.
                Application.ItemEvent("UPLOAD", this);
                UpdateBlobMetaData();
                base.Commit();
                bReturn = true;
			}
			catch (Exception eSFin)
			{
				Trace.WriteLine(eSFin);
			}
			return bReturn;
		}
        /// <summary>
        /// Writes the hash, the size and the hash algorithm of the file at LocalPath into item
        /// columns. Each value is written only when the config names a column for it. LocalPath is
        /// cached once computed, and may point to a local copy rather than the stored file.
        /// Exceptions are traced, leaving the fields as they were.
        /// </summary>
        public void UpdateBlobMetaData()
        {
            try
            {
                string localPath = LocalPath;
                string DBsizeField = Application.Config.FileSizeField;
                string DBhashField = Application.Config.FileHashField;
                string DBhashalgorithmField = Application.Config.FileHashAlgorithmField;
                if (!string.IsNullOrEmpty(DBhashField))
                {
                    this.ItemDataRow[DBhashField] = Encryption.GetFileHash(Application.Config.FileHashAlgorithm, localPath);
                }
                if (!string.IsNullOrEmpty(DBsizeField))
                {
                    this.ItemDataRow[DBsizeField] = Dorneno.DornenoDoc.DornenoFSO.FileLength(localPath);
                }
                if (!string.IsNullOrEmpty(DBhashalgorithmField))
                {
                    this.ItemDataRow[DBhashalgorithmField] = DornenoGlobal.ConvertNullAndTrim(Application.Config.FileHashAlgorithm);
                }
            }
            catch (Exception eBMD)
            {
                Trace.WriteLine(eBMD);
            }
        }

		/// <summary>
		/// When the current user has the item checked out, mirrors the stored file into a subfolder
		/// named after the user under the target path. With a readable source the file is copied
		/// there; otherwise an empty file of the same name is created. Exceptions are traced and
		/// swallowed.
		/// </summary>
		private void CopyFileToCheckoutLocation(string sTargetPath, string sTargetFile, string sSourceFilePath, bool bCreateBlankFile)
		{
			try
			{
				// Determine if we need to copy
				string sChkTargetPath = string.Empty;
				string sChkTargetFile = string.Empty;
				if (MayCheckInOutItem() == Dorneno.DornenoApp.App.CheckInOutStatus.UserCheckedOut)
				{
					// Assemble path
					if (sTargetPath.Length > 0)
					{
						sChkTargetPath = DornenoGlobal.AssemblePath(sTargetPath, Application.User.UserName);
					}

					if (sTargetFile.Length > 0)
					{
						sChkTargetFile = DornenoGlobal.AssemblePath(sChkTargetPath, Path.GetFileName(sTargetFile));
					}

					if (!bCreateBlankFile && sSourceFilePath.Length > 0 && DornenoFso.FileExists(sSourceFilePath))
					{
						if (!DornenoFSO.DirectoryExists(sChkTargetPath))
						{
							DornenoFSO.CreateDirectory(sChkTargetPath);
						}

						DornenoFso.CopyFile(sSourceFilePath, sChkTargetFile);
					}
					else
					{
						File.Create(sChkTargetFile).Close();
					}
				}
			}
			catch (Exception eBlob)
			{
				Trace.WriteLine(eBlob);
			}
		}

		/// <summary>
		/// Starts creation of a version file for non-scan blobs on disk. Database storage returns
		/// at once.
		/// </summary>
		public void CreateFirstVersionFile(string sTargetFile)
		{
            string sVersionFile = String.Empty;
			try
			{
                if (Application.Config.DatabaseFileStorageEnabled) 
                {
                    return;
                }
                
                if (!this.OriginalFileIsScan)
				{
                    long versionNr = 0;
                    
					// If targetfile is null, you create version file for a scan or fax
					if (sTargetFile == null)
					{
						sTargetFile = FileName;

                        string versionDir = GetVersionDirectory();

                        sVersionFile = GetFileVersionName(versionDir, Path.GetFileName(sTargetFile));
                    }
					else if(DornenoGlobal.IsNumeric(sTargetFile, DornenoGlobal.IsNumericCheck.NoLocalOrGlobale))
					{
						// For example, "3" gives versionNr 3. The check below then creates version
						// 3 even if that file already exists.
						versionNr = DornenoGlobal.ConvertNullToInt64(sTargetFile);

						sTargetFile = FileName;

						sVersionFile = GetFileVersionName(versionNr);
					}
					else
					{
						sVersionFile = GetFileVersionName(1);
					}

					// Create versionfile
					if(sVersionFile.Length > 0)
					{
						// Check if versionfile exists
						if(versionNr > 0 || !DornenoFso.FileExists(sVersionFile))
						{
							// Creation runs on a new thread, so this method returns before the
							// version file exists.
							Thread threadVersionFile = new Thread(new ThreadStart(delegate() 
								{ 
                                    DornenoGlobal.SendCallToCreateVersionFile(sTargetFile, sVersionFile, false, false, Application);
                                }
                            ));
							threadVersionFile.Start();
						}
					}
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
			}
		}

        /// <summary>
        /// Gives the folder that holds version files, which is the blob directory plus the parent's
        /// IT_SEQUENCE. Symbolic blobs delegate to their target blob. Without an explicit
        /// directory, GetDirectory(false) is used, ignoring checkout state. For example,
        /// D:\Docs\ABC with parent sequence 42 gives D:\Docs\ABC\42. After an exception, whatever
        /// was computed so far is returned.
        /// </summary>
        internal string GetVersionDirectory(string sBlobDirectory = null)
        {
            try
            {
                if (IsSymbolicBlob && TargetBlob!=null && TargetBlob is OGaltaNiaBlob)
                    return ((OGaltaNiaBlob)TargetBlob).GetVersionDirectory(sBlobDirectory);

                if (sBlobDirectory == null)
                    sBlobDirectory = GetDirectory(false);

                sBlobDirectory = DornenoGlobal.AssemblePath(sBlobDirectory, Application.Item.QueryField("IT_SEQUENCE", ParentItem));
            }
            catch (Exception eBMD)
            {
                Trace.Write(eBMD);
            }

            return sBlobDirectory;
        }

		public bool StoreTemplateFile(string sFilePath, string sTargetName)
		{
            return StoreTemplateFile(sFilePath, sTargetName, false);
        }
        
        /// <summary>
        /// Stores a file for any of the three template kinds. On disk, the target is DotRoot plus
        /// the short path already recorded in SUBJECT1; with database storage, both paths stay
        /// empty. Other items are traced and return false.
        /// </summary>
        public bool StoreTemplateFile(string sFilePath, string sTargetName, bool bCreateBlankFile)
        {
            bool bReturn = false;
			if (this.IsTemplate || this.IsXSDSchema || this.IsPDFTemplate)
			{
                string sTargetPath = string.Empty;
                string sShortPath = string.Empty;

                if (!Application.Config.DatabaseFileStorageEnabled)
                {
                    sShortPath = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT1"]);
                    sTargetPath = DornenoGlobal.AssemblePath(Application.Config.DotRoot, sShortPath);
                }

                bReturn = StoreFileInternal(sFilePath, sTargetPath, sTargetName, sShortPath, bCreateBlankFile);
			}
            else
            {
                Trace.WriteLine("Item is not a Template. ItemKey : " + ItemKey);
            }
			return bReturn;
		}

		#endregion

		#region Get Functions

		/// <summary>
		/// Computed once and cached in m_sLocalPath; an empty result is computed again on the next
		/// read.
		/// </summary>
		public string LocalPath
		{
			get
			{
				if (m_sLocalPath.Length == 0)
				{
					m_sLocalPath = GetFileName();
				}

				return m_sLocalPath;
			}
		}

		public string OriginalPath
		{
			get
			{
				// Unlike LocalPath, this ignores checkout state, and is likewise cached after the
				// first non-empty result.
				if (m_sOrgPath.Length == 0)
				{
					m_sOrgPath = GetFileNameInternal(false);
				}

				return m_sOrgPath;
			}
		}

		/// <summary>
		/// Builds the full path of the blob's file. Database storage uses BLOB plus ItemKey. A scan
		/// with no TEXT8 reference uses FileName. Other blobs use their directory and file name.
		/// Scans then point to a derived PDF, and network files may be swapped for a local copy.
		/// </summary>
		private string GetFileNameInternal(bool bIncludeCheckOutStatus)
		{
			string sFileName = string.Empty;
            
			try
			{
                if (Application.Config.DatabaseFileStorageEnabled)
                {
                    sFileName = AssembleDirWithFileName(Path.Combine(BLOB + @"\\", ItemKey));
                }
                else if (ItemDataRow != null)
                {
                    string SOURCEBLOBKEYTOREF = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["TEXT8"]);
                    if (IsScan && string.IsNullOrEmpty(SOURCEBLOBKEYTOREF))
                    {
                        sFileName = FileName;
                    }
                    else
                    {
                        sFileName = AssembleDirWithFileName(GetDirectory(bIncludeCheckOutStatus));

                        if (IsScan)
                        {
                            // DSC file, assemble PDF file
                            sFileName = sFileName.ToUpper().Replace(".DSC", "") + "_" + (this.IsSymbolicBlob && this.TargetBlob != null ? ((IGaltaNia)this.TargetBlob).ItemKey.Trim() : ItemKey.Trim()) + _PDF;
                        }
                        else if (UseLocalCopy(sFileName))
                        {
                            sFileName = LocalCopy(sFileName);
                        }
                    }
                }
			}
			catch (Exception eGFN)
			{
				Trace.WriteLine(eGFN);
			}
			return sFileName;
		}

        /// <summary>
        /// Only UNC paths (starting with \\) qualify, and only when the config enables local
        /// copies. The request must come from a file viewer, marked either by the FileViewer
        /// display flag or by a web page whose name starts with "viewfile".
        /// </summary>
        private bool UseLocalCopy(string sFileName)
        {
            if (!string.IsNullOrEmpty(sFileName) && sFileName.StartsWith("\\\\") && Application.Config.FileViewerUseLocalCopyOfNetworkFile)
            {
                bool bUseLocalCopy = DornenoGlobal.ConvertNullToBool(this.DisplayContext["FileViewer"]);
                if (!bUseLocalCopy && HttpContext.Current != null)
                {
                    bUseLocalCopy = HttpContext.Current != null && CommonWeb.WebPageName.StartsWith("viewfile");
                }
                return bUseLocalCopy;
            }

            return false;
        }

        /// <summary>
        /// Reuses a local copy whose write time is within the tolerance of ITEM_TIMESTAMP.
        /// Otherwise it copies the file when it is no larger than the configured KB limit times
        /// 1024; a 500 KB limit allows 512000 bytes. Older copies are pruned first. In every other
        /// case, including failures, the network path is returned.
        /// </summary>
        private string LocalCopy(string sFileName)
        {
            try
            {
                string sLocalCopyDir = LocalCopyDirectory;
                if (sLocalCopyDir != null)
                {
                    string sItemTimeStamp = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEM_TIMESTAMP"]);

                    string sLocalCopy = Path.Combine(sLocalCopyDir, Path.GetFileName(sFileName));

                    if (File.Exists(sLocalCopy) && LocalCopyIsUpToDate(sLocalCopy, sItemTimeStamp))
                    {
                        return sLocalCopy;
                    }

                    // Determine file size
                    if (DornenoFSO.FileLength(sFileName) <= 1024 * Application.Config.FileViewerMaxFileSizeForLocalCopyKB)
                    {
                        DeleteOldLocalCopies(sLocalCopyDir);

                        CreateLocalCopy(sFileName, sLocalCopy, sItemTimeStamp);
                        return sLocalCopy;
                    }
                }
            }
            catch (Exception exception)
            {
                Trace.Write(exception);
            }
            return sFileName;
        }

        /// <summary>
        /// The copy's write time is set to the item timestamp, which is what LocalCopyIsUpToDate
        /// later compares against.
        /// </summary>
        private void CreateLocalCopy(string sFileName, string sLocalCopy, string sItemTimeStamp)
        {
            DateTime fileLocalTime = DornenoGlobal.TimestampToDate(sItemTimeStamp);
            if (File.Exists(sLocalCopy))
            {
                if (File.GetLastWriteTime(sLocalCopy) == fileLocalTime)
                {
                    return;
                }
                DornenoFso.DeleteFile(sLocalCopy);
            }
            File.Copy(sFileName, sLocalCopy, true);
            File.SetLastWriteTime(sLocalCopy, DornenoGlobal.TimestampToDate(sItemTimeStamp));
        }

        /// <summary>
        /// Files are sorted with SortFilesByAscendingDate and the first Length − 16 are deleted.
        /// For example, 20 files lose the first 4, and the new copy then makes 17.
        /// </summary>
        private void DeleteOldLocalCopies(string sLocalCopyDir)
        {
            string[] files = Directory.GetFiles(sLocalCopyDir);
            if (files.Length > 16)
            {
                Array.Sort(files, new SortFilesByAscendingDate());
                for (int i = 0; i < files.Length - 16; i++)
                {
                    DornenoFso.DeleteFile(files[i]);
                }
            }
        }

        private bool LocalCopyIsUpToDate(string sLocalCopy, string sItemTimeStamp)
        {
            // Always keep a 3 second tolerance since NTFS and FAT32 have timestamps with different precisions
            return Math.Abs(File.GetLastWriteTime(sLocalCopy).Subtract(DornenoGlobal.TimestampToDate(sItemTimeStamp)).TotalSeconds) < 3;
        }

        private string LocalCopyDirectory
        {
            get
            {
                try
                {
                    // For example, SUBJECT1 "\ABC\" gives TempPath\~lc\ABC. The folder is created
                    // when missing, and null is returned on failure, which LocalCopy treats as no
                    // local copy.
                    string localCopyDir = Path.Combine(Path.Combine(Application.Config.TempPath, "~lc"), DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT1"]).Trim('\\'));

                    if (!Directory.Exists(localCopyDir))
                    {
                        Directory.CreateDirectory(localCopyDir);
                    }
                    return localCopyDir;
                }
                catch (Exception exception)
                {
                    Trace.Write(exception);
                }
                return null;
            }
        }

		/// <summary>
		/// Gets the default filename .. which is (parent sequence)_(sequence).ext
		/// </summary>
		/// <param name="sExtension">the extension to use</param>
		public string GetDefaultFileName(string sExtension)
		{
			try
			{
				string sParentKey = ParentItem;
				string sParentSequence = Application.Item.QueryField("IT_SEQUENCE", sParentKey);
				string sBlobSequence = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["IT_SEQUENCE"]);
				string sDefaultFileName = Convert.ToString(sParentSequence + "_" + sBlobSequence);
				// The extension may come with or without a dot. Parent sequence 42, blob sequence
				// 7 and "pdf" give 42_7.pdf. A null extension throws here, and the method then
				// returns "".
				if(sExtension.StartsWith("."))
					return Convert.ToString(sDefaultFileName + sExtension);
				else
					return Convert.ToString(sDefaultFileName + "." + sExtension);
			}
			catch(Exception e)
			{
				Trace.WriteLine(e);
			}
			return "";
		}

		#endregion

		public bool Update(string sFileOnClient, bool bCreateNewVersion, bool bCompressed)
		{
            // Passes true as the last argument of UpdateInternal.
            return UpdateInternal(sFileOnClient, bCreateNewVersion, bCompressed, true);
		}
    }
}
