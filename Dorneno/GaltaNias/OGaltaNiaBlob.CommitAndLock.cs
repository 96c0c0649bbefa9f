/*
 * Handles a blob item's commit, file naming, scan header and footer text, and locking. Commit
 * compares the stored and edited file name (SUBJECT2) and renames templates or physical files,
 * together with their version files and companion PDFs. FileName builds the file path from row
 * fields, checkout status and configuration, and caches it in m_sFileName; clearing that field
 * makes the next read rebuild it. Scan headers and footers are merged from configured macros
 * against the parent item, cached without page numbers, then filled with the current page values.
 * Locks live as rows in WEBDAVLOCK: LockedBy reads the newest row, applies expiry and sets
 * m_lLockNextVersion, which Lock and LockNextVersion rely on.
 */
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDBFileStorage.Interfaces;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;


namespace Dorneno.GaltaNias
{
    /// <summary>
    /// Bestand (wijzigbaar)
    ///  </summary>
    public partial class OGaltaNiaBlob : OGaltaNia, IGaltaNiaBlob
    {
        /// <summary>
        /// <para>Initialiseert de properties die afhankelijk zijn van ItemDataRow.</para>
        /// <para>The blob's cache must be reset when a change to filename (SUBJECT2) or directory (SUBJECT1) is detected, or when explicitly told to do so.
        /// Otherwise operations on files (delete, copy, move) may fail due to mismatches between targeted and original paths.
        /// This case may be recognized by m_sFileName containing a string relative to HOME/temp/profilename/user/documents,
        /// which means that ItemDataRow['SUBJECT1'] was an empty string at the time that this OGaltaNiaBlob object was constructed.</para>
        /// <para>Using a raw ItemDataRow in a Where clause will give unwanted results if the row is outdated.
        /// In certain cases, for example in AddPage, the fields of this row have to be changed and this outdated ItemDataRow will fall
        /// out of sync with the actual database. Use a custom DataRow or call RefreshDataRow before you use it in such a situation.</para>
        /// </summary>
        public override void Reset()
        {
            // The base state is reset first, then each cached value here returns to its starting
            // marker (-1, 0, empty or null), so values that are computed on demand are rebuilt on
            // their next read.
            base.Reset();
            m_sLocalPath = string.Empty;
            m_sCachedFileName = string.Empty;
            m_iSignedPDF = -1;
            m_sOrgPath = string.Empty;
            m_iParentSequence = -1;
            m_sShortPath = string.Empty;
            // With m_sFileName empty, the FileName getter rebuilds the full path from GetDirectory
            // or ScanPdfFileName on its next read.
            m_sFileName = string.Empty;
            m_bSetPdfInfo = true;
            m_iVersionMgmt = -1;
            m_iTotalScanPages = -1;
            m_iCurrentScanPage = 0;
            m_lFileSize = -1;
            m_iFileExists = -1;
            m_dibTargetBlob = null;
            // Stays -1 until LockedBy reads a lock row whose scope has a third '|'-separated part.
            m_lLockNextVersion = -1;
            m_sVersion = null;
            m_bHtmlEmailingImage = false;
            m_sIndexingResult = null;
            m_iRotation = 0;
            m_dibSignedBlobStoredSeparately = null;
        }

