using System;
using Dorneno.DornenoImage;
using System.Drawing;
using System.Collections;
using System.Drawing.Imaging;
using System.IO;
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;


namespace Dorneno.Scanning
{
	/// <summary>
	/// Summary description for ScanPage.
	/// </summary>
	public class ScanPage : System.IDisposable
	{
		ScanJob m_sjParent = null;																//ScanJob this page belongs to
		string m_sQRCodeKey = string.Empty;

		Bitmap m_bmpImage = null;																//Image of the page; only valid while scanning, dispose otherwise
		ColorType m_ctColorType = ColorType.Invalid;
		bool m_bIsEmptyPage = false;
		bool m_bIsSplitterPage = false;
		bool m_bIsSubSplitterPage = false;
		bool m_bPageIsWrittenToOutput = false;
		string m_sTempImageFile = null;															//Path to the temp file iff the file is not kept in memory
		string m_sOutputFile = string.Empty;													//Final name of the output file
		int m_iSourcePageNumber = -1;															// 1 based
		BarcodeConfig m_oBarcodeWatcherConfig = null;
		string[] m_asBarcodes = null;

		static ImageCodecInfo m_iciBmpCodec = null;

		Image[] m_aPdfImages;																	// The images found on the pdf page
		StringBuilder m_sbPdfText;																// The text found on the pdf page
		bool m_bPdfColorImage;																	// The image colorType is 8bpp if at least one image
																								// is found with a 8bpp colordepth
		bool m_bJpegCompressedTiff;																// The page is stored as a JPEG-compressed tiff

		bool m_bPageLoadError = false;															// PageLoadError detected


		/// <summary>
		/// Add an image to a page.
		/// </summary>
		/// <param name="img">The image*</param>
		/// <param name="iPage">Required page (-1=current)</param>
		/// <returns>Result</returns>
		/// *If the image is on disk, the image will be copied
		public bool AddImage(Imaging img, int iPage)
		{
			bool bResult = false;

			// Page numbers in the log prefix are shown 1 based, so iPage 0 logs as "Page 1: ".
			string sLogPrefix = (iPage < 0)? string.Empty: "Page " + (iPage+1).ToString() + ": ";

			// A negative iPage means the caller already holds the current page, so no lock is
			// taken and none is released below.
			if (iPage < 0 || img.BitmapPageLock(iPage))
			{
				bool b8BitPage = img.BitmapPageGetBPP() == 8;

				// An 8-bit page read from a multi-page source with complexity 0 is treated as a
				// load error rather than a blank page; the flag stays set for the life of this
				// object.
				if (b8BitPage && iPage >= 0 && img.BitmapComplexity == 0)
				{
					Trace.WriteLine("Possible page load error (complexity 0 detected for 8-bit color tiff page).");
					m_bPageLoadError = true;
				}
				
				// A load error is routed through the empty-page branch, so the page is marked
				// empty and no image is kept.
				if (!m_bPageLoadError && !img.BitmapIsEmptyPage)
				{
					if (b8BitPage)
					{
						// Any bitmap and temp file held from an earlier call are released before
						// the new temp name is taken.
						DisposeImage(true);
						m_sTempImageFile = NewBitmapFileName;
					
						// 8-bit pages are saved by the imaging library straight to the temp file
						// and never held as a Bitmap in memory.
						if (img.BitmapSavePage(m_sTempImageFile, true) != ColorType.Invalid)
						{
							ColorType = ColorType.Color;
							bResult = true;
						}
						else
							Trace.WriteLine(sLogPrefix + "BitmapSavePage returned ColorType.Invalid");
					}
					else
					{
						Bitmap bmpPage = img.BitmapGetPage(false);
					
						if (bmpPage != null)
						{
							m_bJpegCompressedTiff = img.BitmapPageIsJpegCompressedTiff;
							// Setting Image deletes any existing temp file first; Flush then
							// writes this bitmap to a fresh temp file and releases it from memory.
							Image = bmpPage;

							bResult = Flush(true);
							if (!bResult)
								Trace.WriteLine(sLogPrefix + "Flush returned false");
						}
						else
							Trace.WriteLine(sLogPrefix + "BitmapGetPage returned null");
					}
				}
				else
				{
					if (!this.PageLoadError)
						Trace.WriteLine(sLogPrefix + "Empty (complexity " + img.BitmapComplexity.ToString() + ")" );

					m_bIsEmptyPage = true;
				}


				// Unlock only what was locked above; a negative iPage took no lock.
				if (iPage >= 0)
					img.BitmapPageUnlock();
			}
			else
				Trace.WriteLine(sLogPrefix + "Can't lock the image");

			if (bResult)
			{
				// The complexity is only logged when empty-page detection is enabled, that is when
				// MaxEmptyPageComplexity is above 0.
				sLogPrefix += "Added (temp file " + Path.GetFileName(m_sTempImageFile) + ((img.MaxEmptyPageComplexity > 0)? ", complexity " + img.BitmapComplexity.ToString() + ")" : ")");
				Trace.WriteLine(sLogPrefix);
			}

			return bResult;
		}


