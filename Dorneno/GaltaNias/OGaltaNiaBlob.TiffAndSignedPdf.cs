using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;

using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;

using Dorneno.GaltaNia;

using Dorneno.DornenoDoc;

namespace Dorneno.GaltaNias
{
    /// <summary>
    /// Blob functionality
    /// <para />
    /// This document type contains scans, the scan images.
    /// Also the decompressed blobs from the DMS compressed storage structure.
    /// </summary>
    public partial class OGaltaNiaBlob : OGaltaNia, IGaltaNiaBlob
    {
        /// <summary>
        /// Voegt tiff toe aan database op basis van id en page nummer.
        /// </summary>
        /// <param name="sTiffFile">
        /// Pad van het tiff bestand
        /// </param>
        /// <param name="oDornenoScanPage">
        /// Scan pagina waaraan de tiff toegevoegd moet worden
        /// </param>
        /// <param name="iPageNumber">
        /// Paginanummer waar tiff op geplaatst moet worden
        /// </param>
        /// <returns>
        /// True bij succes, false bij falen!
        /// </returns>
        private bool InsertTiff(string sTiffFile, IGaltaNiaScan oDornenoScanPage, int iPageNumber)
        {
            bool bReturn = false;

            if (Application.Config.DatabaseFileStorageEnabled)
            {
                // create a scan page in the db and add it to scan page collection
                Dorneno.DornenoDBFileStorage.Interfaces.IDbFileStorageScanPage dbScanPage =
                    DatabaseScan.CreateAndAddScanPage(oDornenoScanPage.ItemKey, ".TIFF");

                // read the blob from harddisk
                bReturn = dbScanPage.DBinary.ReadFromDisk(sTiffFile);

                // Page numbers are changed only after the blob was read; the page created by
                // CreateAndAddScanPage may not get the requested number, so it is moved to
                // iPageNumber.
                if (bReturn && dbScanPage.PageNumber != iPageNumber)
                {
                    Dorneno.DornenoDBFileStorage.Interfaces.ScanPageStatus enumPageChanged = 
                        DatabaseScan.ChangePageNumber(oDornenoScanPage.ItemKey, dbScanPage.PageNumber, iPageNumber);

                    // A status other than Ok is always traced, but only Error and
                    // ScanNotFoundInArchive turn the result into failure; every other status still
                    // counts as success.
                    if (enumPageChanged != Dorneno.DornenoDBFileStorage.Interfaces.ScanPageStatus.Ok)
                    {
                        Trace.WriteLine("Unable to change page number for itemkey " +
                            oDornenoScanPage.ItemKey + " from " + dbScanPage.PageNumber.ToString() + " to " + iPageNumber.ToString() +
                            ": function returned " + enumPageChanged.ToString());

                        // these are critical return values and indicate failure
                        if (enumPageChanged == Dorneno.DornenoDBFileStorage.Interfaces.ScanPageStatus.Error ||
                            enumPageChanged == Dorneno.DornenoDBFileStorage.Interfaces.ScanPageStatus.ScanNotFoundInArchive)
                        {
                            // set return value to false
                            bReturn = false;
                        }
                    }
                }
            }
            else
            {
                // With database file storage disabled nothing is written and false is returned.
                Trace.WriteLine("This function should not be called when database file storage is DISABLED, please contact your software supplier.");
            }
            return bReturn;
        }

        /// <summary>
        /// Determines the total number of pages for this document
        /// by counting the scans which have the current document
        /// as their parent.
        /// </summary>
        public int GetTotalScanPages()
        {
            try
            {
                // A negative count means not yet counted; once set, the cached value is returned
                // without querying again. It stays negative when the item does not exist or is not
                // a scan.
                if (m_iTotalScanPages < 0 && this.Exists && this.IsScan)
                {
                    string sql = string.Format(
                        "SELECT COUNT(*) FROM ITEM WHERE IT_PARENT_KEY={0} AND ITEMTYPE_KEY='SCAN' AND ITEM_DELETED IS NULL",
                        Application.DataConn.SqlEncode(ItemKey));
                    // Only scans whose parent is this item and that are not deleted are counted.
                    m_iTotalScanPages = Application.DataConn.SqlFirstNum(sql, Index.ITEM_DIM_NR);
                }
            }
            catch(Exception oE)
            {
                Trace.Write(oE);
            }
            // When the query throws, the cached value is returned unchanged, so the caller may get
            // a negative value.
            return m_iTotalScanPages;
        }