        /// <summary>
        /// Synchroniseer de ItemDataRow met de database, geef wijzigingen in change-event door (ItemChanged), en
        /// initialiseer alle velden op basis van de ItemDataRow
        /// </summary>
        public override void Commit()
        {
            // The flag is set before any row handling and cleared in the finally block, so a call
            // made while a commit is running, including one reached from base.Commit, returns
            // without touching the row.
            if (m_bInsideCommit)
            {
                // Nested calls to the Commit function KAN endless logic DataRow handling opleveren!
                return;
            }

            // Every exception is traced and swallowed, so callers cannot tell from this method
            // whether the rename or base.Commit failed. The finally block still clears the
            // reentrancy flag.
            try
            {
                m_bInsideCommit = true;
                // has the file been renamed by the user?      
                if (ItemDataRow.RowState == DataRowState.Modified && !IsUserBlob)
                {
                    // The Modified check above guarantees that an Original row version exists;
                    // reading DataRowVersion.Original on an Added row would throw. Original is the
                    // name as loaded, and the current value is the user's edit.
                    string sOriginalFileName = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT2", DataRowVersion.Original]);
                    string sNewFileName = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT2"]);
                    // Surrounding backslashes are trimmed so a value like "\.Shared\" becomes
                    // ".Shared" and the leading-dot test below can match it.
                    string sDirectory = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT1"]).Trim('\\');
                    // has the file been renamed and is it allowed? Does also on 'TEMPLATE' types, if rights allow
                    bool bIsTemplate = IsTemplate || IsXSDSchema || IsPDFTemplate;

                    // Templates, XSD schemas and PDF templates may be renamed when the new
                    // extension is allowed, the directory is an allowed sub path not starting with
                    // '.', and either the admin app is running or the display context's ParentKey
                    // ends in TEMPLATE and the user may edit. Any other blob may be renamed only
                    // through CanRename, which also grants renaming to templates on its own.
                    bool bRenamingIsAllowed = (bIsTemplate
                        && (sNewFileName.Length == 0 || FileTypeIsAllowed(sNewFileName))  //existing templates can not be changed to a non allowed extension
                        && Application.Config.IsAllowedSubPath(sDirectory)
                        && !sDirectory.StartsWith(".")                             //forbidden to be changed to a preloaded directory name (which are prefixed with a '.')
                        && (Application.IsAdminApp
                            || (DornenoGlobal.ConvertNullAndTrim(((IDictionary)DisplayContext)["ParentKey"]).EndsWith("TEMPLATE") && Rights.MayEdit)))
                        || CanRename;

                    // Set when TEXT6 names a file that already exists beside the current file. It
                    // is passed on so the rename keeps the new extension and does not move the
                    // current file.
                    bool bHasBeenConverted = false;
                    // The row's SUBJECT2 goes back to the original name unless a branch below
                    // writes the final name. This keeps an unallowed or failed rename out of the
                    // database.
                    if (bIsTemplate || sOriginalFileName.Length > 0)
                    {
                        bool bDoIt = true;
                        if (!bIsTemplate)
                        {
                            // For non-templates, TEXT6 holds a target file name in the directory
                            // of FileName. If that file already exists, SUBJECT2 keeps the edited
                            // value and the cached path is dropped.
                            string sDstFileName = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT6"]);
                            if (!string.IsNullOrEmpty(sDstFileName))
                            {
                                // FileName is read here, before m_sFileName is cleared below, so
                                // the directory still comes from the path as it was before the
                                // edit.
                                bDoIt = !File.Exists(Path.Combine(Path.GetDirectoryName(FileName), sDstFileName));
                                if (!bDoIt)
                                {
                                    m_sFileName = string.Empty;
                                    bHasBeenConverted = true;
                                }
                            }
                        }
                        if (bDoIt)
                        {
                            ItemDataRow["SUBJECT2"] = sOriginalFileName;                  //Original filename is restored in the ItemDataRow
                        }
                    }

                    if (bRenamingIsAllowed)
                    {
                        // The comparison ignores case, so changing only letter case, such as
                        // "Plan.docx" to "plan.docx", triggers no file work.
                        if (string.Compare(sOriginalFileName, sNewFileName, true) != 0)
                        {
                            // An empty original name means the blob had no file name yet, so the
                            // template file is stored with no source path.
                            if (sOriginalFileName.Length == 0)
                            {
                                // Templates always pass true. Other blobs with disk storage pass
                                // true when no file of the new name exists under DotRoot plus
                                // SUBJECT1.
                                bool bFileAlreadyExisted = IsTemplate;
                                if (!bFileAlreadyExisted && !Application.Config.DatabaseFileStorageEnabled)
                                {
                                    bFileAlreadyExisted = !File.Exists(DornenoGlobal.AssemblePath(DornenoGlobal.AssemblePath(Application.Config.DotRoot, DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT1"])), sNewFileName));
                                }
                                StoreTemplateFile(string.Empty, sNewFileName, bFileAlreadyExisted);
                            }
                            else if (sNewFileName.Length > 0 && !Application.Config.DatabaseFileStorageEnabled)
                            {
                                // The remaining branches apply only with disk storage and a
                                // non-empty new name. With database file storage enabled, nothing
                                // is moved and SUBJECT2 stays at the value restored above.
                                if (bIsTemplate)
                                {
                                    // For templates, SUBJECT2 was restored to the original name
                                    // above. Clearing the cache therefore makes FileName point at
                                    // the existing file, which is passed as the source for storing
                                    // under the new name.
                                    m_sFileName = string.Empty;
                                    StoreTemplateFile(FileName, sNewFileName, false);
                                }
                                else
                                {
                                    // SUBJECT2 receives the name actually used. This can differ
                                    // from what the user typed: the extension may be kept, the
                                    // name shortened, made unique, or left at the original when
                                    // renaming is refused.
                                    ItemDataRow["SUBJECT2"] = RenameFileAndVersionFiles(sOriginalFileName, sNewFileName, bHasBeenConverted); //actual renaming
                                }
                            }
                        }
                    }
                    else if (UpdateFileName)
                    {
                        // When renaming is not allowed but UpdateFileName is set, a template's row
                        // still takes the new name, but no file is stored or moved.
                        if (bIsTemplate && sNewFileName.Length > 0)
                        {
                            ItemDataRow["SUBJECT2"] = sNewFileName;
                        }
                    }
                }
                // Runs for every row state, after SUBJECT2 holds its final value, so the database
                // receives the resolved name rather than the raw edit.
                base.Commit();
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
            finally
            {
                m_bInsideCommit = false;
            }
        }

        /// <summary>
        /// rename also versionfiles and the file with the original filename remains (only used for rename)
        /// </summary>
        /// <param name="sOriginalFileName"></param>
        /// <param name="sNewFileName"></param>
        /// <returns></returns>
        private string RenameFileAndVersionFiles(string sOriginalFileName, string sNewFileName, bool bFileIsConverted)
        {
            // The directory is taken from the current FileName, which is the resolved, possibly
            // local-copy path of this blob. All new names are built in this same directory.
            string sDirectory = Path.GetDirectoryName(FileName);

            /********************************************************/
            /* currentfile must exist as real file                  */
            /********************************************************/
            string sCurrentFile = Path.Combine(sDirectory, sOriginalFileName);
            // BOL8 marks a blob with a companion PDF. For such blobs the file checked is the
            // original name plus ".pdf"; otherwise it is the file itself. When that file is
            // missing, nothing is moved.
            bool bHasPDF = DornenoGlobal.ConvertNullToBool(ItemDataRow["BOL8"]);
            bool bCurrentFileIsOrphan = bHasPDF ? !File.Exists(sCurrentFile + ".pdf") : !File.Exists(sCurrentFile);

            // Returning the original name makes Commit write it back to SUBJECT2, which undoes the
            // edit in the row.
            if (!CanRename || bCurrentFileIsOrphan || string.IsNullOrWhiteSpace(sNewFileName))
            {
                return sOriginalFileName;
            }

            // The original extension is appended to the typed base name, so a rename cannot change
            // the file type. For example, "plan.docx" renamed to "memo.txt" becomes "memo.docx",
            // unless the file was converted.
            string sOriginalExtension = Path.GetExtension(sOriginalFileName);

            /********************************************************/
            /* for a Blob with a PDF the user types in the i-net    */
            /* may not include the blobs physical extension         */
            /********************************************************/
            if (bHasPDF && sNewFileName.EndsWith(".pdf") && !sNewFileName.EndsWith(sOriginalExtension))
                {
                    // For example, with original "plan.docx" and typed "memo.pdf", the ".pdf" is
                    // cut off, giving "memo", and ".docx" is appended later.
                    sNewFileName = sNewFileName.Substring(0, sNewFileName.Length - ".pdf".Length);
                }

            // Captured after the ".pdf" strip; it is used only for converted files, whose new
            // extension is kept.
            string sNewExtension = Path.GetExtension(sNewFileName);

            /*************************/
            /* build new file name   */
            /*************************/
            sNewFileName = DornenoGlobal.StripIlligalDirChars(Path.GetFileNameWithoutExtension(sNewFileName.Trim()));
            // The extension and illegal directory characters are removed first. A name left empty,
            // such as one typed as only "???", keeps the original name.
            if (sNewFileName.Length == 0)
            {
                return sOriginalFileName;
            }
            // Keeps the base name plus original extension at most 100 characters. With ".docx" (5
            // characters), a 120-character base name is cut to 95 characters and trailing spaces
            // are then trimmed.
            if (sNewFileName.Length > 100 - sOriginalExtension.Length)
            {
                sNewFileName = sNewFileName.Substring(0, 100 - sOriginalExtension.Length).TrimEnd();

            }
            /********************************************************/
            /* append old extension                                 */
            /********************************************************/
            sNewFileName += (bFileIsConverted) ? sNewExtension : sOriginalExtension;

            // A result equal to the original name apart from case is returned without moving any
            // file.
            if (string.Compare(sNewFileName, sOriginalFileName, true) == 0)
            {
                return sNewFileName;
            }
            string sNewFile = Path.Combine(sDirectory, sNewFileName);
            // Non-converted targets get a unique name so an existing file is not overwritten. A
            // converted target is the already existing file, so its name is used unchanged.
            if (!bFileIsConverted)
            {

                sNewFile = MakeUniqueFileName(sNewFile);
            }

            // New unique (!) sNewFileName
            sNewFileName = Path.GetFileName(sNewFile);

            // Version files are matched by file name. Any FilePath whose name starts with the
            // original base name plus "_" (ignoring case) is moved to the new base name in its own
            // directory. For example, "plan_3.docx" becomes "memo_3.docx".
            using (DataSet dsVersions = GetFileVersionDataSet())
            {
                if (dsVersions != null && dsVersions.Tables.Count > 0)
                {
                    // The "_" keeps "plan" from matching "planning_1.docx", since that name does
                    // not start with "plan_".
                    string sFileBaseName = Path.GetFileNameWithoutExtension(sOriginalFileName) + "_";
                    string sNewFileBaseName = Path.GetFileNameWithoutExtension(sNewFileName) + "_";

                    foreach (var dr in dsVersions.Tables[0].Rows)
                    {
                        string sVersionFileName = DornenoGlobal.ConvertNullAndTrim(((DataRow)dr)["FilePath"]);
                        string sVersionFile = Path.GetFileName(sVersionFileName);

                        if (sVersionFile.StartsWith(sFileBaseName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            string sNewVersionFileName = Path.Combine(Path.GetDirectoryName(sVersionFileName), sNewFileBaseName + sVersionFile.Substring(sFileBaseName.Length));

                            // For converted files, a version entry that points at the current file
                            // itself is left in place.
                            if (!bFileIsConverted || string.Compare(sVersionFileName, sCurrentFile, true) != 0)
                            {
                                DornenoFso.MoveFile(sVersionFileName, sNewVersionFileName);
                            }
                        }
                    }
                }
            }

            // Only non-converted files are moved here. For PDF blobs, the file with the original
            // name in GetDirectory(true) is moved if present; otherwise the current file is moved
            // to the new unique path.
            if (!bFileIsConverted)
            {
                if (bHasPDF)
                {
                    // If the actual file was renamed, the associated PDF should be renamed as well
                    string sOrgDstpath = GetDirectory(true);
                    string sDstCurrentFile = Path.Combine(sOrgDstpath, sOriginalFileName);

                    if (File.Exists(sDstCurrentFile))
                    {
                        DornenoFso.MoveFile(sDstCurrentFile, Path.Combine(sOrgDstpath, sNewFileName));
                    }
                }
                else
                {
                    DornenoFso.MoveFile(sCurrentFile, sNewFile);
                }
            }

            // The "name.pdf" companion beside the current file is moved in both the converted and
            // non-converted cases, following the new name.
            if (bHasPDF)
            {
                // If the actual file was renamed, the associated PDF should be renamed as well
                if (File.Exists(sCurrentFile + ".pdf"))
                {
                    DornenoFso.MoveFile(sCurrentFile + ".pdf", sNewFile + ".pdf");
                }
            }
            // Clearing the cache makes FileName rebuild the path from the new SUBJECT2. The
            // FileRenamed flag in the display context signals the rename to whatever reads that
            // context.
            m_sFileName = string.Empty;
            ((IDictionary)DisplayContext)["FileRenamed"] = true;
            return sNewFileName;

        }

        /// <summary>
        /// Geef volledige padnaam met bestandsnaam terug.
        /// </summary>
        /// <returns>Volledige padnaam met bestandsnaam</returns>
        public string FileName
        {
            // The path is rebuilt only when the cache is empty or holds a bare directory, for
            // example when no file name was known at the last read. Exceptions are traced, and the
            // old cached value is then used.
            get
            {
               try                 {
                    if (m_sFileName.Length == 0 || m_sFileName.EndsWith("\\"))
                    {
                        string sFileName = string.Empty;
                        // Scans get a generated PDF name from ScanPdfFileName; other blobs get
                        // their directory joined with the PDF or SUBJECT2 name.
                        if (IsScan)
                        {
                            sFileName = ScanPdfFileName();
                        }
                        else
                        {
                            sFileName = AssembleDirWithFileName(GetDirectory(true));
                        }
                        m_sFileName = sFileName;
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                }
                // When a local copy is used, its path replaces the cached one. Later reads then
                // start from the local path and are not rebuilt unless the cache is cleared.
                if (UseLocalCopy(m_sFileName))
                {
                    m_sFileName = LocalCopy(m_sFileName);
                }
                return m_sFileName;
            }
        }

        /// <summary>
        /// Indien DSC file SCAN.DSC gebruik dan setting voor scan bestand
        /// </summary>
        /// <returns>filepath</returns>
        private string ScanPdfFileName()
        {
            // bijv. SCAN_0123201000000564.pdf
            string sPdfFile = System.Text.RegularExpressions.Regex.Replace(DscFile, @"\.DSC$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase) + "_" + ((this.IsSymbolicBlob && this.TargetBlob != null) ? TargetBlob.ItemKey.Trim() : ItemKey.Trim()) + ".pdf";

            // The default name is the DSC file path without ".DSC" (case ignored), "_", the item
            // key (or the target blob's key for a symbolic blob with a target), and ".pdf". For
            // example, "C:\Scan\X.dsc" with key "K1" gives "C:\Scan\X_K1.pdf".
            string sFileNameMacro = CalculateFileNameMacro(ParentItem.Trim());
            // A non-empty file-name macro for the parent replaces that default. The name becomes
            // macro + "_" + IT_SEQUENCE + ".pdf" under ScanRoot.
            if (sFileNameMacro.Length > 0)
            {
                sPdfFile = sFileNameMacro + "_" + DornenoGlobal.ConvertNullAndTrim(ItemDataRow["IT_SEQUENCE"]) + ".pdf";
                sPdfFile = DornenoGlobal.AssemblePath(Application.Config.ScanRoot, sPdfFile);
            }
            return sPdfFile;
        }

        /// <summary>
        /// Bepaal directory waarin bestand staat opgeslagen. Directory kan o.a.
        /// profile afhankelijk zijn.
        /// </summary>
        /// <param name="bIncludeCheckOutStatus">homedir include, for private files of warehouse items (documents</param>
        /// <returns>Absoluut directory</returns>
        private string GetDirectory(bool bIncludeCheckOutStatus)
        {
            // On any exception, the empty string is returned, so callers receive no directory.
            string sDir = string.Empty;

            try                     {
                string sVPath = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT1"]);
                // Blobs whose key starts with "AB_BLOB_" take SUBJECT1 converted to a full path as
                // is, skipping every rule below, including the Scans suffix.
                if (ItemKey.StartsWith("AB_BLOB_"))
                {
                    Application.Config.ToFullDornenoPath(ref sVPath, false);
                    return sVPath;
                }

                /************************************************************************************/
                /* Blobs for HTMLMAILINGIMAGES with SUBJECT1 MAILINGPICS are placed below EMAIL     */
                /************************************************************************************/
                if (String.Compare(sVPath.Trim('\\'), "MAILINGPICS", true) == 0 && String.Compare(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["IT_PARENT_KEY"]), "HTMLMAILINGIMAGES") == 0)
                {
                    // SUBJECT1 "MAILINGPICS" is matched ignoring case, while the parent key must
                    // be exactly "HTMLMAILINGIMAGES". For example, "\MAILINGPICS\" becomes EMAIL
                    // joined with that path.
                    sVPath = DornenoGlobal.AssemblePath("EMAIL", sVPath);
                }

                // An empty TEXT8 selects a location under DocRoot or DotRoot. A non-empty TEXT8
                // selects a root from a global config variable derived from its value.
                string sType = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT8"]);

                if (sType.Length == 0)
                {
                    // has this blob been checked out? only for "documents" (Warehouse items)
                    if (bIncludeCheckOutStatus)
                    {
                        // Checkout status counts only when the parent is a document item that
                        // reports CheckOut. The file then lives in a per-user folder,
                        // DocRoot\SUBJECT1\UserName.
                        IGaltaNia diParent = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(ParentItem, Application) as IGaltaNiaDocument;
                        bIncludeCheckOutStatus = (diParent != null) && (diParent.MayCheckInOutItem() == App.CheckInOutStatus.CheckOut);
                    }
                    if (bIncludeCheckOutStatus)
                    {
                        sDir = DornenoGlobal.AssemblePath(Application.Config.DocRoot, sVPath);
                        sDir = DornenoGlobal.AssemblePath(sDir, Application.User.UserName);
                    }
                    else if (IsTemplate || IsXSDSchema || IsPDFTemplate)
                    {
                        sDir = DornenoGlobal.AssemblePath(Application.Config.DotRoot, sVPath);
                    }
                    else
                    {
                        sDir = DornenoGlobal.AssemblePath(Application.Config.DocRoot, sVPath);
                    }
                }
                else
                {
                    // The global variable name is TEXT8 with "CD" replaced by "CDUNC". For
                    // example, "CD2" reads variable "CDUNC2", and the path is that value, then
                    // "CD2", then SUBJECT1.
                    sDir = DornenoGlobal.AssemblePath(DornenoGlobal.AssemblePath(Application.Config.GetGlobalVar(sType.Replace("CD", "CDUNC")), sType), sVPath);
                }

                if (IsScan && !string.IsNullOrEmpty(sType))
                {
                    // Only scans with a non-empty TEXT8 get the "Scans\" subfolder. It is appended
                    // as plain text rather than assembled.
                    sDir += @"Scans\";
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }

            return sDir;
        }

        /// <summary>
        /// Bepaal bestandsnaam aan de hand van sDir
        /// </summary>
        /// <param name="sDir">directory pad</param>
        /// <returns>Directory + Bestandsnaam</returns>
        private string AssembleDirWithFileName(string sDir)
        {
            // PDF and signed-PDF blobs point at PDFFileName in the directory; all others use
            // SUBJECT2.
            if (HasPDF || HasSignedPDF)
            {
                return DornenoGlobal.AssemblePath(sDir, PDFFileName);
            }
            return DornenoGlobal.AssemblePath(sDir, DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT2"]));
        }

      /// <summary>
      /// Haal een bescheiden string op
      /// </summary>
      /// <param name="sLanguage">user taal</param>
      /// <param name="sStringType">LONG / SHORT</param>
      /// <returns>string</returns>
        public override string DornenoString(string sLanguage, string sStringType)
        {
            // Both parameters are ignored. The display text is TEXT1, or SUBJECT2 when TEXT1 is
            // empty.
            string sDornenoString = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT1"]);
            if (sDornenoString.Length == 0)
            {
                sDornenoString = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT2"]);
            }
            return sDornenoString;
        }

        /// <summary>
        /// Geef de scanheader terug voor een scan-item
        /// </summary>
        /// <returns>scanheader</returns>
        public string GetScanHeader(bool bIsNonScan = false)
        {
            // Returns an empty string on any exception. Without a configured header, an empty
            // macro is still passed through processing.
            string sResult = string.Empty;
            try
            {
                string sHeader = string.Empty;
                if (!Application.Config.ScanHeaderIsEmpty)
                {
                    sHeader = Application.Config.ScanHeader;
                }

                if (!string.IsNullOrEmpty(sHeader))
                {
                    // Strip the referencing parts first
                    if (sHeader.IndexOf("<QRREF>") >= 0)
                    {
                        sHeader = sHeader.Replace("<QRREF>", string.Empty);
                    }
                    if (sHeader.IndexOf("<QRPARENTREF>") >= 0)
                    {
                        sHeader = sHeader.Replace("<QRPARENTREF>", string.Empty);
                    }

                    // Only the first "<BARCODE>" (case ignored) is handled. For scans it is
                    // wrapped in '*' unless already next to '*' or '!'. For example, "Ref
                    // <BARCODE> end" becomes "Ref *<BARCODE>* end". At the start of the header, no
                    // leading star is added.
                    int iPos1 = sHeader.IndexOf("<BARCODE>", StringComparison.InvariantCultureIgnoreCase);
                    if (iPos1 > -1 && iPos1 < sHeader.Length)
                    {
                        if (!bIsNonScan)
                        {
                            if (iPos1 > 0 && sHeader[iPos1 - 1] != '*' && sHeader[iPos1 - 1] != '!')
                            {
                                sHeader = sHeader.Insert(iPos1, "*");
                            }
                            // The position is searched again because the inserted '*' shifted the
                            // tag by one. A tag at the very end of the header gets no trailing
                            // star, since iPos2 then equals the length.
                            int iPos2 = sHeader.IndexOf("<BARCODE>", StringComparison.InvariantCultureIgnoreCase) + "<BARCODE>".Length;
                            if (iPos2 > -1 && iPos2 < sHeader.Length && sHeader[iPos2] != '*' && sHeader[iPos2] != '!')
                            {
                                sHeader = sHeader.Insert(iPos2, "*");
                            }
                        }
                        else
                        {
                            // The starred form is removed first so its stars do not remain; the
                            // bare tag is then removed.
                            sHeader = sHeader.Replace("*<BARCODE>*", string.Empty);
                            sHeader = sHeader.Replace("<BARCODE>", string.Empty);
                        }
                    }
                }
                // Macro merging and page-value substitution run on the prepared header text.
                sResult = ProcessScanHeaderFooterMacro(sHeader);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return sResult;
        }

        /// <summary>
        /// Geef de scanfooter terug voor een scan-item
        /// </summary>
        /// <returns>scanfooter</returns>
        private string GetScanFooter()
        {
            // Same flow as the header without barcode handling, and an empty result on exceptions.
            string sResult = string.Empty;
            try
            {
                string sFooter = string.Empty;
                if (!Application.Config.ScanFooterIsEmpty)
                {
                    sFooter = Application.Config.ScanFooter;
                }
                sResult = ProcessScanHeaderFooterMacro(sFooter);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return sResult;
        }

        /// <summary>
        /// Maps each raw macro string to its merged text, with scan page fields still in
        /// placeholder form. It is created on first use and kept for this object's lifetime.
        /// </summary>
        private NameValueCollection m_nvScanHeaderFooter;

        /// <summary>
        /// Roep merge aan om gegevens op te halen voor header
        /// </summary>
        /// <param name="sMacroString"></param>
        /// <returns></returns>
        public string ProcessScanHeaderFooterMacro(string sMacroString)
        {
            // On a cache miss, the macro becomes the content of a template block named SCANHEADER
            // and is merged against the parent item. The merged text is stored, and page values
            // are filled in on every call, so one cached entry serves all pages.
            string sResult = string.Empty;
            try
            {
                if (m_nvScanHeaderFooter == null)
                {
                    m_nvScanHeaderFooter = new NameValueCollection(2);
                }
                sResult = m_nvScanHeaderFooter[sMacroString];
                if (sResult == null)
                {
                    sResult = sMacroString;
                    IGaltaNiaTemplateBlock dibTemplateBlock = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromType("TEMPLATEBLOCK") as IGaltaNiaTemplateBlock;
                    dibTemplateBlock.Application = Application;
                    dibTemplateBlock.BlockName = "SCANHEADER";
                    dibTemplateBlock.BlockContent = sMacroString;

                    DornenoMerge dm = new DornenoMerge(dibTemplateBlock);
                    // The handler turns scan page fields into bracketed placeholders during the
                    // merge, which keeps the cached text independent of the current page.
                    dm.MergeFieldValueEvent += new DornenoMerge.MergeFieldValueEventHandler(dm_MergeFieldValueEvent);
                    dm.AddItemToMergeData(Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(ParentItem, Application));
                    // Vul de fields
                    dm.ParseTemplateBlocks();

                    DataSet dsMergeData = dm.MergeDataSet;
                    // When the merge yields no rows, the raw macro string is cached and used as
                    // the result.
                    if (dsMergeData.Tables.Count > 0 && dsMergeData.Tables[0].Rows.Count > 0)
                    {
                        sResult = dibTemplateBlock.ParseBlockWithRow(dsMergeData.Tables[0].Rows[0]);
                    }
                    m_nvScanHeaderFooter[sMacroString] = sResult;
                }
                sResult = PostProcessHeaderOrFooter(sResult);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return sResult;
        }

        /// <summary>
        /// Controleer de mergefield op &quot;vreemde&quot; scanvelden.
        /// </summary>
        /// <param name="sItemColumnName">field</param>
        /// <param name="sResult">resultaat</param>
        void dm_MergeFieldValueEvent(string sItemColumnName, ref string sResult)
        {
            // SCANSEQUENCE, SCANPAGE and SCANPAGES are replaced with "[NAME]" tokens that
            // PostProcessHeaderOrFooter fills in later. Other fields keep their merged value.
            switch (sItemColumnName)
            {
                case "SCANSEQUENCE":
                case "SCANPAGE":
                case "SCANPAGES":
                    sResult = "[" + sItemColumnName + "]";
                    break;
            }
        }

        string PostProcessHeaderOrFooter(string sHeaderOrFooter)
        {
            // Fills the tokens from fields. For example, with page 2 of 5, "Page [SCANPAGE] of
            // [SCANPAGES]" becomes "Page 2 of 5". After Reset, the total is -1 and prints as "-1"
            // until set.
            StringBuilder sb = new StringBuilder(sHeaderOrFooter);
            sb.Replace("[SCANSEQUENCE]", m_sScanSequenceMacro);
            sb.Replace("[SCANPAGE]", m_iCurrentScanPage.ToString());
            sb.Replace("[SCANPAGES]", m_iTotalScanPages.ToString());
            return sb.ToString();
        }

        string GetScanSequenceMacro()
        {
            // Loads a format string and fills {0} with this item's 1-based position among the
            // parent's flagged, undeleted scan blobs ordered by sequence, and {1} with their
            // count. For example, as the second of three, it gives 2 and 3. An item not found gets
            // 0.
            string sSeqMacro = Application.LoadString("SCANSEQUENCEMACRO");
            int iSequence = 0;
            int iScanPages = 0;
            string sItemKey = ItemKey;
            try
            {
                // The query runs once per object; its result stays in m_dsMergeItemDataset for
                // later calls.
                if (m_dsMergeItemDataset == null)
                {
                    m_dsMergeItemDataset = new DataSet();
                    string sParentType = Application.Item.GetItemType(ParentItem);
                    string sRelTypeKey = Application.Item.GetBlobRelTypeKey(sParentType);

                    string sQuery = string.Format("SELECT I.ITEM_KEY, R.SEQUENCE FROM ITEM I, ITEMREL R WHERE R.PARENT_KEY={0} AND R.CHILD_TYPE='BLOB' AND R.CHILD_KEY=I.ITEM_KEY AND R.RELTYPE_KEY={1} AND I.BOL1='1' AND I.ITEM_DELETED IS NULL AND R.ITEMREL_DELETED IS NULL ORDER BY R.SEQUENCE", Application.DataConn.SqlEncode(ParentItem), Application.DataConn.SqlEncode(sRelTypeKey));
                    Application.DataConn.SqlQuery(sQuery, m_dsMergeItemDataset, "SCAN", Index.ITEMREL_NK1, "R");
                }
                if (m_dsMergeItemDataset != null && m_dsMergeItemDataset.Tables[0].Rows.Count > 0)
                {
                    iScanPages = m_dsMergeItemDataset.Tables[0].Rows.Count;
                    for (int i = 0; i < iScanPages; i++)
                    {
                        string sKey = DornenoGlobal.ConvertNullAndTrim(m_dsMergeItemDataset.Tables[0].Rows[i]["ITEM_KEY"]);

                        // Keys are compared with case sensitivity.
                        if (string.Compare(sKey, sItemKey) == 0)
                        {
                            iSequence = i + 1;
                            break;
                        }
                    }
                }
                // If formatting throws, only the message is traced and the unformatted string is
                // returned.
                sSeqMacro = string.Format(sSeqMacro, iSequence, iScanPages);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
            return sSeqMacro;
        }

        /// <summary>
        /// Starts the macro search at the beginning of the string.
        /// </summary>
        private bool GetNextMacro(string sMacroString, string[] sMacrosToSkip, out string sNextMacro)
        {
            return GetNextMacro(sMacroString, sMacrosToSkip, out sNextMacro, 0);
        }

        private bool GetNextMacro(string sMacroString, string[] sMacrosToSkip, out string sNextMacro, int iStartIndex)
        {
            try
            {
                // Returns the text between the first '<' at or after iStartIndex and the next '>'.
                // Names in the skip list (case ignored) continue the search after that '>'. For
                // example, "<A><B>" with skip {"A"} yields "B". An empty "<>" ends the search with
                // false.
                int i = sMacroString.IndexOf("<", iStartIndex);
                if (i > -1)
                {
                    int j = sMacroString.IndexOf(">", i);
                    if (j > -1)
                    {
                        int iLength = j - (i + 1);
                        if (iLength > 0)
                        {
                            sNextMacro = sMacroString.Substring(i + 1, iLength);
                            if (sMacrosToSkip != null && sMacrosToSkip.Length > 0)
                            {
                                foreach (string s in sMacrosToSkip)
                                {
                                    if (string.Compare(s, sNextMacro, true) == 0)
                                    {
                                        return GetNextMacro(sMacroString, sMacrosToSkip, out sNextMacro, j + 1);
                                    }
                                }
                            }
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            // Reached when no macro is found or an exception occurs; sNextMacro is then empty.
            sNextMacro = string.Empty;
            return false;
        }

        /// <summary>
        /// Verwijder een ophoping aan scanpagina's en verwijder eventueel het parent-scanitem BLOB
        /// Toelichting: het Scanwerkstation houdt geen rekening bij het verwijderen van deze pagina's, 
        ///  is gebaseerd op het verzamelen van alle pagina's en niet op het gememoriseerde aantal.
        /// </summary>
        public bool DeleteScanPages(string[] sScanKeys)
        {
            try                     {
                // One timestamp is shared by all deletions so they carry the same deletion moment.
                DateTime dtDeleteTime = DateTime.Now;

                // Children are counted before deleting. Only keys whose scan's parent equals this
                // item (case ignored) are deleted. If the deletions reach the count, the blob
                // itself is deleted too. For example, 3 children and 3 matching keys delete the
                // blob; 2 keep it.
                int iChildren = CountChildren("SCAN");
                int iDeleted = 0;

                for (int i = 0; i < sScanKeys.Length; i++)
                {
                    IGaltaNiaScan idiScanChild = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sScanKeys[i], Application, "SCAN") as IGaltaNiaScan;
                    if (string.Compare(ItemKey, idiScanChild.ParentItem, true) == 0)
                    {
                        idiScanChild.DeleteItem(dtDeleteTime);
                        iDeleted++;
                    }
                }
                if (iChildren <= iDeleted)
                {
                    DeleteItem(dtDeleteTime);
                }
                // True even when no key matched. An exception returns false, but deletions made
                // earlier in the loop remain.
                return true;
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return false;
        }

        /// <summary>
        /// Zet een lock / (toegang tot het bestand). 
        /// </summary>
        /// <param name="sUserName">current userkey18</param>
        /// <param name="dtStartTime">starttime van het vastzetten</param>
        /// <returns>Item kan worden gewijzigd of niet.</returns>
        public bool Lock(string sUserName, DateTime dtStartTime)
        {
            try
            {
                // The name is normalised to an 18-character user key so it matches the form stored
                // in the lock rows.
                sUserName = DornenoUser.ToUserKey18(sUserName);
                string sLockedByName = string.Empty;
                Application.DataConn.DateToSql(dtStartTime, true);
                // LockedBy reports expired locks as empty, so an expired lock is treated as absent
                // and a new row is inserted beside it. The newest row wins in later reads.
                sLockedByName = LockedBy;
                if (sLockedByName.Length > 0)
                {
                    // When already locked, no row is written. The result is true only when the
                    // caller is the holder, compared as user keys ignoring case.
                    return string.Compare(sUserName, DornenoUser.ToUserKey18(sLockedByName), true) == 0;
                }
                else
                {
                    string sInsert = "INSERT INTO WEBDAVLOCK (WEBDAVLOCK_KEY, ITEM_KEY, USER_NAME, WEBDAVLOCK_DATE) VALUES (" + Application.DataConn.SqlEncode(DornenoGlobal.DornenoGetUID()) + ", " + Application.DataConn.SqlEncode(ItemKey) + ", " + Application.DataConn.SqlEncode(sUserName) + ", " + Application.DataConn.SqlEncode(DornenoGlobal.TimestampString(dtStartTime)) + ")";
                    Application.DataConn.SqlExec(sInsert);
                    return true;
                }

            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return false;
        }

        /// <summary>
        /// Geef de vrijgave / (toegang). 
        /// </summary>
        public bool Unlock(string sCurrentUserName)
        {
            try
            {
                // Looks up this user's lock row for the item, comparing names in upper case where
                // the database needs it.
                sCurrentUserName = DornenoUser.ToUserKey18(sCurrentUserName);
                string sLockedByName = string.Empty;
                string sLockedByKey = string.Empty;

                // User owns the lock?
                string sSelect = "SELECT WEBDAVLOCK_KEY, USER_NAME FROM WEBDAVLOCK WHERE ITEM_KEY = " + Application.DataConn.SqlEncode(ItemKey) + " AND " + Application.DataConn.UpperWhenNeeded("USER_NAME") + " = " + Application.DataConn.SqlEncode(sCurrentUserName.ToUpper());
                DataRow dr = Application.DataConn.SqlFirstRow(sSelect, Index.WEBDAVLOCK_NK1);
                if (dr != null)
                {
                    sLockedByKey = DornenoGlobal.ConvertNullAndTrim(dr["WEBDAVLOCK_KEY"]);
                    sLockedByName = DornenoGlobal.ConvertNullAndTrim(dr["USER_NAME"]);
                }
                // When the user holds the lock, all of that user's rows for the item are deleted.
                if (sLockedByKey.Length > 0 && string.Compare(sLockedByName, sCurrentUserName, true) == 0)
                {
                    sSelect = "DELETE FROM WEBDAVLOCK WHERE ITEM_KEY = " + Application.DataConn.SqlEncode(ItemKey) + " AND " + Application.DataConn.UpperWhenNeeded("USER_NAME") + " = " + Application.DataConn.SqlEncode(sCurrentUserName.ToUpper());
                    Application.DataConn.SqlExec(sSelect);
                    return true;
                }
                else if (sLockedByKey.Length == 0 && sLockedByName.Length == 0)
                {
                    // True also when the user had no lock row, so a repeated unlock succeeds. This
                    // does not show whether another user holds a lock.
                    return true;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return false;
        }

        /// <summary>
        ///  Unlock a locked file for admin users.
        /// </summary>
        /// <returns>Indien true dan is lock opgeheven.</returns>
        public bool UnlockForAdmin()
        {
            // Removes every lock row for the item, whoever owns it. Returns true only if at least
            // one row existed; both outcomes are traced with the admin's user name.
            var bFileUnlocked = false;
            try
            {
                var sLockedByKey = string.Empty;

                // Is there a lock?
                var sSql = string.Format("SELECT WEBDAVLOCK_KEY FROM WEBDAVLOCK WHERE ITEM_KEY = {0}", Application.DataConn.SqlEncode(ItemKey));
                var dr = Application.DataConn.SqlFirstRow(sSql, Index.WEBDAVLOCK_NK1);
                if (dr != null)
                {
                    sLockedByKey = DornenoGlobal.ConvertNullAndTrim(dr["WEBDAVLOCK_KEY"]);
                }

                if (sLockedByKey.Length > 0)
                {
                    sSql = string.Format("DELETE FROM WEBDAVLOCK WHERE ITEM_KEY = {0}", Application.DataConn.SqlEncode(ItemKey));
                    Application.DataConn.SqlExec(sSql);
                    Trace.WriteLine(string.Format("Unlocked file {0} by admin user {1}", ItemKey, Application.User.UserName));
                    bFileUnlocked = true;
                }
                else
                {
                    Trace.WriteLine(string.Format("Unable to unlock file {0} by admin user {1}", ItemKey, Application.User.UserName));
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);

            }

            return bFileUnlocked;
        }

        /// <summary>
        /// Controleer of er een lock actief is.
        /// </summary>
        /// <returns>Gebruikersnaam van iemand die het heeft vastgezet</returns>
        public string LockedBy
        {
            get
            {
                string sResult = string.Empty;
                // Cleared on each read, so it always reflects the lock row found in this read.
                m_lLockNextVersion = -1;
                try
                {
                    string sSql = "SELECT USER_NAME, WEBDAVLOCK_SCOPE, WEBDAVLOCK_DATE FROM WEBDAVLOCK WHERE ITEM_KEY = " + Application.DataConn.SqlEncode(ItemKey) + " ORDER BY WEBDAVLOCK_DATE DESC";
                    DataRow dr = Application.DataConn.SqlFirstRow(sSql, Index.WEBDAVLOCK_NK1);
                    if (dr != null)
                    {
                        // A lock older than MaxFileLockTime hours counts as none, unless its user
                        // is "~DMD" or the setting is 0. For example, with 8 hours, a lock from
                        // 01:00 UTC read at 09:00 UTC is expired. That early return skips the name
                        // conversion.
                        DateTime dtActualMoment = DateTime.UtcNow.AddHours(-Application.Config.MaxFileLockTime);
                        DateTime dtLocked = DornenoGlobal.TimestampToDate(DornenoGlobal.ConvertNullAndTrim(dr["WEBDAVLOCK_DATE"]));

                        bool bExpired = dtActualMoment.CompareTo(dtLocked) >= 0;
                        bool bByDMD = string.Compare(DornenoGlobal.ConvertNullAndTrim(dr["USER_NAME"]), "~DMD", true) == 0;
                        bool bSubjectToExpiration = Application.Config.MaxFileLockTime != 0;
                        if (bExpired && !bByDMD && bSubjectToExpiration)
                        {
                            return string.Empty;
                        }

                        sResult = DornenoGlobal.ConvertNullAndTrim(dr[0]);

                        //get the next versionfile
                        string[] sScopes = DornenoGlobal.ConvertNullAndTrim(dr[1]).Split('|');
                        if (sScopes.Length > 2)
                        {
                            // The scope field is split on '|'. The third part is the next version
                            // number; for example, "a|b|7" gives 7.
                            m_lLockNextVersion = DornenoGlobal.ConvertNullToInt64(sScopes[2]);
                        }
                    }
                    // The user key read from the lock row is converted back to a user name, which
                    // Lock turns into an 18-character key again before comparing.
                    sResult = Application.User.FromUserKey18(sResult);
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e);
                }
                return sResult;
            }
        }

        /// <summary>
        /// Geeft de datum van de lock
        /// </summary>
        /// <returns></returns>
        public DateTime LockDate
        {
            get
            {
                DateTime dtResult = DateTime.MinValue;
                try
                {
                    // Reads the date of the first matching row without ordering. Returns
                    // DateTime.MinValue when there is no lock or the read fails.
                    string sSql = "SELECT WEBDAVLOCK_DATE FROM WEBDAVLOCK WHERE ITEM_KEY = " + Application.DataConn.SqlEncode(ItemKey);
                    dtResult = DornenoGlobal.TimestampToDate(Application.DataConn.SqlFirstString(sSql, Index.WEBDAVLOCK_NK1));
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e);
                }
                return dtResult;
            }
        }

        /// <summary>
        /// Volgende versie volgens de laatst gelezen lock
        /// </summary>
        public long LockNextVersion
        {
            // Holds the value from the most recent LockedBy read, or -1 when that read found no
            // scope version.
            get { return m_lLockNextVersion; }
        }

        /// <summary>
        ///  Get and set the oude hash van de ITEM tabel uit sHashField   
        /// </summary>
        public string OldHash
        {
            get
            {
                string sResult = string.Empty;
                try
                {
                    // sHashField is used only after it is confirmed as a known item field.
                    // Otherwise, get returns empty and set does nothing. Both go straight to the
                    // ITEM table, not through ItemDataRow.
                    if (Application.Item.ItemFields.IndexOf(sHashField) >= 0)
                    {
                        string sSql = "SELECT " + sHashField + " FROM ITEM WHERE ITEM_KEY = " + Application.DataConn.SqlEncode(ItemKey);
                        sResult = Application.DataConn.SqlFirstString(sSql);
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                }
                return sResult;
            }
            set
            {
                try
                {
                    if (Application.Item.ItemFields.IndexOf(sHashField) >= 0)
                    {
                        string sUpdate = "UPDATE ITEM SET " + sHashField + " = " + Application.DataConn.SqlEncode(value) + " WHERE ITEM_KEY = " + Application.DataConn.SqlEncode(ItemKey);
                        Application.DataConn.SqlExec(sUpdate);
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                }
            }
        }

        public string Version
        {
            // Plain stored value with no database access; it is null after Reset.
            get { return m_sVersion; }
            set { m_sVersion = value; }
        }

        private IDbFileStorageConfig DbFileStorageConfig
        {
            get
            {
                // Built once from configuration. BOL9 equal to "1" selects the variant passed to
                // InitFileStorageConfig.
                if (m_cfgDbFileStorage == null)
                {
                    m_cfgDbFileStorage = m_cfgDbFileStorage = Application.Config.InitFileStorageConfig(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["BOL9"]) == "1");
                }
                return m_cfgDbFileStorage;
            }
        }

        public IDbFileStorageDFile DatabaseBlob
        {
            get
            {
                // Only non-scan blobs get a database file object; for scans this stays null. When
                // storage has no entry but the item exists and is a BLOB, one is created with the
                // item's extension. The object is cached after the first read.
                if (m_dfDatabaseBlob == null && !IsScan)
                {
                    m_dfDatabaseBlob = DornenoObjectManager.InstantiatePluggableObject(typeof(IDbFileStorageDFile), "Init", DbFileStorageConfig, Application.DbFileStorageDataConn, ItemKey) as IDbFileStorageDFile;
                    if (!m_dfDatabaseBlob.Exists && Exists && ItemType == BLOB)
                    {
                        //create file
                        m_dfDatabaseBlob = DornenoObjectManager.InvokeStaticFunction(typeof(IDbFileStorageDFile), "Create", DbFileStorageConfig, Application.DbFileStorageDataConn, ItemKey, Extension, m_dfDatabaseBlob) as IDbFileStorageDFile;
                    }
                }
                return m_dfDatabaseBlob;
            }
            private set
            {
                m_dfDatabaseBlob = value;
            }
        }

        public IDbFileStorageScan DatabaseScan
        {
            get
            {
                // The scan counterpart of DatabaseBlob: it is only set for scans and is created
                // without an extension when the storage entry is missing.
                if (m_dsDatabaseScan == null && IsScan)
                {
                    m_dsDatabaseScan = DornenoObjectManager.InstantiatePluggableObject(typeof(IDbFileStorageScan), "Init", DbFileStorageConfig, Application.DbFileStorageDataConn, ItemKey) as IDbFileStorageScan;
                    if (!m_dsDatabaseScan.Exists && Exists && ItemType == BLOB)
                    {
                        m_dsDatabaseScan = DornenoObjectManager.InvokeStaticFunction(typeof(IDbFileStorageScan), "Create", DbFileStorageConfig, Application.DbFileStorageDataConn, ItemKey, m_dsDatabaseScan) as IDbFileStorageScan;
                    }
                }
                return m_dsDatabaseScan;
            }
            private set
            {
                m_dsDatabaseScan = value;
            }
        }
    }
}