		/// <summary>
		/// Add an image file to a page.
		/// </summary>
		/// <param name="sImageFile">The image file</param>
		/// <param name="iBitsPerPixel">Bits per pixel of the image file</param>
		/// <returns>Result</returns>
		public bool AddPageImageFile(string sImageFile, int iBitsPerPixel)
		{
			bool bResult = false;

			if (File.Exists(sImageFile))
			{
				// A new temp name is taken up front; every accepted format except .dstmp ends up
				// at this path.
				m_sTempImageFile = NewBitmapFileName;
				string sExtension = Path.GetExtension(sImageFile).ToLower();
				// Convert 8 bit tiff images to the internal .dstmp format; other formats are moved as they are

				if (sExtension == ".tif" || sExtension == ".tiff")
				{
					if (iBitsPerPixel == 8)
					{
						Imaging img = new Imaging();
						if (img.BitmapOpen(sImageFile, true, ColorType.Undefined))
						{
							if (img.BitmapPageLock(0) == true)
							{
								if (img.BitmapSavePage(m_sTempImageFile, true) != ColorType.Invalid)
								{
									ColorType = ColorType.Color;
									bResult = true;
								}
							}

							// The source tiff is closed before it is deleted, and deleted even
							// when the save failed, so a failed 8-bit convert returns false with
							// the input gone.
							img.BitmapClose();
							File.Delete(sImageFile);
							// Null stops the move at the end of the method, since the converted
							// copy is already in place.
							sImageFile = null;		// Already deleted
						}
					}
					else
					{
						m_ctColorType = (iBitsPerPixel == 1)? ColorType.BlackAndWhite: ColorType.FullColor;
						bResult = true;
					}
				}
				else if (sExtension == ".jpg" || sExtension == ".jpeg")
				{
					m_ctColorType = ColorType.Color;
					bResult = true;
				}
				else if (sExtension == ".pdf")
				{
					m_ctColorType = ColorType.PDF;
					bResult = true;
				}
				else if (sExtension == ".dstmp")
				{
					// A .dstmp file is already in the internal format, so it is adopted in place
					// and not moved.
					m_sTempImageFile = sImageFile;
					// For example 1 bpp gives Undefined, so SetColorType later reads the real
					// pixel format from the bitmap.
					m_ctColorType = (iBitsPerPixel <= 1)? ColorType.Undefined: ColorType.Color;
					return true;
				}

				// Unknown extensions reach here too: the file is still moved to the temp name but
				// the method returns false.
				if (sImageFile != null)
					File.Move(sImageFile, m_sTempImageFile);
			}

			return bResult;
		}