        /// <summary>
        /// Determines the scan number for the scan with the 
        /// specified scan key
        /// </summary>
        public int GetScanNumber(string sScanKey)
        {
            // Minus one is returned for a null or empty key and when the query throws.
            int iScanNumber = -1;
            try
            {
                if (sScanKey != null && sScanKey.Length > 0)
                {
                    iScanNumber = Application.DataConn.SqlFirstNum("SELECT IT_SEQUENCE FROM ITEM WHERE ITEM_KEY="
                        + Application.DataConn.SqlEncode(sScanKey));
                }
            }
            catch (Exception oE)
            {
                Trace.Write(oE);
            }
            return iScanNumber;
        }

        /// <summary>
        /// Checks if a file has a valid file extension or not.
        /// </summary>
        /// <param name="sFile">
        /// File path to the file that's needs to be checked.
        /// </param>
        /// <returns>True of allowed is.</returns>
        private bool FileTypeIsAllowed(string sFile)
        {
            // A null or empty path, and AllowAllFileExtensions, both count as allowed.
            bool bReturn = true;

            try
            {
                if (sFile != null && sFile.Length > 0 && AllowAllFileExtensions == false)
                {
                    // Get the file's extension.
                    // It can be empty or contain only the <dot>.

                    string sExtension = Path.GetExtension(sFile).ToLower();

                    // For HTML emailing images a whitelist applies instead of the configured
                    // blacklist; an empty extension fails the whitelist.
                    if (m_bHtmlEmailingImage)
                    {
                        // For HTML Emailing extensions must be .jpg, .jpeg, .png or .gif only !!!
                        bReturn = Array.IndexOf(new string[] { ".jpg", ".jpeg", ".png", ".gif" }, sExtension) >= 0;
                    }
                    else
                    {
                        // An empty extension or a lone dot is allowed in the blacklist branch,
                        // because only extensions with at least one character after the dot are
                        // compared.
                        if (sExtension.Length > 1)
                        {
                            // cut off the dot
                            sExtension = sExtension.Substring(1);

                            // Get the forbidden file extensions
                            // with which we must compare.

                            string sDisallowedExtensions = Application.Config.DisallowedFileExtensions;

                            // Pipes are added at both ends so every entry is enclosed, letting
                            // "|ext|" match whole entries only; for example "exe|bat" becomes
                            // "|exe|bat|" and "|ba|" does not match it.
                            Dorneno.DornenoDoc.DornenoGlobal.AddPipeIfMissing(ref sDisallowedExtensions);

                            bReturn = sDisallowedExtensions.ToLower().IndexOf("|" + sExtension + "|") < 0;
                        }
                    }

                    // The error is set only on rejection; an earlier error value is not cleared
                    // when the file is allowed.
                    if (!bReturn)
                    {
                        m_enumBlobError = BlobError.INVALID_FILE_EXTENSION;
                    }
                }
            }
            catch (Exception oE)
            {
                Trace.WriteLine(oE);
            }
            return bReturn;
        }

        /// <summary>
        /// Determines if any file extension is allowed or not.
        /// <para />
        /// If true, then no file check is done.
        /// If false, then correct file extensions are checked.
        /// </summary>
        public bool AllowAllFileExtensions
        {
            get { return m_bAllowAllFileExtensions; }
            set { m_bAllowAllFileExtensions = value; }
        }

        /// <summary>
        /// Determines if file input is empty or not.
        /// </summary>
        /// <param name="sFile">
        /// File path to a file.
        /// </param>
        /// <returns>True if file size is 0.</returns>
        private bool IsEmptyFile(string sFile)
        {
            bool bIsEmpty = false;
            // A path that does not exist is not counted as empty.
            if (DornenoFSO.FileExists(sFile))
            {
                // See if the file has 0 size
                if (DornenoFSO.FileLength(sFile) == 0)
                {
                    bIsEmpty = true;
                    m_enumBlobError = BlobError.EMPTY_FILE;
                }
            }
            return bIsEmpty;
        }

