using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml.XPath;
using System.Drawing;
using Dorneno.DornenoDoc;
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;
using Dorneno.DornenoImage;
using Dorneno.QR;
using Dorneno.DornenoDBFileStorage.Interfaces;
using System.Security.Cryptography.X509Certificates;
using Dorneno.SigningService.Client.Config;

namespace Dorneno.GaltaNias
{
	/// <summary>
	/// Performs methods on an item of type BLOB.
	/// </summary>
	public partial class OGaltaNiaBlob : OGaltaNia, IGaltaNiaBlob
	{
		private bool AddScanToPdf(PdfaWriter pw, DataRow dr, string sDSC, DataTable dtMarkings, int iScanPagesCount)
		{
			bool bOcrDone = false;

			try
			{
				string sScanPageItemKey = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]);
				string sScanUrl = DornenoGlobal.AssembleURL(Application.Config.AspxSite, "item.aspx?I=");

				string sTif = string.Empty;
				if (Application.Config.KeepExtractedScanPages)
				{
					string scanPagesStoragePath = DornenoGlobal.AssemblePath(Application.Config.TempPath, "ScanPages");
					if (!DornenoFso.DirectoryExists(scanPagesStoragePath))
						DornenoFso.CreateDirectory(scanPagesStoragePath);

					sTif = DornenoGlobal.AssemblePath(scanPagesStoragePath, ItemKey + "_" + sScanPageItemKey + "_" + DornenoGlobal.TimestampString() + ".tif");
				}
				else
					sTif = DornenoTempFile.GetTempFileName(Application.Config.TempPath);

				if (Application.Config.DatabaseFileStorageEnabled)
				{
					if (DatabaseScan.ScanPages.Count > 0)
					{
						IDbFileStorageScanPage sp = DatabaseScan.GetScanPageByItemKey(sScanPageItemKey);
						if (sp != null)
							sp.DBinary.WriteToDisk(sTif);
					}
				}
				else
				{
					if (DornenoFso.FileExists(sDSC))
					{
						// iSize is read here but not used. The file path uses only the start
						// offset, and NUM3 sets the rotation used below.
						int iStart = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullToInt32(dr["NUM1"]);
						int iSize = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullToInt32(dr["NUM2"]);
						Rotation = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullToInt32(dr["NUM3"]);
						DornenoFso.ExtractTiff(sDSC, iStart, sTif);
					}
				}