		/// <summary>
		/// The ScanJob the ScanPage is from
		/// </summary>
		public ScanJob ScanJob
		{
			get
			{
				return m_sjParent;
			}
			set
			{
				m_sjParent = value;
			}
		}
		
	
		/// <summary>
		/// The image of the ScanPage
		/// </summary>
		/// <remarks>
		/// Unblocking the temp file: the bitmap has to be disposed of by the
		/// setter as soon as the setter is done with it.  This releases the handle to the
		/// temp file, so that the file can be deleted.
		/// </remarks>
		public Bitmap Image
		{
			get
			{
				// Reading Image loads the temp file into memory when no bitmap is held; for PDF
				// pages the bitmap stays null.
				RestoreBitmapFromDisk();
				return m_bmpImage;
			}
			set
			{
				// Assigning a bitmap deletes the current temp file, so the new bitmap becomes the
				// only copy of the page until it is flushed.
				RemoveBitmapFromDisk();
				m_bmpImage = value;
			}
		}

	
		/// <summary>
		/// The IsEmptyPage of the ScanPage
		/// </summary>
		public bool IsEmptyPage
		{
			get
			{
				// Only PDF pages not already marked empty are inspected, and only when a parent
				// job exists; the result is cached in m_bIsEmptyPage.
				if (!m_bIsEmptyPage && ColorType == ColorType.PDF && m_sjParent != null)
				{
					m_aPdfImages = null;

					try
					{
						if (GetPdfPageContent())
						{
							// Any text on the page makes it non-empty without looking at its
							// images.
							if (m_sbPdfText != null && m_sbPdfText.Length > 0)
								m_bIsEmptyPage = false;
							else
							{
								if (m_aPdfImages != null && m_aPdfImages.Length > 0)
								{
									// With images but no text the page starts as empty and is
									// cleared as soon as one image is found non-empty.
									m_bIsEmptyPage = true;
							
									Imaging img = new Imaging();

									if (this.ScanJob.ScanJobMonitor != null)
										this.ScanJob.ScanJobMonitor.SetImagingConfiguration(ref img);

									// A null first entry marks an image format the PDF reader
									// couldn't decode; the whole page is rendered from the temp
									// file instead.
									if (m_aPdfImages[0] == null)
									{
										MemoryStream stream = DornenoPDFFile.ConvertUnsupportedPageImage(m_sTempImageFile, m_bPdfColorImage);

										if (stream != null)
										{
											using(Bitmap bmp = new Bitmap(stream))
											{
												if (img.BitmapOpen(bmp))
												{
													if (img.BitmapIsEmptyPage == false)
														m_bIsEmptyPage = false;

													img.BitmapClose();
												}
											}

											if (m_bIsEmptyPage)
												System.Diagnostics.Trace.WriteLine(string.Format("PDF source page number {0} is empty (converted unsupported image format).", m_iSourcePageNumber));
										}
									}
									else foreach(Image image in m_aPdfImages)
									{
										try
										{
											bool bImageToBitmapMade = false;
											Bitmap bmp = image as Bitmap;

											// Non-Bitmap images are copied into a temporary Bitmap
											// that this loop owns and disposes.
											if (bmp == null)
											{
												bImageToBitmapMade = true;
												bmp = new Bitmap(image);
											}

											if (img.BitmapOpen(bmp))
											{
												if (img.BitmapIsEmptyPage == false)
													m_bIsEmptyPage = false;

												if (m_iSourcePageNumber > 0)
													System.Diagnostics.Trace.WriteLine(string.Format("PDF source page number {0} complexity {1}{2}.",
																			m_iSourcePageNumber, img.BitmapComplexity, m_bIsEmptyPage? ": empty" : string.Empty));

												img.BitmapClose();
											}

											if (bImageToBitmapMade)
												bmp.Dispose();
										}
										catch
										{
										}

										// Failures on one image are swallowed, so the page stays
										// empty unless some image proves otherwise.
										if (!m_bIsEmptyPage)	// At least one image on the page isn't empty => page isn't empty
											break;
									}
								}
								else
									m_bIsEmptyPage = true;
							}
						}
					}
					catch (Exception ex)
					{
						Trace.Write(ex);
					}

					// The extracted PDF images are released on every path, including after an
					// exception.
					if (m_aPdfImages != null)
					{
						foreach(Image image in m_aPdfImages)
							if (image != null)
								image.Dispose();
					}
				}

				return m_bIsEmptyPage;
			}
			set
			{
				m_bIsEmptyPage = value;
			}
		}


		internal bool PageLoadError
		{
			get
			{
				return m_bPageLoadError;
			}
		}