        /// <summary>
        /// Determines if file extension is empty or not.
        /// </summary>
        /// <param name="sFile">
        /// File path to a file.
        /// </param>
        /// <returns>True if no file extension.</returns>
        private bool NoFileExtension(string sFile)
        {
            bool bNoExtension = false;

            // A path that does not exist is treated as having an extension, so no error is set for
            // it.
            if (DornenoFSO.FileExists(sFile))
            {
                bNoExtension = !Path.HasExtension(sFile);
            }

            if (bNoExtension)
            {
                m_enumBlobError = BlobError.NO_FILE_EXTENSION;
            }

            return bNoExtension;
        }

        public bool UpdateFileName { get { return m_bUpdateFileName; } set { m_bUpdateFileName = value; } }
        public string ExternalFileGenerationError { get { return m_sExternalFileGenerationErrorMessage; } set { m_sExternalFileGenerationErrorMessage = value; } }

        /// <summary>
        /// Is the blob a symbolic reference or not?
        /// </summary>
        public bool IsSymbolicBlob
        {
            get
            {
                // The original row version is read, so a change to ITEMTYPE_KEY2 that is not
                // committed does not alter the result. A 32-character value counts as a reference
                // to another blob's item key.
                return ConvertNullAndTrim(ItemDataRow["ITEMTYPE_KEY2", DataRowVersion.Original]).Length == 32;
            }
        }