				// An empty or missing extracted page is skipped silently, and no PDF page is added
				// for it.
				if (File.Exists(sTif) && DornenoFso.FileLength(sTif) > 0)
				{
					if (Rotation != 0)
					{
						RotateFile(sTif);
					}

					if (m_bSetPdfInfo)
					{
						pw.PageHeaderText = GetScanHeader(false);
						pw.PageFooterText = GetScanFooter();
					}

					string ocrMemo = Application.DataConn.GetBlobColumn("ITEM", "ITEM_KEY", sScanPageItemKey, "MEMO");
					// OCR runs only when auto-OCR is enabled, the page has no stored memo yet, and
					// the whole scan has no more pages than the configured maximum.
					if (Application.Config.AutoOcrScanMaxPages > 0 && ocrMemo.Length == 0 && Application.Config.AutoOcrScanMaxPages >= iScanPagesCount)
					{
						IGaltaNiaScan dis = new GaltaNiaScan(sScanPageItemKey, Application);
						Dorneno.DornenoDoc.DornenoOcr d = new Dorneno.DornenoDoc.DornenoOcr(Application);
						// Data read from a scan store may be a PDF even though the temp file was
						// named .tif. It is renamed to .pdf before it is passed to the PDF OCR.
						if (DornenoGlobal.IsPDF(sTif))
						{
							string sTmp = sTif.ToLower().Replace(".tif", ".pdf");
							DornenoFSO.MoveFile(sTif, sTmp);
							sTif = sTmp;
							ocrMemo = d.OcrPdf(sTif);
						}
						else
							ocrMemo = d.OcrTiff(sTif);
						if (ocrMemo.Length > 0)
						{
							d.UpdateOCRData(dis, ocrMemo, true);
							bOcrDone = true;
						}
					}

					if (ocrMemo.Length > 0)
					{
						string ocrText = string.Empty;
						//check if value is valid XML
						if (Application.Item.IsValidXMLMemo(ocrMemo))
						{
							//get native xml text and insert it to PDF text layer
							ocrText = Application.Item.GetMemoDataFromXmlText(ocrMemo, Dorneno.DornenoApp.Item.MemoNode.OcrNativeXml);
						}

						// Extracted XML text longer than 13 characters is used as positioned XML
						// text. Anything shorter falls back to the plain memo text.
						if (ocrText.Length > 13)
						{
							pw.PageOcrTextType = PdfaWriter.OcrTextType.xml;
							pw.PageOcrText = ocrText;
						}
						else
						{
							pw.PageOcrTextType = PdfaWriter.OcrTextType.raw;
							pw.PageOcrText = Application.Item.GetMemoText(ocrMemo);
						}
					}

					if (!pw.NewPage(sTif))
						Trace.WriteLine("PdfaWriter.NewPage returned false for item " + sScanPageItemKey);

					if (!pw.PageImageIsPdf)
					{
						if (!pw.SetPageImage(sTif))
							Trace.WriteLine("PdfaWriter.SetPageImage failed for " + sScanPageItemKey);

						// The QR code is placed only on the first page, and only when PDF info is
						// being set.
						if (m_iCurrentScanPage == 1 && m_bSetPdfInfo)
						{
							string QRRef = string.Empty;
							if (Application.Config.ScanHeader.IndexOf(@"<QRREF>") >= 0)
								QRRef = ItemKey;

							// When the header holds both tags, the parent reference wins because
							// it is assigned last.
							if (Application.Config.ScanHeader.IndexOf(@"<QRPARENTREF>") >= 0)
								QRRef = ParentItem;

							if (QRRef.Length > 0)
								SetQrImage(pw, sScanUrl, QRRef, sScanPageItemKey);
						}
					}

					if (dtMarkings != null)
					{
						AddScanMarkings(pw, sScanPageItemKey, dtMarkings);
						AddScanStickyNotes(pw, sScanPageItemKey, dtMarkings);
					}

					// The page image is cleared after every page so the next page does not reuse
					// it.
					pw.ClearPageImage();
				}
			}
			catch (Exception ex)
			{
				// Any failure drops this page only. The caller still gets the OCR flag, which is
				// false unless OCR had already succeeded.
				Trace.WriteLine(ex);
			}
			return bOcrDone;
		}

		private void RotateFile(string sFile)
		{
			// Only signed scans, black-and-white G4 images and PDFs are rotated. Other color types
			// are left as they are.
			ColorType iColorType = ImageTransform.GetColorType(sFile);
			if (iColorType == ColorType.Signed_Scanned || iColorType == ColorType.BlackWhiteG4)
			{
				RotateImage(sFile, Rotation, iColorType, Application);
			}
			else if (iColorType == ColorType.PDF)
			{
				RotatePdf(sFile, Rotation, Application);
			}
		}

		private static void RotateImage(string sFile, int iRotation, ColorType ct, App app)
		{
			try
			{
				string tempFile = DornenoTempFile.GetTempFileName(app.Config.TempPath);
				bool rotationOk = false;
				Imaging dll = new Imaging();

				// Rotate using DornenoImage.DLL 
				// This is the preferred approach, because DornenoImage.DLL performs 
				// the rotation on the compressed image with TiffXform.
				if (dll.BitmapOpen(sFile, true, ct))
				{
					if (dll.BitmapPageLock(0))
					{
						// First rotate 180 degrees counter clockwise for better rotation results in straighten
						int iNativeRotation = iRotation;
						if (iRotation == 90)
							iNativeRotation = -90;
						else if (iRotation == 270)
							iNativeRotation = 90;

						if (dll.BitmapPageRotate(iNativeRotation))
						{
							rotationOk = (ColorType.Undefined != dll.BitmapSavePage(tempFile, (ct == ColorType.Signed_Scanned)));
						}
						dll.BitmapPageUnlock();
					}

					dll.BitmapClose();
				}

				// The fallback switches on the requested iRotation. The remap above applies only
				// to the native rotation.
				if (!rotationOk)
				{
					// Alternative approach for images without compression
					// and images with grayscale bitmap rotation

					System.Drawing.RotateFlipType rft = System.Drawing.RotateFlipType.RotateNoneFlipNone;
					using (Bitmap b = new Bitmap(sFile))
					{
						switch (iRotation)
						{
							case 90:
								rft = RotateFlipType.Rotate90FlipNone;
								break;

							case 180:
								rft = RotateFlipType.Rotate180FlipNone;
								break;

							case 270:
								rft = RotateFlipType.Rotate270FlipNone;
								break;
						}

						// rotate the image
						b.RotateFlip(rft);

						// write it to disk as tiff (best compression result with tiff versus jpeg)
						dll.SaveWindowsBitmap(b, tempFile, ColorType.BlackWhiteG4, false);
					}
				}

				// Don't delete and write back, because of differences in user rights to write/delete.
				System.IO.File.Copy(tempFile, sFile, true);
				System.IO.File.Delete(tempFile);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}

		private static void RotatePdf(string sFile, int iRotation, App app)
		{
			try
			{
				DornenoPDFFile dornenoPdf = new DornenoPDFFile(sFile);
				string tempFile = DornenoTempFile.GetTempFileName(app.Config.TempPath);

				using (System.IO.FileStream fsPDF = new System.IO.FileStream(tempFile, FileMode.OpenOrCreate))
				{
					// Only page 1 is rotated. Scan pages are stored one page per file.
					dornenoPdf.RotatePage(1, iRotation, fsPDF);
				}
				dornenoPdf.Dispose();
				dornenoPdf = null;

				// Don't delete and write back, because of differences in user rights to write/delete.
				System.IO.File.Copy(tempFile, sFile, true);
				System.IO.File.Delete(tempFile);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}

		private void SetQrImage(Dorneno.DornenoImage.PdfaWriter pw, string sUrl, string sQrItemKey, string sScanKey)
		{
			try
			{
				Bitmap qrImage = QRCode.GenerateQRCode(sUrl + sQrItemKey);
				// SetPageQRImage is not called when the QR image is null. Both a null image and a
				// rejected image are logged the same way.
				if (qrImage == null || !pw.SetPageQRImage(qrImage))
					Trace.WriteLine("PdfaWriter.SetPageQRImage failed for " + sScanKey);
			}
			catch (Exception e)
			{
				Trace.Write(e);
			}
		}

		private void AddScanMarkings(PdfaWriter pw, string sScanKey, DataTable dtMarkingsData)
		{
			try
			{
				// The scan key is SQL-encoded into a DataView filter. Only current rows of MARKING
				// type under this page are drawn, ordered by ITEM_KEY.
				DataView dv = new DataView(dtMarkingsData, "IT_PARENT_KEY=" + Application.DataConn.SqlEncode(sScanKey) + " AND ITEMTYPE_KEY='MARKING'", "ITEM_KEY", DataViewRowState.CurrentRows);

				if (dv.Count > 0)
				{
					for (int i = 0; i < dv.Count; i++)
					{
						DataRow dr = dv[i].Row;

						int iTop = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullToInt32(dr["NUM1"]);
						int iLeft = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullToInt32(dr["NUM2"]);
						int iWidth = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullToInt32(dr["NUM3"]);
						int iHeight = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullToInt32(dr["NUM4"]);

						pw.AddRectangle(iTop, iLeft, iWidth, iHeight);
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}

		private void AddScanStickyNotes(PdfaWriter pw, string sScanKey, DataTable dtMarkingsData)
		{
			try
			{
				DataView dv = new DataView(dtMarkingsData, "IT_PARENT_KEY=" + Application.DataConn.SqlEncode(sScanKey) + " AND ITEMTYPE_KEY='STICKYNOTE'", "ITEM_KEY", DataViewRowState.CurrentRows);

				if (dv.Count > 0)
				{
					for (int i = 0; i < dv.Count; i++)
					{
						DataRow dr = dv[i].Row;

						string sStickyNoteKey = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]);

						string sMemoText = Application.Item.GetItemMemo(sStickyNoteKey);
						int iTop = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullToInt32(dr["NUM1"]);
						int iLeft = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullToInt32(dr["NUM2"]);

						string sCreatedBy = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(dr["ITEM_CREATED_BY"]);
						if (sCreatedBy.Length > 0)
						{
							sCreatedBy = Application.Item.GetFullNameFromUserName(sCreatedBy);
							if (sCreatedBy.Length > 0)
								sMemoText = sCreatedBy + ":\r\n" + sMemoText;
						}

						pw.AddStickyNote(sMemoText, iTop, iLeft);
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}

		/// <summary>
		/// Converts the blob of the item to a PDF file.
		/// </summary>
		/// <returns>The path of the PDF file.</returns>
		public string ToPDF()
		{
			return ToPDF(string.Empty);
		}

		/// <summary>
		/// Copies the blob on the item to the target file.
		/// </summary>
		/// <param name="sTargetFile">The filename where the blob is pasted to.</param>
		public void CopyBlobToFile(string sTargetFile)
		{
			try
			{
				// Scans exist only as pages, so they are always rendered to PDF. For a remote
				// target the PDF is built locally first and then copied.
				if (OriginalFileIsScan)
				{
					if (DornenoFso.IsRemote(sTargetFile))
						DornenoFso.CopyFile(ToPDF(), sTargetFile, true);
					else
						ToPDF(sTargetFile);
				}
				else
				{
					string s = GetFileName();
					// A copy onto the blob's own path, compared without case, is skipped.
					if (s.Length > 0 && String.Compare(s, sTargetFile, true) != 0)
						DornenoFso.CopyFile(s, sTargetFile, true);
				}
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}
		}

		/// <summary>
		/// Returns the size of the blob on this item.
		/// </summary>
		/// <returns>
		/// The file size in bytes.
		/// </returns>
		public long GetFileSize()
		{
			// -1 marks the size as not yet loaded. UpdateItemKey resets it to -1 whenever the key
			// changes.
			if (m_lFileSize == -1)
				m_lFileSize = GetFileSize(ItemKey);

			return m_lFileSize;
		}

		/// <summary>
		/// Returns the filename of the blob on this item.
		/// </summary>
		/// <returns>
		/// The filename excluding its directory.
		/// </returns>
		public string GetFileName()
		{
			if (m_sCachedFileName == null || m_sCachedFileName.Length == 0)
				m_sCachedFileName = GetFileName(ItemKey);

			return m_sCachedFileName;
		}

		private void UpdateItemKey(ref string sNewItemKey)
		{
			// A null key keeps the current item but still clears the cached size and existence
			// flag.
			if (sNewItemKey != ItemKey)
			{
				if (sNewItemKey != null)
					ItemKey = sNewItemKey;
				m_lFileSize = -1;
				m_iFileExists = -1;
				m_sCachedFileName = null;
			}
		}

		/// <summary>
		/// Returns the filename of the blob on an item.
		/// </summary>
		/// <param name="sItemKey">The key of the item.</param>
		/// <returns>
		/// The filename excluding its directory.
		/// </returns>
		public string GetFileName(string sItemKey)
		{
			string sRet = "";

			try
			{
				UpdateItemKey(ref sItemKey);
				sRet = GetFileNameInternal(true);
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
			}

			return sRet;
		}

		/// <summary>
		/// return the DSC file (for Scan items only)
		/// </summary>
		public string DscFile
		{
			get
			{
				try
				{
					// A non-empty TEXT8 means the scan file lives in the item's directory.
					// Otherwise the SUBJECT2 name is resolved under the scan root.
					if (!string.IsNullOrEmpty(DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["TEXT8"])))
					{
						return AssembleDirWithFileName(GetDirectory(false));
					}
					return DscFilePath(DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["SUBJECT2"]));
				}
				catch (Exception e)
				{
					Trace.Write(e);
				}

				return null;
			}
		}

		/// <summary>
		/// Returns the value `DscFilePath` of the BLOB item data row
		/// </summary>
		/// <param name="sDSCFile">The file name to assemble the path</param>
		/// <returns>DscFilePath</returns>
		public string DscFilePath(string sDSCFile)
		{
			return DornenoGlobal.AssemblePath(Application.Config.ScanRoot, Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(sDSCFile));
		}

		/// <summary>
		/// Returns <code>true</code> if the blob file exists, <code>false</code> otherwise.
		/// </summary>
		public bool FileExists
		{
			get
			{
				string cacheKey = "FileExists_" + ItemKey;
				// Only a cached true short-circuits. A cached false is checked again on each call
				// for a new instance.
				if (DornenoGlobal.ConvertNullToBool(Application.Cache.InMemoryCache[cacheKey]))
				{
					return true;
				}

				if (m_iFileExists < 0)
				{
					m_iFileExists = 0;
					try
					{
						if (OriginalFileIsScan)
						{
							if (Application.Config.DatabaseFileStorageEnabled)
							{
								if (((IDbFileStorageFileStorage)DatabaseScan).Exists)
									m_iFileExists = 1;
							}
							else
							{
								// do not check whole DSC file here or large DSC files will cause poor performance
								long iSize = DornenoFSO.FileLength(DscFile);
								// Files of 100 bytes or less count as missing. Otherwise the scan
								// exists when the first page start lies inside the file, checked
								// without reading the whole file.
								if (iSize > 100)
								{
									string sSql = "SELECT MIN(NUM1) FROM ITEM WHERE IT_PARENT_KEY=" + Application.DataConn.SqlEncode(ItemKey) + " AND ITEMTYPE_KEY='SCAN' AND ITEM_DELETED IS NULL";
									int iStart = Application.DataConn.SqlFirstNum(sSql, Dorneno.DornenoApp.Db.Index.IDX_Item_ParentKey);
									if (iStart > 0 && iStart < iSize)
										m_iFileExists = 1;
								}
							}
						}
						else
						{
							if (Application.Config.DatabaseFileStorageEnabled)
							{
								if (((IDbFileStorageFileStorage)DatabaseBlob).Exists)
									m_iFileExists = 1;
							}
							else
							{
								string s = GetFileNameInternal(false);
								if (DornenoFSO.FileExists(s))
								{
									// If file cannot be read, file does not exist
									if (IsTemplate || DornenoFSO.FileLength(s) > 0)
										m_iFileExists = 1;
								}
							}
						}

					}
					catch (Exception e)
					{
						Trace.Write(e);
					}
				}

				// Store file exists in cache
				Application.Cache.InMemoryCache[cacheKey] = m_iFileExists == 1;

				// Return status from FileExists property
				return (m_iFileExists > 0);
			}
		}

		public bool IsRemote
		{
			get { return false; }
		}

		/// <summary>
		/// Returns the size of the blob on an item.
		/// </summary>
		/// <param name="sItemKey">The key of the item.</param>
		/// <returns>
		/// The file size in bytes.
		/// </returns>
		[Obsolete("GetFileSize() of instance should be called")]
		public long GetFileSize(string sItemKey)
		{
			try
			{
				UpdateItemKey(ref sItemKey);

				if (OriginalFileIsScan)
				{
					// The size is the sum of the NUM2 page sizes of the children that are not
					// deleted, not the size of the shared scan file.
					string sSql = "SELECT SUM(NUM2) FROM ITEM WHERE IT_PARENT_KEY = " + Application.DataConn.SqlEncode(ItemKey) + " AND ITEM_DELETED IS NULL";
					return Application.DataConn.SqlFirstNum(sSql, Dorneno.DornenoApp.Db.Index.IDX_Item_ParentKey);
				}

				if (Application.Config.DatabaseFileStorageEnabled)
				{
					return DatabaseBlob.CurrentFileVersion.DefaultFileRepresentation.DBinary.FileSize;
				}

				return DornenoFSO.FileLength(GetFileName(sItemKey));
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
			}

			// -1 signals a failure, the same value used as the "not loaded" marker for the cached
			// size.
			return -1;
		}

		/// <summary>
		/// Gets the modified date of the blob in universal time of an item.
		/// </summary>
		/// <param name="sItemKey">the key of the item</param>
		/// <returns>the date and time when the blob was last modified</returns>
		public DateTime GetFileModifiedDate(string sItemKey)
		{
			return this.GetFileModifiedDate(sItemKey, false);
		}

		/// <summary>
		/// Gets the modified date of the blob in universal time of an item.
		/// </summary>
		/// <param name="sItemKey">the key of the item</param>
		/// <param name="bUseUTCTime">if true then return UTC time else local time</param>
		/// <returns>the date and time when the blob was last modified</returns>
		public DateTime GetFileModifiedDate(string sItemKey, bool bUseUTCTime)
		{
			UpdateItemKey(ref sItemKey);

			if (OriginalFileIsScan)
			{
				// Scans have no single file, so the item timestamp stands in as the modification
				// date.
				DateTime dt = DornenoGlobal.TimestampToDate(Timestamp);
				return bUseUTCTime ? dt.ToUniversalTime() : dt;
			}

			string s = GetFileName(sItemKey);
			if (DornenoFSO.FileExists(s))
			{
				return bUseUTCTime ? System.IO.File.GetLastWriteTimeUtc(s) : System.IO.File.GetLastWriteTime(s);
			}

			DateTime dta = DornenoGlobal.TimestampToDate(Timestamp);
			return bUseUTCTime ? dta.ToUniversalTime() : dta;
		}

		/// <summary>
		/// Gets the modified date of the blob in universal time of the item.
		/// </summary>
		/// <param name="bUseUTCTime">if true then return UTC time else local time</param>
		/// <returns>the date and time when the blob was last modified</returns>
		public DateTime GetFileModifiedDate(bool bUseUTCTime)
		{
			return GetFileModifiedDate(ItemKey, bUseUTCTime);
		}

		/// <summary>
		/// Gets the modified date of the blob of the item.
		/// </summary>
		/// <returns>the date and time when the blob was last modified</returns>
		public DateTime GetFileModifiedDate()
		{
			return GetFileModifiedDate(ItemKey);
		}

		/// <summary>
		/// Gets the creation date of the blob of an item.
		/// </summary>
		/// <param name="sItemKey">the key of the item.</param>
		/// <returns>the date and time when the blob was first created</returns>
		public DateTime GetFileCreatedDate(string sItemKey)
		{
			return this.GetFileCreatedDate(sItemKey, false);
		}

		/// <summary>
		/// Gets the creation date of the blob of an item.
		/// </summary>
		/// <param name="sItemKey">the key of the item.</param>
		/// <param name="bUseUTCTime">if true returns the time in UTC else in local time</param>
		/// <returns>the date and time when the blob was first created/converted</returns>
		public DateTime GetFileCreatedDate(string sItemKey, bool bUseUTCTime)
		{
			UpdateItemKey(ref sItemKey);

			if (OriginalFileIsScan)
			{
				DateTime dt = Convert.ToDateTime(ItemDataRow["ITEM_CREATED"]);
				return bUseUTCTime ? dt.ToUniversalTime() : dt;
			}

			string s = GetFileName(sItemKey);
			if (File.Exists(s))
			{
				return bUseUTCTime ? new FileInfo(s).CreationTimeUtc : new FileInfo(s).CreationTime;
			}

			// ConvertNullAndTrim yields a string, so Convert.ToDateTime parses it using the
			// current culture.
			DateTime dtn = Convert.ToDateTime(Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEM_CREATED"]));
			return bUseUTCTime ? dtn.ToUniversalTime() : dtn;
		}

		/// <summary>
		/// Gets the creation date of the blob of an item.
		/// </summary>
		/// <param name="bUseUTCTime">if true returns the time in UTC else in local time</param>
		/// <returns>the date and time when the blob was first created or converted</returns>
		public DateTime GetFileCreatedDate(bool bUseUTCTime)
		{
			return GetFileCreatedDate(ItemKey, bUseUTCTime);
		}

		/// <summary>
		/// Gets the creation date of the blob of an item.
		/// </summary>
		/// <returns>the date and time when the blob</returns>
		public DateTime GetFileCreatedDate()
		{
			return GetFileCreatedDate(ItemKey, false);
		}

		/// <summary>
		/// Gets a block of bytes of the blob.
		/// </summary>
		/// <param name="iOffset">The offset of the first byte to retrieve.</param>
		/// <param name="iSize">The number of bytes to retrieve.</param>
		/// <param name="iBytesRead">The number of bytes actually retrieved.</param>
		/// <returns>
		/// An array of bytes retrieved. The length of this array is <code>iSize</code>.
		/// The number of bytes actually retrieved is in <code>iBytesRead</code>.
		/// </returns>
		public byte[] GetFileBlock(int iOffset, int iSize, out int iBytesRead)
		{
			return GetFileBlock(ItemKey, iOffset, iSize, out iBytesRead);
		}

		/// <summary>
		/// Gets a block of bytes of the blob of the item.
		/// </summary>
		/// <param name="sItemKey">The key of the item.</param>
		/// <param name="iOffset">The offset of the first byte to retrieve.</param>
		/// <param name="iSize">The number of bytes to retrieve.</param>
		/// <param name="iBytesRead">The number of bytes actually retrieved.</param>
		/// <returns>An array of bytes retrieved. The length of this array is <code>iSize</code>.
		/// The number of bytes actually retrieved is in <code>iBytesRead</code>.</returns>
		public byte[] GetFileBlock(string sItemKey, int iOffset, int iSize, out int iBytesRead)
		{
			iBytesRead = 0;
			// The array always has iSize bytes. On a short read or a failure only iBytesRead of
			// them are valid, and on failure it stays 0.
			byte[] l = new byte[iSize];

			try
			{
				// FileShare.None makes the open fail, and the method return zeros, while another
				// process holds the file.
				using (FileStream fs = new FileStream(GetFileName(sItemKey), FileMode.Open, FileAccess.Read, FileShare.None))
				{
					fs.Seek(iOffset, SeekOrigin.Begin);
					iBytesRead = fs.Read(l, 0, iSize);
				}
			}
			catch (Exception e)
			{
				Trace.Write(e);
			}

			return l;
		}

		/// <summary>
		/// Gets the BLOB of the item as a Base64 formatted string for use in HTML/XML.
		/// </summary>
		/// <returns>A Base64 formatted string.</returns>
		public string GetFileAsBase64()
		{
			return GetFileAsBase64(ItemKey);
		}

		/// <summary>
		/// Gets the BLOB of an item as a Base64 formatted string for use in HTML/XML.
		/// </summary>
		/// <param name="sItemKey">The key of the item.</param>
		/// <returns>A Base64 formatted string.</returns>
		public string GetFileAsBase64(string sItemKey)
		{
			// 57 bytes encode to exactly 76 Base64 characters, so every full line matches the MIME
			// line length, and only the last chunk is shorter.
			StringBuilder sb = new StringBuilder(57);
			try
			{
				byte[] l = new byte[57];
				using (FileStream fs = new FileStream(GetFileName(sItemKey), FileMode.Open, FileAccess.Read, FileShare.None))
				{
					int count;
					do
					{
						count = fs.Read(l, 0, 57);
						if (count > 0)
							sb.Append(Convert.ToBase64String(l, 0, count) + "\r\n");
					}
					while (count > 0);
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
			}

			return sb.ToString();
		}

		/// <summary>
		/// Stores a Tif file as a scan to this item. Tif file paths separated by a | char are not supported. Use StoreScan for this.
		/// </summary>
		/// <param name="sTIF">The path of the Tif file to be stored as a scan.</param>
		/// <param name="sParentItemType">The type of the DOCUMENTs blob.</param>
		/// <returns></returns>
		public string[] StoreScan(string sTIF, string sParentItemType)
		{
			return StoreScan(sTIF, sParentItemType, false);
		}

		/// <summary>
		/// Stores a Tif ore PDF file as a scan to this item. Tif file paths separated by a | char are not supported. Use StoreScan for this.
		/// </summary>
		/// <param name="sTIF">The path of the Tif or PDF file to be stored as a scan.</param>
		/// <param name="sParentItemType">The type of the DOCUMENTs blob.</param>		
		/// <param name="bIsPDF">if true the file is a PDF else the file is a TIF</param>
		/// <returns></returns>
		public string[] StoreScan(string sTIF, string sParentItemType, bool bIsPDF)
		{
			string[] pages = null;

			if (bIsPDF)
			{
				DornenoPDFFile pdf = new DornenoPDFFile(sTIF);
				pdf.SplitPdfInTempFolder = Application.Config.SplitTiffInTempFolder;
				string sPDFs = pdf.SplitAllPdfPages();
				if (sPDFs.Length > 0)
				{
					// An empty split result leaves pages null, so the inner StoreScan returns null
					// without storing anything.
					pages = sPDFs.Split('|');
				}
				pdf.ClosePdf();
			}
			else
			{
				DornenoFso.SplitTiffInTempFolder = Application.Config.SplitTiffInTempFolder;
				pages = DornenoFso.SplitTiff(sTIF);
			}

			return StoreScan(pages, sParentItemType);
		}

		/// <summary>
		/// Stores a series of Tif files as scans to this item.
		/// </summary>
		/// <param name="sPages">The paths of the Tif files to be stored as a scan.</param>
		/// <returns>Any tif files that weren't added, the format being path + '|' + path + ...</returns>
		public string[] StoreScan(string[] sPages)
		{
			return StoreScan(sPages, "DOCUMENT");
		}

		private string[] StoreScan(string[] sPages, string sParentItemType)
		{
			string[] tifsNotAdded = null;

			if (sPages != null && sPages.Length > 0)
			{
				try
				{
					long totalFileSize = 0;
					long lFileSize;
					string sDSCFile = String.Empty;
					int iStart = -1;

					tifsNotAdded = new string[sPages.Length];

					ItemDataRow["BOL1"] = "1"; // multiple scan

					// this is usefull for the copymove functions, not moving the check props to the linked scan
					bool bCreateScanCopy = DornenoGlobal.ConvertNullToBool(DisplayContext["CreateScanCopy"]);

					int totalScanPages = GetTotalScanPages();

					for (int i = 0; i < sPages.Length; i++)
					{
						try
						{
							WriteProgressToCallback(i + 1, sPages.Length);
							
							// These .dsi files are leftovers from unsplit compound tiffs
							// and caused some unnecessary rejects in the dockey NEN processes
							if (sPages[i].ToUpper().EndsWith(".DSI"))
								continue;

							if (Application.Config.DatabaseFileStorageEnabled)
							{
								tifsNotAdded[i] = StoreScanRecordUsingDbFileStorage(sPages[i], totalScanPages + i, sParentItemType);
								// Source pages are deleted after storing unless the display
								// context asks for a scan copy. The copy/move functions need the
								// source to survive.
								if (!bCreateScanCopy && !string.IsNullOrEmpty(tifsNotAdded[i]))
								{
									File.Delete(sPages[i]);
								}
							}
							else
							{
								int iStart2;
								string sDSCFile2;
								// Page numbers continue after the pages already stored. With 3
								// existing pages, the first new page is numbered 3 and gets
								// sequence 4.
								tifsNotAdded[i] = StoreScanRecord(sPages[i], totalScanPages + i, out iStart2, out lFileSize, out sDSCFile2, sParentItemType);
								// Only the first DSC name and the first start position are kept.
								// NUM1 and NUM2 on this item describe the run from the first page
								// on, and the size is the sum of all pages.
								if (sDSCFile.Length == 0)
								{
									sDSCFile = sDSCFile2;
								}

								if (!bCreateScanCopy && !string.IsNullOrEmpty(tifsNotAdded[i]))
								{
									File.Delete(sPages[i]);
								}

								totalFileSize += lFileSize;
								if (iStart == -1)
								{
									iStart = iStart2;
								}
							}
						}
						catch (Exception e)
						{
							Trace.Write(e);
						}
					}

					// Without a files folder for the book nothing is committed, and an empty array
					// is returned instead of the per-page results.
					if (m_sShortPath.Length == 0)
					{
						// assume document is parent
						string sParentCont = Application.Item.GetParentContFromKey(ParentItem, "DOCUMENT");
						m_sShortPath = Application.Item.GetFileFolderNameForBook(sParentCont);

						// No shortpath (files folder), no file stored! (scans old way)
						if (m_sShortPath.Length == 0)
						{
							tifsNotAdded = new string[0];
							Trace.WriteLine("Empty files directory for book " + sParentCont);
						}
					}

					if (m_sShortPath.Length > 0)
					{
						if (Application.Config.DatabaseFileStorageEnabled)
						{
							ItemDataRow["SUBJECT2"] = GetNewFileNameForItem(".PDF");
						}
						else
						{
							ItemDataRow["SUBJECT2"] = sDSCFile;
						}

						int iScanGroup = LastScanGroupNumber(sParentItemType);

						if (DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT1"]).Length == 0)
						{
							ItemDataRow["TEXT1"] = m_sShortPath + "/" + m_iParentSequence + "/" + iScanGroup.ToString() + Application.LoadString("SCAN_USER", Application.User.Language) + Application.UserNameOrAppId;
						}

						if (!Application.Config.DatabaseFileStorageEnabled)
						{
							// only update start and size when the scan file information if no value is specified (from the server or from the CheckFunctions)
							if (DornenoGlobal.ConvertNullAndTrim(ItemDataRow["NUM1"]).Length == 0)
							{
								ItemDataRow["NUM1"] = iStart;
								ItemDataRow["NUM2"] = totalFileSize;
							}
						}

						ItemDataRow["NUM3"] = iScanGroup;

						// The UPLOAD event runs before Commit, so handlers can still change the
						// row that gets saved.
						Application.ItemEvent("UPLOAD", this);

						// must set before commit
						DisableMathMacros = false;
						DisableUpdateLinkedMathMacros = false;
						Commit();

						if (Application.Config.MeasureDiskUsage)
							Application.DailyUsage.UpdateDailyUsage(DornenoDailyUsage.UsageAction.Store, totalFileSize);

						string sParentItemType2 = Application.Item.GetItemType(ParentItem);
						Application.ItemEvent("LINK", sParentItemType2, ParentItem, ItemType + "\u0002" + ItemKey + "\u0002" + Application.Item.GetBlobRelTypeKey(sParentItemType2));
					}
				}
				catch (Exception e)
				{
					Trace.Write(e);
					// A null return means the whole store failed. An empty array means no files
					// folder was found.
					tifsNotAdded = null;
				}
			}

			return tifsNotAdded;
		}

		private int LastScanGroupNumber(string sParentItemType)
		{
			int iRet = 0;
			string sSql = string.Empty;

			try
			{
				if (sParentItemType.Length > 0)
				{
					sSql = "SELECT MAX(NUM3) AS SCANGROUP FROM ITEM I,ITEMREL R WHERE R.PARENT_KEY=" + Application.DataConn.SqlEncode(ParentItem) +
						" AND R.CHILD_TYPE = 'BLOB' AND R.RELTYPE_KEY= " + Application.DataConn.SqlEncode(Application.Item.GetBlobRelTypeKey(sParentItemType)) +
						" AND I.ITEM_KEY=R.CHILD_KEY AND I.BOL1='1' AND R.ITEMREL_DELETED IS NULL AND I.ITEM_DELETED IS NULL ";

					sSql = Application.DataConn.AddIndexHint(sSql, "ITEMREL_IDX2", "R");
					iRet = Application.DataConn.SqlFirstNum(sSql);
					// MAX over no rows yields 0 here, so the first scan group of a parent is 1. An
					// empty parent type returns 0 without querying.
					iRet++;
				}
			}
			catch (Exception e)
			{
				Trace.Write(e);
			}

			return iRet;
		}
		/// <summary>
		/// Stores a series of Tif files as scans to this item.
		/// </summary>
		/// <param name="sTIF">The Tif files to be stored according to the format path + '|' + path + ....</param>
		/// <returns></returns>
		public string[] StoreScan(string sTIF)
		{
			return StoreScan(sTIF, "DOCUMENT");
		}

		private string PadL(string s, int iLen)
		{
			try
			{
				// A string longer than iLen keeps its rightmost iLen characters. With iLen 4,
				// "12345" becomes "2345". A null string throws and is returned unchanged.
				s = s.PadLeft(iLen);
				if (s.Length > iLen)
					s = s.Substring(s.Length - iLen);
			}
			catch
			{
			}
			return s;
		}

		private string DoTiffHeader(string sBookName, string sSequence, string sColorType, string sPageNum, string sFileSize)
		{
			// Each field is padded on the left and cut from the left to a fixed width, and the
			// whole header is padded to 100 characters. A 12-character file size keeps only its
			// last 10 digits.
			return ("Dorneno Post tiff-file header " + PadL(sColorType, 1)
				+ PadL(sBookName.ToUpper(), 25)
				+ PadL(sSequence, 6)
				+ PadL(sPageNum, 4)
				+ PadL(sFileSize, 10)
				+ PadL(System.DateTime.Now.ToString("yyyyMMdd"), 11)
				+ PadL(System.DateTime.Now.ToString("HH:mm:ss"), 9)).PadRight(100);
		}

		private string StoreScanRecordUsingDbFileStorage(string sSingleTiff, int iPageNumber, string sParentItemType)
		{
			int iStart;
			long lFileSize;
			string sDSCFile;
			return StoreScanRecord(sSingleTiff, iPageNumber, out iStart, out lFileSize, out sDSCFile, sParentItemType);
		}

		/// <summary>
		/// Store a single Tif/PDF file as a scan
		/// </summary>
		/// <param name="sSingleTIFF">The file path of the Tif/PDF file to store.</param>
		/// <param name="iPageNumber">The page number.</param>
		/// <param name="iStartPos">Out parameter for scan file start position.</param>
		/// <param name="lFileSize">Out parameter for the size of the file.</param>
		/// <param name="sDSCName">Out parameter for the name of the DSC file.</param>
		/// <param name="sParentItemType"></param>
		/// <returns>Returns the key of the new scan item.</returns>
		private string StoreScanRecord(string sSingleTIFF, int iPageNumber, out int iStartPos, out long lFileSize, out string sDSCName, string sParentItemType)
		{
			// Measured before anything is stored because the same length goes into the scan row's
			// NUM2 and back to the caller, where it is summed into the parent's NUM2.
			lFileSize = new FileInfo(sSingleTIFF).Length;

			IGaltaNiaScan besc = DornenoObjectManager.InstantiatePluggableObject(typeof(IGaltaNiaScan)) as IGaltaNiaScan;
			besc.Application = Application;
			besc.DisableMathMacros = true;
			besc.DisableUpdateLinkedMathMacros = true;
			// The sequence is set to page number plus one before NewItem, so the new SCAN item
			// takes that sequence. Page 0 becomes sequence 1.
			Application.Lock.SetNextSequence(ItemKey, "SCAN", (iPageNumber + 1L));
			besc.DisplayContext["StoreScan"] = true;
			besc.NewItem(ItemKey, "SCAN");

			besc.ItemDataRow["BOL1"] = "1";
			besc.ItemDataRow["BOL2"] = GetValueFromDsi(sSingleTIFF, "SUBSPLIT", "0"); // If '1', then it is a split from a split. If '0' it is a direct split from a tiff-file.
			besc.ItemDataRow["NUM2"] = lFileSize;

			iStartPos = -1;
			bool bIsStored = false;

			if (Application.Config.DatabaseFileStorageEnabled)
			{
				bIsStored = InsertTiff(sSingleTIFF, besc, Dorneno.DornenoDoc.DornenoGlobal.ConvertNullToInt32(besc.ItemDataRow["IT_SEQUENCE"]));
				sDSCName = string.Empty;
			}
			else
			{
				// A value below zero means the parent sequence has not been read yet. It is looked
				// up once and then reused for every page of this object.
				if (m_iParentSequence < 0)
				{
					m_iParentSequence = Application.DataConn.SqlFirstNum("SELECT IT_SEQUENCE FROM ITEM WHERE ITEM_KEY=" + Application.DataConn.SqlEncode(ParentItem));
				}

				if (m_sShortPath.Length == 0)
				{
					// assume document is parent
					string sParentCont = Application.Item.GetParentContFromKey(ParentItem, sParentItemType);
					m_sShortPath = Application.Item.GetFileFolderNameForBook(sParentCont);
				}

				string sPageType = "P";
				string sPageNum = iPageNumber.ToString();
				iStartPos = -1;
				sDSCName = String.Empty;

				// store tif

				if (m_sShortPath.Length > 0)
				{
					string sHeader = DoTiffHeader(m_sShortPath, DornenoGlobal.ConvertNumToStr(m_iParentSequence), sPageType, sPageNum, lFileSize.ToString());
					string sScanFileName = GetDscFilePath(m_sShortPath, sSingleTIFF);
					sDSCName = Path.GetFileName(sScanFileName);
					DornenoFSO.InsertTiff(sScanFileName, sSingleTIFF, sHeader, out iStartPos);

					// InsertTiff reports a negative start when the page was not appended. In that
					// case the scan item is not committed and an empty key is returned.
					if (iStartPos >= 0)
					{
						besc.ItemDataRow["SUBJECT2"] = Path.GetFileName(sScanFileName);
						besc.ItemDataRow["NUM1"] = iStartPos;
						bIsStored = true;
					}
				}
				else
				{
					Trace.WriteLine("Exception: No short book name specified for book while linking scans to " + ParentItem);
				}
			}

			// The scan item is committed only when the page really landed in a store. Otherwise no
			// SCAN row is left without data.
			if (bIsStored)
			{
				besc.DisableMathMacros = false;
				besc.Commit();
				return besc.ItemKey;
			}

			return string.Empty;
		}
	}
}