		private bool GetPdfPageContent()
		{
			try
			{
				// Content is read only once per page: a non-null m_sbPdfText means it was already
				// fetched, and later calls return false.
				if (ColorType == ColorType.PDF && m_sbPdfText == null)
				{
					// The temp file holds a single extracted PDF page, so page 1 is always read.
					return DornenoPDFGetContent.GetPdfPageContent(m_sTempImageFile, 1, PdfContentType.Both, out m_aPdfImages, out m_sbPdfText, out m_bPdfColorImage);
				}
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}

			return false;
		}


		public bool IsSplitterBarcode
		{
			get
			{
				return m_bIsSplitterPage;
			}
			set
			{
				m_bIsSplitterPage = value;
			}
		}

		public bool IsSubSplitterBarcode
		{
			get
			{
				return m_bIsSubSplitterPage;
			}
			set
			{
				m_bIsSubSplitterPage = value;
			}
		}


		public string QRCodeKey
		{
			get
			{
				return m_sQRCodeKey;
			}
			set
			{
				m_sQRCodeKey = value;
			}
		}


		/// <summary>
		/// The ColorType of the ScanPage
		/// </summary>
		public ColorType ColorType
		{
			get
			{
				return m_ctColorType;
			}
			set	// set once when bitmap set... not while bitmap is saved
			{
				m_ctColorType = value;
			}
		}


		/// <summary>
		/// Has the ScanPage an image?
		/// </summary>
		/// <returns></returns>
		public bool HasImage
		{
			get
			{
				return (m_bmpImage != null || m_sTempImageFile != null);
			}
		}

		
		/// <summary>
		/// The PageNumber of the ScanPage
		/// </summary>
		public int SourcePageNumber
		{
			get
			{
				return m_iSourcePageNumber;
			}
			set
			{
				m_iSourcePageNumber = value;
			}
		}


		public string[] Barcodes
		{
			get
			{
				return m_asBarcodes;
			}
		}


		private BarcodeConfig BarcodeWatcherConfig
		{
			get
			{
				if (m_oBarcodeWatcherConfig == null && m_sjParent != null)
					m_oBarcodeWatcherConfig = m_sjParent.BarcodeWatcherConfig;

				return m_oBarcodeWatcherConfig;
			}
		}


		/// <summary>
		/// Process the current page. 
		/// </summary>
		/// <param name="iPage">Required page</param>
		/// <returns>iff the page contains an image</returns>
		public bool ProcessPage(int iPage)
		{
			try
			{
				if (HasImage)
				{
					SetColorType();
					
					// Assumes a parent job is set whenever the page has an image; a null parent
					// ends in the catch and returns false.
					if (!m_sjParent.SuppressProcessing)
						DetectBarcodes();
					
					return true;
				}
				else if (!PageIsWritten && !IsSplitterBarcode && !IsSubSplitterBarcode && this.QRCodeKey.Length == 0)
					Trace.WriteLine("Cannot process page, no Image present");
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}

			return false;
		}


		/// <summary>
		/// Detects the type of image in the scanpage. 
		/// </summary>
		/// <returns>Result</returns>
		bool SetColorType()
		{
			if (ColorType == ColorType.PDF)
				return true;
			
			if (Image == null)
				return false;

			if (Image.PixelFormat == System.Drawing.Imaging.PixelFormat.Format1bppIndexed)
				ColorType = ColorType.BlackAndWhite;
			else
			{
 				// Non-1bpp images are tagged Color when JPEG compression is configured, otherwise
 				// FullColor; the tag picks the output encoding in WritePage.
 				if (JPEGSettings.GetSettings().UseJPEGCompression)
					ColorType = ColorType.Color;
				else
					ColorType = ColorType.FullColor;
			}
			
			return true;
		}