        /// <summary>
        /// The target (non-symbolic) blob that the symbolic blob refers to.
        /// </summary>
        public IGaltaNiaBlob TargetBlob
        {
            get
            {
                if (IsSymbolicBlob)
                {
                    // The flag ensures the lookup runs only once, so a failed lookup keeps
                    // returning null until the flag is reset.
                    if (m_dibTargetBlob == null && !m_bTargetBlobCached)
                    {
                        m_bTargetBlobCached = true;
                        m_dibTargetBlob = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(
                            ConvertNullAndTrim(ItemDataRow["ITEMTYPE_KEY2"]), Application, BLOB) as IGaltaNiaBlob;

                        if (m_dibTargetBlob != null)
                        {
                            // An existing non-symbolic blob is kept; a symbolic one is followed to
                            // its own target; any other blob is dropped.
                            if (m_dibTargetBlob.ExistsOrDeleted &&
                                m_dibTargetBlob.IsSymbolicBlob &&
                                m_dibTargetBlob.TargetBlob != null)
                            {
                                m_dibTargetBlob = m_dibTargetBlob.TargetBlob;
                            }
                            else if (!m_dibTargetBlob.ExistsOrDeleted || m_dibTargetBlob.IsSymbolicBlob)
                            {
                                m_dibTargetBlob = null;
                            }
                        }
                    }
                    return m_dibTargetBlob;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// DCRMergePending for DCR type, one of the MakeAsSingleFile action types
        /// </summary>
        public bool DCRMergePending
        {
            get
            {
                bool bReturn = false;
                try
                {
                    // The status field name comes from configuration, so the column read here
                    // depends on the configuration.
                    string sConvertFlag = Application.Config.ConnectMergeStatusField;

                    // ITEMTYPE_KEY may vary, maintained in WorksOnTimer
                    if (ConvertNullAndTrim(ItemDataRow[sConvertFlag]) == "1" &&
                        ConvertNullAndTrim(ItemDataRow["TEXT7"]).EndsWith(".DCR",
                        StringComparison.InvariantCultureIgnoreCase))
                        bReturn = true;
                }
                catch (Exception oE)
                {
                    Trace.WriteLine(oE);
                }
                return bReturn;
            }
        }

        public bool IsUserBlob
        {
            get 
            {
                // Items whose key lacks the prefix are never user blobs.
                if (ItemKey.StartsWith("AB_BLOB_"))
                {
                    // Als er geen user is ingelogd, is dit altijd een 'user blob'
                    if (string.IsNullOrEmpty(Application.User.UserName))
                    {
                        return true;
                    }
                    else
                    {
                        // Als het itemkey van de currentuserblob matched met deze blob
                        // dan is dit wel de user blob
                        return ItemKey == Application.User.UserBlobItemKey;
                    }
                }
                else
                {
                    return false;
                }
            }
        }


        public bool LockedByDMD(string sDMDItemKey = null)
        {
            bool bLocked = false;

            try
            {
                // check if we're 'locked' by the engine
                bLocked = (String.Compare(this.LockedBy, "~DMD", true) == 0 /* , true == ignoreCase */);

                // we weer not locked by the engine
                // check the document
                if (!bLocked)
                {
                    // check if parameter string is empty
                    if (String.IsNullOrEmpty(sDMDItemKey))
                    {
                        // get the decision attachment relation
                        string sCheck = "SELECT PARENT_KEY FROM ITEMREL WHERE CHILD_KEY=" + 
                            this.Application.DataConn.SqlEncode(this.ItemKey) + 
                            " AND RELTYPE_KEY='DECISIONATTACHMENT' AND PARENT_TYPE='DOCUMENT' AND ITEMREL_DELETED IS NULL";
                        // Without a given key, the non-deleted decision attachment relation is
                        // used to find the owning document.
                        sDMDItemKey = this.Application.DataConn.SqlFirstString(sCheck, Index.ITEMREL_PARENT);
                    }

                    // if SQL didn't return an item key then this attachmentblob
                    // is not a decision attachment
                    if (!String.IsNullOrEmpty(sDMDItemKey))
                    {
                        // cast to an IGaltaNiaDocument
                        IGaltaNiaDocument dcmDMD = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sDMDItemKey, Application, "DOCUMENT") as IGaltaNiaDocument;

                        // check if this is indeed a document
                        if (dcmDMD != null)
                        {
                            // get the document's stage and
                            // check if we can lock this attachment
                            string sStage = ConvertNullAndTrim(dcmDMD.ItemDataRow["TEXT5"]);
                            // The blob is locked unless the decision is in a concept or definitive
                            // stage, or the current user already holds the lock, compared without
                            // case.
                            bLocked = (String.Compare(sStage, DecisionMakingStage.Concept, true /* == ignoreCase */) != 0 &&
                                String.Compare(sStage, DecisionMakingStage.Besluitdefinitief, true /* == ignoreCase */) != 0 &&
                                String.Compare(this.LockedBy, Application.User.UserName, true /* == ignoreCase */) != 0
                                );
                        }
                    }
                }
            }
            catch (Exception oE)
            {
                Trace.WriteLine(oE);
            }

            // When an exception is thrown, the lock state known up to that point is returned; this
            // can be unlocked.
            return bLocked;
        }

        public bool LinkSignedPdf(IGaltaNiaBlob dibSignedPdf, bool bCommitChanges)
        {
            try
            {
                // if there is an existing signed pdf, first unlink
                UnlinkOtherBlob(SignedBlob, SeparateSignedBlob.UnsignedBlob, false);
                if (dibSignedPdf != null)
                {
                    // link new signed pdf
                    LinkItemByKey(dibSignedPdf.ItemKey, SIGNEDPDFRELTYPE, false);
                    // The two blobs store each other's key, so the link can be followed from
                    // either side.
                    dibSignedPdf.ItemDataRow[SIGNEDBLOBKEYFLD] = this.ItemKey;
                    ItemDataRow[SIGNEDBLOBKEYFLD] = dibSignedPdf.ItemKey;

                    dibSignedPdf.ItemDataRow[SIGNEDBLOBBOLFLD] = ((int)SeparateSignedBlob.SignedBlob).ToString();
                    // When this blob is itself already a signed blob, it becomes both signed and
                    // unsigned, which is marked as StoredInsideContainer.
                    if (SignedBlobStoredSeparately == SeparateSignedBlob.SignedBlob)
                    {
                        ItemDataRow[SIGNEDBLOBBOLFLD] = ((int)SeparateSignedBlob.StoredInsideContainer).ToString();
                    }
                    else
                    {
                        ItemDataRow[SIGNEDBLOBBOLFLD] = ((int)SeparateSignedBlob.UnsignedBlob).ToString();
                    }
                }
                // With bCommitChanges false, the changed rows stay uncommitted and the caller must
                // commit both blobs.
                if (bCommitChanges)
                {
                    if (dibSignedPdf != null)
                    {
                        dibSignedPdf.Commit();
                    }
                    Commit();
                }
                return true;
            }
            catch (Exception oE)
            {
                Trace.Write(oE);
            }
            return false;
        }

        private void UnlinkSignedBlobs()
        {
            try
            {
                // A value above zero means this blob is part of a signed or unsigned pair.
                if (ConvertNullToInt32(ItemDataRow[SIGNEDBLOBBOLFLD]) > 0)
                {
                    UnlinkOtherBlob(SignedBlob, SeparateSignedBlob.UnsignedBlob, false);
                    // For the unsigned side, this blob was the parent in the relation.
                    UnlinkOtherBlob(UnsignedBlob, SeparateSignedBlob.SignedBlob, true);
                }
            }
            catch(Exception oE)
            {
                Trace.Write(oE);
            }
        }

        private void UnlinkOtherBlob(IGaltaNiaBlob dibSignedOrUnsigned, SeparateSignedBlob revertIfBoth, bool bWasParent)
        {
            if (dibSignedOrUnsigned != null)
            {
                this.UnlinkItemByKey(dibSignedOrUnsigned.ItemKey, SIGNEDPDFRELTYPE, bWasParent);
                // A blob that was both signed and unsigned falls back to the role given by
                // revertIfBoth; otherwise its flag is cleared.
                if (dibSignedOrUnsigned.SignedBlobStoredSeparately == SeparateSignedBlob.StoredInsideContainer)
                {
                    dibSignedOrUnsigned.ItemDataRow[SIGNEDBLOBBOLFLD] = ((int)revertIfBoth).ToString();
                }
                else
                {
                    dibSignedOrUnsigned.ItemDataRow[SIGNEDBLOBBOLFLD] = null;
                }
                // The other blob's key is cleared only when it still points at this item, so a
                // link to a third blob is left in place.
                if (ConvertNullAndTrim(dibSignedOrUnsigned.ItemDataRow[SIGNEDBLOBKEYFLD]) == this.ItemKey)
                {
                    dibSignedOrUnsigned.ItemDataRow[SIGNEDBLOBKEYFLD] = null;
                }
                dibSignedOrUnsigned.Commit();
            }
        }

        public SeparateSignedBlob SignedBlobStoredSeparately
        {
            get
            {
                try
                {
                    // Without a 32-character partner key the role value is ignored and
                    // NoSeparateBlobs is returned.
                    if (ConvertNullAndTrim(ItemDataRow[OGaltaNiaBlob.SIGNEDBLOBKEYFLD]).Length == 32)
                    {
                        return (SeparateSignedBlob)ConvertNullToInt32(ItemDataRow[OGaltaNiaBlob.SIGNEDBLOBBOLFLD]);
                    }
                    else
                    {
                        return SeparateSignedBlob.NoSeparateBlobs;
                    }
                }
                catch(Exception oE)
                {
                    Trace.Write(oE);
                }
                // Undefined is returned only when reading the row throws.
                return SeparateSignedBlob.Undefined;
            }
        }

        public IGaltaNiaBlob SignedBlob
        {
            get
            {
                return OtherBlob(SeparateSignedBlob.SignedBlob);
            }
        }
        public IGaltaNiaBlob UnsignedBlob
        {
            get
            {
                return OtherBlob(SeparateSignedBlob.UnsignedBlob);
            }
        }
        private IGaltaNiaBlob OtherBlob(SeparateSignedBlob whichOtherBlob)
        {
            try
            {
                SeparateSignedBlob type = SignedBlobStoredSeparately;
                if (whichOtherBlob == SeparateSignedBlob.UnsignedBlob || whichOtherBlob == SeparateSignedBlob.SignedBlob)
                {
                    // The partner blob is cached with no flag for a failed lookup, so a missing
                    // partner is looked up again on every call.
                    if (m_dibSignedBlobStoredSeparately == null)
                    {
                        m_dibSignedBlobStoredSeparately = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(
                            ConvertNullAndTrim(ItemDataRow[OGaltaNiaBlob.SIGNEDBLOBKEYFLD]), Application, BLOB) as IGaltaNiaBlob;
                        if (m_dibSignedBlobStoredSeparately != null)
                        {
                            if (!m_dibSignedBlobStoredSeparately.ExistsOrDeleted)
                            {
                                m_dibSignedBlobStoredSeparately = null;
                            }
                        }
                    }
                    // Only opposite roles give the direct partner: a signed blob returns its
                    // unsigned blob and the reverse.
                    if ((type == SeparateSignedBlob.UnsignedBlob && whichOtherBlob == SeparateSignedBlob.SignedBlob) ||
                            (type == SeparateSignedBlob.SignedBlob && whichOtherBlob == SeparateSignedBlob.UnsignedBlob))
                    {
                        return m_dibSignedBlobStoredSeparately;
                    }
                    else if (type == SeparateSignedBlob.StoredInsideContainer)
                    {
                        // For StoredInsideContainer the partner comes from the relation, taken
                        // from the parent or child side by the requested role; only the first key
                        // is used.
                        string[] sOtherKeys = this.GetRelItemKeys(BLOB, SIGNEDPDFRELTYPE, whichOtherBlob == SeparateSignedBlob.SignedBlob);
                        if (sOtherKeys != null && sOtherKeys.Length > 0)
                        {
                            return Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sOtherKeys[0], Application, BLOB) as IGaltaNiaBlob;
                        }
                    }
                }
                return null;
            }
            catch(Exception oE)
            {
                Trace.Write(oE);
            }
            return null;
        }

        // Sorteerklasse voor sorteren op gedalende versie, en bij gelijke versie op aflopende datum
        private class SortFilesByDescendingVersion : IComparer
        {
            public SortFilesByDescendingVersion(string sFileName)
            {
                m_sFileName = sFileName;
            }

            #region IComparer Members

            int IComparer.Compare(object x, object y)
            {
                try
                {
                    if (x is string && y is string)
                    {
                        // Subtracting x from y gives descending order, so the higher version sorts
                        // first.
                        int iReturn = OGaltaNiaBlob.GetVersionOfFile((string)y, m_sFileName) - OGaltaNiaBlob.GetVersionOfFile((string)x, m_sFileName);
                        if (iReturn == 0)
                        {
                            if (!m_dicCachedWriteTime.ContainsKey(x as string))
                            {
                                // File write times are cached so each file is read only once
                                // during the sort.
                                m_dicCachedWriteTime[x as string] = DornenoFso.GetLastWriteTime((string)x);
                            }
                            if (!m_dicCachedWriteTime.ContainsKey(y as string))
                            {
                                m_dicCachedWriteTime[y as string] = DornenoFso.GetLastWriteTime((string)y);
                            }
                            // With equal versions the newer file sorts first. A difference in
                            // seconds beyond the Int32 range throws and gives 0.
                            iReturn = Convert.ToInt32(m_dicCachedWriteTime[y as string].Subtract(m_dicCachedWriteTime[x as string]).TotalSeconds);
                        }
                        return iReturn;
                    }
                }
                catch
                {
                }
                // When either value is not a string, or anything throws, the items are treated as
                // equal.
                return 0;
            }

            #endregion

            private string m_sFileName = string.Empty;
            private Dictionary<string, DateTime> m_dicCachedWriteTime = new Dictionary<string, DateTime>();

            ~SortFilesByDescendingVersion()
            {
                if (m_dicCachedWriteTime != null)
                {
                    m_dicCachedWriteTime.Clear();
                    m_dicCachedWriteTime = null;
                }
            }
        }
    }
}