		/// <summary>
		/// Detects barcodes on the current ScanPage. 
		/// </summary>
		/// <returns></returns>
		bool DetectBarcodes()
		{
			try
			{
				IsSplitterBarcode = false;
				IsSubSplitterBarcode = false;
				// Flags from an earlier detection pass are reset, so a rescan starts from a clean
				// page.
				IsEmptyPage = false;

				if (this.HasImage)
				{
					ArrayList arBarcodes = new ArrayList();

					// Without a barcode config only Code39 splitter codes, and QR codes when the
					// job asks for them, are searched, in quick-scan mode.
					if (BarcodeWatcherConfig == null)
					{
						BarcodeImaging.FullScanBarcodeTypes = BarcodeImaging.BarcodeType.Code39;
						if (m_sjParent != null && m_sjParent.DetectQRSplitterPages)
							BarcodeImaging.FullScanBarcodeTypes |= BarcodeImaging.BarcodeType.QRCode;
						BarcodeImaging.QuickScan = true;
					}
					else
					{
						BarcodeImaging.FullScanBarcodeTypes = BarcodeImaging.BarcodeType.All1DBarcodes;
					
						if (BarcodeWatcherConfig.ScanForQrCodes)
							BarcodeImaging.FullScanBarcodeTypes |= BarcodeImaging.BarcodeType.QRCode;
						BarcodeImaging.QuickScan = false;
						BarcodeImaging.ImageDespeckle = BarcodeWatcherConfig.ImageDespeckle;
					}

					BarcodeImaging.UseBarcodeZones = false;

					// A page held on disk is scanned from its temp file, which is the only route
					// for PDF pages since they never get a bitmap.
					if (m_sTempImageFile != null)
					{
						if (BarcodeWatcherConfig != null && BarcodeWatcherConfig.PdfRenderType != null)
							BarcodeImaging.PDFReadingType = BarcodeWatcherConfig.PdfRenderType;

						BarcodeImaging.ScanFirstPage(ref arBarcodes, m_sTempImageFile);
					}
					else
						BarcodeImaging.FullScanPage(ref arBarcodes, this.Image, 20);

					// The list is walked backwards so RemoveAt(i) doesn't shift the entries still
					// to be visited.
					for (int i = arBarcodes.Count-1; i >= 0; i--)
					{
						string sBarcode = (string) arBarcodes[i];

						switch (sBarcode)
						{
							case "DORNENO":
								IsSplitterBarcode = true;
								// Splitter codes set a flag and stay in the list; they skip
								// validation.
								continue;

							case "DDIS2":
								IsSubSplitterBarcode = true;
								continue;
						}

						// QR payloads end in "|QR" or "|QRS"; the full string is kept as the key
						// and only the part before the first '|' is validated.
						bool bQRCode = sBarcode.EndsWith("|QR") || sBarcode.EndsWith("|QRS");

						if (bQRCode)
						{
							// The key is set before IsValidBarcode runs, which makes validation go
							// through the job monitor for this and every later code.
							m_sQRCodeKey = sBarcode;
							sBarcode = sBarcode.Split('|')[0];
						}

						if (!this.IsValidBarcode(sBarcode))
						{
							Trace.WriteLine(sBarcode + " found, but is not valid");
							arBarcodes.RemoveAt(i);
						}
						else if (!bQRCode) 
						{
							// Without a barcode config only QR codes and splitter codes are kept.
							if (BarcodeWatcherConfig == null)
								arBarcodes.RemoveAt(i);
						}
					}

					if (arBarcodes.Count > 0)
						m_asBarcodes = (string[]) arBarcodes.ToArray(typeof(string));
					else
					{
						m_asBarcodes = null;

						// Blank-page detection runs only when no barcodes are left, on non-PDF
						// pages from a numbered source page, and only if a blank threshold above 0
						// is set.
						if (this.m_iSourcePageNumber > 0 && this.m_ctColorType != ColorType.PDF &&
							m_sjParent != null && m_sjParent.ScanJobMonitor != null)
						{
							if (m_sjParent.ScanJobMonitor.ScanBlankPageComplexity > 0 || m_sjParent.ScanJobMonitor.ScanBlankPageComplexityColor > 0)
							{
								Imaging img = new Imaging();
								this.m_sjParent.ScanJobMonitor.SetImagingConfiguration(ref img);
								try
								{
									if (img.BitmapOpen(this.Image))
									{
										m_bIsEmptyPage = img.BitmapIsEmptyPage;
										img.BitmapClose();
									}
								}
								catch
								{
								}
							}
						}
					}
					
					return true;
				}
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}

			return false;
		}

		bool IsValidBarcode(string sBarcode)
		{
			// Once a QR key is set, validation goes only through the job monitor with no barcode
			// config.
			if (this.QRCodeKey.Length > 0 && m_sjParent != null && m_sjParent.ScanJobMonitor != null)
				return m_sjParent.ScanJobMonitor.IsValidBarcode(sBarcode, null);
			else
				if (m_oBarcodeWatcherConfig == null)
					return false;
				else
					return m_oBarcodeWatcherConfig.IsValidBarcode(sBarcode) &&
						(!m_oBarcodeWatcherConfig.IgnoreNonItemBarcodes || m_sjParent == null || m_sjParent.ScanJobMonitor == null ||
						m_sjParent.ScanJobMonitor.IsValidBarcode(sBarcode, m_oBarcodeWatcherConfig));
		}


		/// <summary>
		/// Write the current ScanPage to file
		/// </summary>
		/// <param name="sFileName"></param>
		/// <returns>Result</returns>
		public bool WritePage(string sFileName)
		{
			try
			{
				// Empty pages are never written, but ClearPage still runs and the method returns
				// false.
				if (!IsEmptyPage)
				{
					if (this.ScanJob.PdfFile != null && this.SourcePageNumber >= 1)
					{
						// A PDF page already on disk as a single-page file is moved into place
						// instead of being extracted again.
						if (m_ctColorType == ColorType.PDF && this.BitmapExistsOnDisk) // Can be JPEG-Compressed TIFF. Those can be handled directly
						{
							if (string.Compare(m_sTempImageFile, sFileName, true) != 0)
							{
								// An existing output file is replaced, since File.Move fails when
								// the target exists.
								if (File.Exists(sFileName))
									File.Delete(sFileName);

								File.Move(m_sTempImageFile, sFileName);
							}

							m_bPageIsWrittenToOutput = true;
							// The temp path is cleared after the move so the later ClearPage
							// doesn't delete the output file.
							m_sTempImageFile = null;
						}
						else
							m_bPageIsWrittenToOutput = this.ScanJob.PdfFile.ExtractAndSavePdfPage(this.SourcePageNumber, sFileName);
					}
					else
					{
						Imaging imgWriter = new Imaging();
						if (this.ScanJob.ScanJobMonitor != null)
							this.ScanJob.ScanJobMonitor.SetImagingConfiguration(ref imgWriter);
						m_bPageIsWrittenToOutput = imgWriter.SaveWindowsBitmap(this.Image, sFileName, m_ctColorType, m_bJpegCompressedTiff);
					}
				}

				// The page image and temp file are always released after writing, whether or not
				// the write worked.
				bool bResult = this.ClearPage();
				if (m_bPageIsWrittenToOutput)
					m_sOutputFile = sFileName;

				// The non-short-circuit & combines two values that were both computed already.
				return m_bPageIsWrittenToOutput & bResult;
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}

			return false;
		}
		
	
		/// <summary>
		/// Clear the current page
		/// </summary>
		/// <returns>Result</returns>
		public bool ClearPage()
		{
			return DisposeImage(true);
		}


		/// <summary>
		/// Clear the current page. The file on disk is no longer valid
		/// </summary>
		/// <returns>Result</returns>
		/// <remarks>It's a no-no to clear the m_sTempImageFile ref first</remarks>
		bool DisposeImage(bool bRemoveFromDisk)
		{
			try
			{
				if (m_bmpImage != null)
				{
					m_bmpImage.Dispose();
					m_bmpImage = null;
				}

				if (bRemoveFromDisk)
					RemoveBitmapFromDisk();

				return true;
			}
			catch(Exception ex)
			{
				Trace.Write(ex);
			}

			return false;
		}


		/// <summary>
		/// Writes changes to page image file
		/// </summary>
		/// <returns>Result</returns>
		public bool Flush(bool bCommitChanges)
		{
			bool bResult = false;

			try
			{
				bool bSaved = true;	//Current contents already saved

				// Passing false only saves when nothing is on disk yet; true always rewrites the
				// temp file from the bitmap.
				if (HasImage && (bCommitChanges || !BitmapExistsOnDisk))
					bSaved = SaveBitmapToDisk();

				if (bSaved)
				{
					// After a successful save only the in-memory copy is dropped; the temp file
					// stays as the page's store.
					DisposeImage(false);
					bResult = true;
					Imaging.GCCollect(0, true, false, false);
				}
			}
			catch(Exception ex)
			{
				Trace.Write(ex);
			}

			return bResult;
		}


		/// <summary>
		/// Is the page written to the output file? (Sub ScanPages can exist which aren't written to the output file)
		/// </summary>
		public bool PageIsWritten
		{
			get
			{
				return m_bPageIsWrittenToOutput;
			}
			set
			{
				m_bPageIsWrittenToOutput = value;
			}
		}

		
		/// <summary>
		/// Get the full path of the output file
		/// </summary>
		public string OutputFile
		{
			get
			{
				return m_sOutputFile;
			}
		}


		/// <summary>
		/// Get the existance of the temporary image file
		/// </summary>
		bool BitmapExistsOnDisk
		{
			get
			{
				return m_sTempImageFile != null &&
						m_sTempImageFile.Length > 0 &&
						File.Exists(m_sTempImageFile);
			}
		}


		/// <summary>
		/// Small helper routine
		/// </summary>
		/// <returns></returns>
		string NewBitmapFileName
		{
			get
			{
				if (m_sjParent != null)
					return m_sjParent.GetTempFileName();
				else
					return DornenoTempFile.GetTempFileName(Path.GetTempPath(), ".dstmp");
			}
		}


		/// <summary>
		/// Saves the bitmap to disk
		/// </summary>
		/// <returns></returns>
		bool SaveBitmapToDisk()
		{
			try
			{
				if (m_bmpImage != null)
				{
					// Each save goes to a new temp name; the old file is deleted first.
					RemoveBitmapFromDisk();
					m_sTempImageFile = NewBitmapFileName;
					m_bmpImage.Save(m_sTempImageFile, BmpGetCodec(), null);
					return true;
				}
			}
			catch(Exception ex)
			{
				Trace.Write(ex);

				// On failure the path is dropped unless a file was actually written, so HasImage
				// doesn't report a file that isn't there.
				if (!File.Exists(m_sTempImageFile))
					m_sTempImageFile = null;
			}

			return false;
		}


		static ImageCodecInfo BmpGetCodec()
		{
			if (m_iciBmpCodec == null)
				m_iciBmpCodec = Imaging.GetEncoderInfo("image/bmp");
			return m_iciBmpCodec;
		}


		/// <summary>
		/// Restores the bitmap, if on disk
		/// </summary>
		/// <returns>Result</returns>
		bool RestoreBitmapFromDisk()
		{
			try
			{
				if (m_bmpImage == null && BitmapExistsOnDisk)
				{
					if (ColorType != ColorType.PDF)
						m_bmpImage = new Bitmap(m_sTempImageFile);

					return true;
				}
			}
			catch(Exception ex)
			{
				Trace.Write(ex);
			}

			return false;
		}


		/// <summary>
		/// Removes the bitmap from disk
		/// </summary>
		/// <returns>Result</returns>
		bool RemoveBitmapFromDisk()
		{
			try
			{
				if (BitmapExistsOnDisk)
				{
					File.Delete(m_sTempImageFile);
					m_sTempImageFile = null;
				}
			}
			catch(Exception ex)
			{
				Trace.Write(ex);
			}

			// Always returns false, even after a successful delete; callers don't rely on the
			// result.
			return false;
		}


		#region IDisposable Members

		public void Dispose()
		{
			try
			{
				// The temp file is deleted before ClearPage disposes the bitmap.
				RemoveBitmapFromDisk();
				ClearPage();

				if (m_aPdfImages != null)
				{
					foreach(Image image in m_aPdfImages)
						if (image != null)
							image.Dispose();
				}
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}
		}
		#endregion

		/// <summary>
		/// The finalizer also deletes the temp file if Dispose was never called.
		/// </summary>
		~ScanPage()
		{
			Dispose();
		}

	}
}
