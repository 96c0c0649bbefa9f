namespace Dorneno.GaltaNias {
	using System;
	using System.IO;
	using System.Data;
	using System.Collections;
	using System.Diagnostics;
	using System.Xml;
	using Dorneno.DornenoDoc;
	using Dorneno.GaltaNia;
	using Dorneno.DornenoDoc.Ztc;
	using IDornenoFileGenerator = Dorneno.DornenoDoc.IDornenoFileGenerator;

	public partial class OGaltaNiaBlob : OGaltaNia, IGaltaNiaBlob {
		#region Properties

		public string PDFFileName {
			get {
				string sPdfFileName = string.Empty;

				try {
					if ( HasPDF || HasSignedPDF ) {
						string sFolder = DornenoDoc.DornenoGlobal.ConvertNullAndTrim( ItemDataRow[ "SUBJECT1" ] );
						string sFile = DornenoDoc.DornenoGlobal.ConvertNullAndTrim( ItemDataRow[ "SUBJECT2" ] );
						string sPath = DornenoDoc.DornenoGlobal.AssemblePath(
							Application.Config.DocRoot, sFolder
						);

						if ( HasSignedPDF && Application.Config.SigningServiceEnabled ) {
							// For a scan original, the signed PDF name is based on the scan PDF
							// name rather than SUBJECT2.
							string signedPDFFileToSet = this.OriginalFileIsScan ? this.ScanPdfFileName() : sFile;

							// The path is relative to the item folder. For example, "report.docx"
							// becomes "PDF\report-signed.pdf".
							string sSignedPdfPath = DornenoDoc.DornenoGlobal.AssemblePath( "PDF", Path.GetFileNameWithoutExtension( signedPDFFileToSet ) + "-signed.pdf" );
							if( DornenoFSO.FileExists( DornenoDoc.DornenoGlobal.AssemblePath( sPath, sSignedPdfPath ) ) ) {
								// The signed copy wins only when signing is enabled and the file
								// really exists. Otherwise the plain PDF lookup below applies.
								return sSignedPdfPath;
							}
						}
						//
						// Assume that one already has the .pdf extension.
						//
						sPdfFileName = DornenoDoc.DornenoGlobal.AssemblePath( "PDF", sFile );

						// The extension comparison ignores case, so ".PDF" counts as already
						// having the extension.
						if ( String.Compare( Path.GetExtension( sFile ), _PDF, true ) != 0 ) {
							sPdfFileName = DornenoDoc.DornenoGlobal.AppendExtension(
								sPdfFileName, _PDF, Application.Config.OriginalExtensionSeparator
							);
						}
						// If the file is not in the PDF subfolder, fall back to the item folder
						// itself. Use the name with the PDF extension appended if that file exists
						// there, else the bare file name.
						if( !DornenoFSO.FileExists( DornenoDoc.DornenoGlobal.AssemblePath( sPath, sPdfFileName ) ) ) {
							sPdfFileName = sFile;
							if( DornenoFSO.FileExists( DornenoDoc.DornenoGlobal.AppendExtension( DornenoDoc.DornenoGlobal.AssemblePath( sPath, sPdfFileName ), _PDF, Application.Config.OriginalExtensionSeparator ) ) ) {
								sPdfFileName = DornenoDoc.DornenoGlobal.AppendExtension( sFile, _PDF, Application.Config.OriginalExtensionSeparator );
							}
						}
					} else {
						//
						// File itself is already a PDF file.
						//
						string sFile = GetFileName();
						sPdfFileName = Path.GetFileName( sFile );

						//
						// Return empty string when this item is not a PDF file...
						//
						if ( String.Compare( Path.GetExtension( sPdfFileName ), _PDF, true ) != 0 ) {
							// An item that is not a PDF itself and has no PDF rendition yields an
							// empty name.
							sPdfFileName = String.Empty;
						}
					}
				}
				catch( Exception ex ) {
					// Errors are only traced. The name built so far, possibly empty, is still
					// returned.
					Trace.WriteLine( ex );
				}

				return sPdfFileName;
			}
		}

		/// <summary>
		/// Is version management enabled for this file
		/// </summary>
		public bool UseVersionManagement {
			get {
				try {
					//-- Do <bol9> check only once, because this property does not
					//-- change during the time work this application
					if ( this.m_iVersionMgmt == -1 ) {
						// Computed once and cached. -1 means not yet computed. Scan originals and
						// a missing row give 0. If this throws, the value stays -1 and is retried
						// on the next call.
						this.m_iVersionMgmt = ( this.OriginalFileIsScan == false ) && ( this.ItemDataRow != null ) && DornenoGlobal.ConvertNullToBool( this.ItemDataRow[  "BOL9" ] ) ? 1 : 0;
					}
				} catch {
				}

				return ( this.m_iVersionMgmt == 1 );
			}
		}

		/// <summary>
		/// Are there any PDF documents present for this file?
		/// </summary>
		public bool HasPDF {

			// **************************************************************

			get {
				try{
					// An explicit false from the setter overrides BOL8. Any other value falls
					// through to the BOL8 check.
					if ( m_iHasPdfSet == 0 )
						return false;

					bool bHasPdf = DornenoGlobal.ConvertNullToBool( ItemDataRow["BOL8"] );

					if ( bHasPdf ) {
						//
						// Is there a pdf conversion for the the requested file type, don't return pdf document
						// when user tries to get original content.
						//
						string sCheckedOutBy = this.CheckedOutBy;

						// The PDF is hidden only from the user who has the item checked out, so
						// that user gets the original content. The name comparison ignores case.
						return ( sCheckedOutBy.Length == 0 || String.Compare( sCheckedOutBy, Application.User.UserName, true ) != 0 );
					}
				}
				catch( Exception ex ) {
					Trace.WriteLine( ex );
				}
				return false;
			}

			// **************************************************************

			set {
				// Clearing the cached path and name forces them to be rebuilt with the new PDF
				// state.
				this.m_iHasPdfSet = value ? 1 : 0;

				//
				// Reset path details...
				//
				this.m_sOrgPath  = string.Empty;
				this.m_sFileName = string.Empty;
			}
		}

		private bool CanRename {
			get {
				return
					Application.Config.AllowToRenameFiles              &&
					!this.IsTemplate                                   &&
					!this.IsPDFTemplate                                &&
					!this.IsXSDSchema                                  &&
					!this.OriginalFileIsScan                           &&
					( Application.AppId.StartsWith( "CONNECT-" )   ||
					  this.Rights.MayEdit                              ) &&
					!this.IsSymbolicBlob                               &&
					this.CheckedOutBy.Length == 0;
			}
		}

		#endregion // Properties

		public void ProcessConvertedPdf( string sTempPdfFile ) {
			try {
				if ( DornenoFso.FileExists( sTempPdfFile ) ) {
					//
					// Move the PDF to the repository
					//
					string sPath = DornenoGlobal.AssemblePath(
						Application.Config.DocRoot, DornenoGlobal.ConvertNullAndTrim( ItemDataRow[ "SUBJECT1" ] )
					);
					sPath = DornenoGlobal.AssemblePath( sPath, "PDF" );

					//
					// Create repository directory when it does not exist...
					//
					if ( !DornenoFso.DirectoryExists( sPath ) ) {
						DornenoFso.CreateDirectory( sPath );
					}

					string sTarget = Path.GetFileName( sTempPdfFile );
					//------If the digitalsignhing is enabled then append the filename with "signed"-----------
					if ( Application.Config.SigningServiceEnabled ) {
						// With signing enabled, the target is named after the item file, not the
						// temp file, so that PDFFileName finds it as "-signed.pdf".
						sTarget = Path.GetFileNameWithoutExtension( this.FileName ) + "-signed.pdf";
					}
					sPath = DornenoGlobal.AssemblePath( sPath, sTarget );

					//
					// Delete previous pdf...
					//
					DornenoFso.DeleteFile( sPath );

					//
					// Move to repository
					//
					try {
					// A failed move is ignored here; the existence check below decides the
					// outcome.
					DornenoFso.MoveFile( sTempPdfFile, sPath );
			}
					catch( Exception ) {
						// file can be locked by FS
					}
					//
					// Check result and commit update of PDF availability...
					//
					if ( DornenoFso.FileExists( sPath ) ) {
						// PDF availability is committed only when the PDF really arrived in the
						// repository.
						ItemDataRow[ "BOL8" ] = "1";
						Commit();

						Trace.WriteLine( string.Format( "Blob item {0} succesfully converted to PDF", ItemKey ) );
					} else {
						Trace.WriteLine( string.Format( "Cannot find target pdf file: {0}", sPath ) );
					}
				}
			} catch( Exception ex ) {
				Trace.WriteLine( ex );
			} finally {
				// The temp file is removed in every case, whether or not it was moved.
				if ( DornenoFso.FileExists( sTempPdfFile ) ) {
					DornenoFso.DeleteFile( sTempPdfFile );
				}
			}
		}


		#region Create/Update


		public bool CreateFileFromTemplate( string sTemplateKey, out string sTemplateFilePath, out string sDataSource )
		{
			string sExternalUrl;
			// Callers of this overload do not receive the external generator URL.
			return this.CreateFileFromTemplate( sTemplateKey, out sTemplateFilePath, out sDataSource, out sExternalUrl );
		}

		public bool CreateFileFromTemplate( string sTemplateKey, out string sTemplateFilePath, out string sDataSource, out string sExternalUrl )
		{
			bool bSucceeded = false;
			sTemplateFilePath = string.Empty;
			sDataSource       = string.Empty;
			sExternalUrl      = string.Empty;

			try
            {
				//
				// Get parent item
				//
				IGaltaNia diParentItem = GaltaNia.GetIGaltaNiaFromKey( this.ParentItem, this.Application );
				if ( diParentItem != null && diParentItem.Exists )
                {
					//
					// Create template object
					//
					GaltaNiaTemplate templateItem = new GaltaNiaTemplate( sTemplateKey, this.Application );
					if ( templateItem != null && templateItem.Exists )
					{
						//
						// Create merge object, we use the Server side ActiveDocs DDOC client extension ONLY
						// when the template is of MASS type!
						//
						bool bUseServerMerge = templateItem.CanUseClientMerge();

						DornenoMerge m = new DornenoMerge( templateItem );

						// The new name is taken before SUBJECT2 is overwritten. It depends on the
						// sequence numbers of this item and its parent.
						string sOutputFileName = this.GetNewFileNameForItem( templateItem.OutputFileExtension );

						//
						// Initialize merge...
						//
						this.ItemDataRow[ "TEXT7" ] = templateItem.TemplateFileName;
						if( !this.Application.Config.DatabaseFileStorageEnabled ) {
							string sParentPath = this.Application.Item.GetFileFolderNameForBook( diParentItem.ParentItem );
							// An empty folder stays empty. Otherwise it is wrapped in backslashes,
							// so "Books\A" becomes "\Books\A\".
							if ( sParentPath.Length > 0 ) {
								//
								// Add book item path
								//
								if ( !sParentPath.StartsWith( "\\" ) )
									sParentPath = "\\" + sParentPath;

								if ( !sParentPath.EndsWith( "\\" ) )
									sParentPath = sParentPath + "\\";
							}

							this.ItemDataRow[ "SUBJECT1" ] = sParentPath;
						}
						this.ItemDataRow["SUBJECT2"] = sOutputFileName;

						//
						// Commit blob and parent item
						//
						Commit();

						diParentItem.Commit();

						//
						// Make sure that the datasource contains also the age and zip cd.
						//
						if ( templateItem.IsContentControlTemplate ) {
							m.LoadProfile( diParentItem.FormFields );
						}

						m.AddItemToMergeData( diParentItem );

						//
						// Parse all known galtania template blocks to include all related objects as best as possible...
						//
						m.ParseTemplateBlocks();

						//
						// Store blob item key in DisplayContext
						// This will be sent to the client for mailmerge
						//
						if( templateItem.IsContentControlTemplate ) {
							((IDictionary)((Dorneno.GaltaNia.GaltaNia)templateItem).DisplayContext)["BlobKeyForContentControl"] = ItemKey;
						}

						//
						// Generate the file
						//
						if ( bUseServerMerge == false ) {
							// start the external file generator
							if ( Application.Config.IsExternalServerSideTemplate( templateItem.TemplateFileName ) ) {
								bSucceeded = StartServerSideFileGenerator( m, templateItem, out sExternalUrl );
							} else {
								// User the default file generator
								string sTempFile = System.IO.Path.GetTempFileName();
								m.Merge( sTempFile );

								// Update stores the generated file as the item content. The temp
								// file is deleted afterwards.
								bSucceeded = this.Update( sTempFile, this.Application.Config.UseVersionManagement );

								//
								// Delete temp file...
								//
								DornenoFso.DeleteFile( sTempFile );
							}
						} else {
							//
							// Create datasource
							//
							sDataSource = GetTemplateDataSourcePath( diParentItem.ItemKey, templateItem );
							m.MergeDataFile = sDataSource;
							m.CreateMergeFile();

							//
							// Copy template to blob item
							//
							sTemplateFilePath = this.GetFileName();

							if ( templateItem.IsExternalTemplate() ) {
								if ( this.Application.Config.DatabaseFileStorageEnabled ) {
									templateItem.DatabaseBlob.CurrentFileVersion.DefaultFileRepresentation.DBinary.CopyTo( this.DatabaseBlob.CurrentFileVersion.DefaultFileRepresentation.DBinary );
								} else {
									string sFolderName = DornenoFso.GetDirectoryName( sTemplateFilePath );

									if ( DornenoFso.DirectoryExists( sFolderName ) == false ) {
										DornenoFso.CreateDirectory( sFolderName );
									}

									// For an external template, the XML data source itself becomes
									// the item file.
									DornenoFSO.CopyFile( sDataSource, sTemplateFilePath );
								}
							} else {
								if ( this.Application.Config.DatabaseFileStorageEnabled ) {
									// This application id copies from the template file path even
									// with database storage.
									if( this.Application.AppId == "VB6CONN" ) {
										this.UpdateInternal( templateItem.TemplateFilePath, false, false, false );
									} else {
										templateItem.DatabaseBlob.CurrentFileVersion.DefaultFileRepresentation.DBinary.CopyTo( this.DatabaseBlob.CurrentFileVersion.DefaultFileRepresentation.DBinary );
									}
								} else {
									this.UpdateInternal( templateItem.TemplateFilePath, false, false, false );
								}
							}

							// For this template kind, the data source is moved to LASTMRG.DOC,
							// replacing any earlier one. No data source path is returned.
							if ( templateItem.IsWVDTemplate ) {
								//
								// Copy data source to user plus merge folder...
								//
								string sTargetPath = DornenoDoc.DornenoGlobal.AssemblePath( GetUserMailMergeDirectory(), "LASTMRG.DOC" );

								if ( DornenoFso.FileExists( sTargetPath ) ) {
									DornenoFso.DeleteFile( sTargetPath );
								}

								//
								// Move data source to merge folder
								//
								DornenoFso.MoveFile( sDataSource, sTargetPath );

								//
								// This data source is not active anymore, we move it to the user merge folder
								// as LASTMRG.DOC. This is the default data source name used by WWW2ASP for
								// server side mailmerge for .doc based form letters
								//
								sDataSource = string.Empty;
							}

							//
							// When adding a file while the database file storage is enabled, this path gets returned.
							// This path will not be used in the client but it is used in the Connect and DornenoAddIn.
							//
							// It is needed to open the document from the subject fields. When database file storage is enabled, the file
							// should be written to the user's directory. For this reason the sTemplateFilePath is changed.
							//
							if ( this.Application.Config.DatabaseFileStorageEnabled ) {
								string sTargetPath = DornenoDoc.DornenoGlobal.AssemblePath( DornenoDoc.DornenoFSO.GetDirectoryName( sTemplateFilePath ), this.Application.User.UserName );
								string sTargetFileName = Path.GetFileName( sTemplateFilePath );
								sTemplateFilePath = DornenoDoc.DornenoGlobal.AssemblePath( sTargetPath, sTargetFileName );
							}

							//
							// CreateFirstVersionFile
							//
							if ( !this.Application.Config.DatabaseFileStorageEnabled && this.Application.Config.UseVersionManagement == true ) {
								// First version file only for disk storage with version management
								// on.
								this.CreateFirstVersionFile( sTemplateFilePath );
							}

							//
							// Return success!!
							//
							bSucceeded = true;
						}
					}
				}
			} catch( Exception ex ) {
				Trace.Write( ex );
			}

			// True only after a generation path completed. Any exception yields false.
			return bSucceeded;
		}

		public string GetTemplateDataSourcePath( string sParentItemKey, IGaltaNiaTemplate diTemplate )
		{
			// Example: parent key plus ".xml" for external templates, plus ".doc" otherwise,
			// inside the user merge folder.
			return DornenoDoc.DornenoGlobal.AssemblePath( GetUserMailMergeDirectory(), sParentItemKey + ( diTemplate.IsExternalTemplate() ? ".xml" : ".doc" ) );
		}

		private string GetUserMailMergeDirectory()
		{
			// DotRoot\MergeDirName\UserName, created on first use.
			string sFolder = DornenoDoc.DornenoGlobal.AssemblePath(
				Application.Config.DotRoot, DornenoDoc.DornenoGlobal.AssemblePath( Application.Config.MergeDirName, Application.User.UserName )
				);

			if ( !DornenoFSO.DirectoryExists( sFolder ) ) {
				DornenoFSO.CreateDirectory( sFolder );
			}

			return sFolder;
		}

		private bool StartServerSideFileGenerator( DornenoMerge dmMerge, IGaltaNiaTemplate dit, out string sProceedUrl )
		{
			// Stays true when no generator exists or no result is returned. Only an exception
			// makes it false.
			bool bResult = true;
			sProceedUrl = string.Empty;

			try {
				IDornenoFileGenerator esvrMerge = dit.CreateExternalFileGenerator();
				if( esvrMerge != null ) {
					string sDataFile = DornenoTempFile.GetTempFileName( Application.Config.TempPath, ".xml" );

					dmMerge.MergeDataFile = sDataFile;
					dmMerge.CreateMergeFile();

					XmlDocument dataSource = new XmlDocument();
					dataSource.Load( sDataFile );

					// get url....
					FileGenerationResult result = esvrMerge.StartFileGeneration( this, dit, dataSource );
					if( result != null ) {
						switch( result.FileGenerationType ) {
							// check what to do...
							case FileGenerationType.Error:
								string externalFileGenerationError = result.Result;
								// An error result with empty text does not throw, so the call
								// still reports success.
								if( externalFileGenerationError != null && externalFileGenerationError.Length > 0 ) {
									externalFileGenerationError = Application.LoadString( "EXTERNALFILEGENERATIONERROR" );
									externalFileGenerationError = externalFileGenerationError.Replace( "%1",
										result.Result );
									ExternalFileGenerationError = externalFileGenerationError;

									// Throwing sends control to the catch below, which returns
									// false. The error text remains in
									// ExternalFileGenerationError.
									throw new Exception( externalFileGenerationError );
								}
								break;
							case FileGenerationType.OpenBrowserWithoutLocation:
								sProceedUrl = result.Result;
								break;
							case FileGenerationType.OpenBrowserWithLocation:
								// prefeix application root...
								string sProceedFile = result.Result;

								// Each value is URL-encoded so keys and file names survive as
								// query parameters.
								sProceedUrl =
									string.Format(
										"DornenoProgressWindow.aspx?TYPE=EXTFILEGEN&I={0}&T={1}&R={2}",
										Dorneno.DornenoDoc.DornenoGlobal.UrlEncode( this.ItemKey ),
										Dorneno.DornenoDoc.DornenoGlobal.UrlEncode( dit.ItemKey ),
										Dorneno.DornenoDoc.DornenoGlobal.UrlEncode( sProceedFile )
									);

								break;
							default:
								break;
						}
					}

					// we don't need the sdatafile anymore
					DornenoFso.DeleteFile( sDataFile );
				}
			} catch( Exception ex ) {
				bResult = false;
				Trace.Write( ex );
			}

			return bResult;
		}

		#endregion
		#region Sign PDF


		/// <summary>
		/// Update blob with SignedPdfFile
		/// </summary>
		/// <param name="sSigner">Username of the signer</param>
		/// <param name="sSignerFullName">Full name of the signer</param>
		/// <param name="dtSignedDate">Datetime of signing</param>
		/// <param name="dtExpiryDate">Datetime the certificate of the signer expires</param>
		public bool UpdateAfterSign( string sSigner, string sSignerFullName, DateTime dtSignedDate, DateTime dtExpiryDate ) {

			bool bSucceeded = false;

			string sSignedDtField    = string.Empty;
			string sExpDtField       = string.Empty;
			string sSignatureField   = string.Empty;

			DornenoField df = null;
			try{
				// Check if macro fields exist
				df = this.FormFields.GetMacroField( "SIGNDT()" );
				// If the form has no macro field, fixed default fields receive the signing and
				// expiry dates.
				if( df == null )
					sSignedDtField = "DOCUMENT_DATE";
				else
					sSignedDtField = df.Field;

				df = this.FormFields.GetMacroField( "EXPDT()" );
				if( df == null )
					sExpDtField = "RECEIVED_DATE";
				else
					sExpDtField = df.Field;

				df = this.FormFields.GetMacroField( "SIGNATURE()" );
				if( df != null )
					sSignatureField = df.Field;
				else
					sSignatureField = "";

				string normalizedUsername = Dorneno.ADFS.UserIdentity.NormalizeJoinLoginName(sSigner);

				string sSignerLang = Application.User.GetLanguage( normalizedUsername );
				if( sSignerLang.Length == 0 )
					sSignerLang = Application.Config.DefaultLanguage;

				//////////////////////////////////////////////////////////////////////
				//  Update fields

				if( sSignatureField.Length > 0 )
					this.ItemDataRow[ sSignatureField ] = sSignerFullName;

				this.ItemDataRow[ "BOL8" ] = "1";
				this.ItemDataRow[ sSignedDtField ] = dtSignedDate;
				// With the signing service, the expiry date is not written here.
				if ( !Application.Config.SigningServiceEnabled ) { //will be populated later from the signing service in case of digital signing
					this.ItemDataRow[ sExpDtField ] = dtExpiryDate;
				}

				if( sSignatureField.Length > 0 )
					this.ItemDataRow[ sSignatureField ] = sSignerFullName;

				// The item timestamp is refreshed before commit.
				this.ItemDataRow[ "ITEM_TIMESTAMP" ] = DornenoDoc.DornenoGlobal.TimestampString( );
				this.Commit();

				// pdf file is uploaded in DornenoServerAcceptSignMessage(...) at server.
				bSucceeded = true;

			} catch(Exception ex) {
				Trace.Write( ex );
				bSucceeded = false;
			}

			return bSucceeded;
		}

		#endregion
		#region FormFields

		public override void SetFormFieldProperties( DataRow drField, string sFieldName ) {
			if ( sFieldName != null ) {
				switch( sFieldName ) {
					case "SUBJECT2":
						{
							// Requires both the global setting and the item's own flag.
							bool bVersionMgmt = Application.Config.UseVersionManagement && UseVersionManagement;

							if ( !OriginalFileIsScan ) {
								if ( bVersionMgmt ) {
									// A PDF template without a file name gets no version table
									// link.
									if ( IsPDFTemplate && DornenoGlobal.ConvertNullAndTrim( ItemDataRow[ "SUBJECT2" ] ).Length == 0 ) {
										drField[ "TABLE_KEY"] = string.Empty;
									} else {
										drField[ "TABLE_KEY"] = "FILEVERSION";
									}
									drField[ "READONLY"] = "0";
								}
								string sSubject2 = Path.GetFileName( this.FileName );
								if ( sSubject2 != null && sSubject2.Length > 0 ) {
									drField[ "DEFAULTVALUE"] = "@display:" + sSubject2;
									drField[ "DEFAULT_IS_MACRO"] = "1";
								} else {
									drField[ "DEFAULTVALUE"] = string.Empty;
									drField[ "DEFAULT_IS_MACRO"] = "0";
								}
							}

							//
							// Make the internal id automatically selfreferenced
							//
							if ( drField.Table.Columns.Contains( "SELFREFERENCE" ) ) {
								drField[ "SELFREFERENCE"] = "ITEM_KEY";
							}
							//
							//  Don't display the field when we don't have any edit rights and it is not empty
							//
							if ( drField.Table.Columns.Contains( "FLAGS" ) ) {
								// 0x3 is the default. Only items that may be renamed get 0x2 and
								// an editable field.
								drField[ "FLAGS"] = 0x3;
								if ( this.CanRename == true ) {
									drField[ "READONLY"] = "0";
									drField[ "TABLEVALUES"] = "0";
									drField[ "FLAGS"] = 0x2;
									// The editable length is capped at 100.
									if ( DornenoGlobal.ConvertNullToInt32( drField[ "USED_LEN"] ) > 100 ) {
										drField[ "USED_LEN"] = 100;
									}

									//
									// If version management is enabled, the filename is typically
									// linked to the fileversion; this may however not apply on e.g. PDF templates
									//
									if ( bVersionMgmt == false ) {
										drField[ "TABLE_KEY"] = string.Empty;
									}
								} else {
									//
									// Check whether this item is a template
									//
									if ( ( this.IsTemplate || this.IsPDFTemplate || this.IsXSDSchema ) && DornenoGlobal.ConvertNullAndTrim( ItemDataRow[ "SUBJECT2" ] ).Length == 0 ) {
										drField[ "FLAGS"] = 0x0; //show on FormView
										drField[ "TABLEVALUES"] = "0"; //show on FormView
										drField[ "TABLE_KEY"] = string.Empty;
										drField[ "DEFAULTVALUE"] = string.Empty;
									}
								}
							}
						}
						break;
					case "SUBJECT1":
						if ( IsTemplate || IsPDFTemplate || IsXSDSchema ) {
							// A template with no file and no folder path gets the root "\" as its
							// folder when stored on disk.
							if ( DornenoGlobal.ConvertNullAndTrim( ItemDataRow[ "SUBJECT2" ] ).Length == 0 && DornenoGlobal.ConvertNullAndTrim( ItemDataRow[ "SUBJECT1" ] ).IndexOf( "\\" ) < 0 ) {
								drField[ "READONLY"] = "0";
								if( !Application.Config.DatabaseFileStorageEnabled ) {
									ItemDataRow[ "SUBJECT1" ] = "\\";
								}
							}
						}
						break;
					case "TEXT7":
						drField[ "READONLY"] = "1";
						break;
					default:
						break;
				}
			}

			if ( IsTemplate || IsPDFTemplate ) {
				if ( String.Compare( sFieldName, "ITEMTYPE_KEY2", true ) == 0 ) {
					drField[ "READONLY"] = "0";
				} else if (
					"|TEXT1|BOL9|SUBJECT2|".IndexOf( "|" + sFieldName + "|" ) == -1 ||
					( String.Compare( sFieldName, "SUBJECT2", true ) == 0 &&
					( ( Application.Config.UseVersionManagement == false && DornenoGlobal.ConvertNullAndTrim( ItemDataRow[ "SUBJECT2" ] ).Length > 0 ) ) ) ) {
					drField[ "READONLY"] = "1";
				}

				if ( String.Compare( sFieldName, "TEXT6", true ) == 0 ) {
					drField[ "SHOW_IN_FORM"] = "0";
				}
			}
		}

		public string GetNewFileNameForItem( string sExtension ) {
			string sFileName        = string.Empty;
			string sResultFileName  = string.Empty;
			string sParentItem      = string.Empty;  // book or dossier item 
			string sParentSequence  = string.Empty;  // number such as Mdl0000001
			string sFullPath        = string.Empty;

			try {

				// The extension is uppercased, so names end in e.g. ".DOCX".
				sExtension = sExtension.ToUpper();

				// ----------------------------------------
				// get paret item seqence number and parent
				// ----------------------------------------

				Dorneno.GaltaNia.GaltaNia diItem = new GaltaNiaDocument( this.ParentItem, this.Application );
				// Parent sequence is formatted by ConvertNumToStr, e.g. "Mdl0000001".
				sParentSequence = DornenoGlobal.ConvertNumToStr ( Convert.ToInt64( diItem.ItemDataRow[ "IT_SEQUENCE" ] ) );
				sParentItem     = diItem.ParentItem;

				// ----------------------------------------
				// Create new filename
				// ----------------------------------------

				long lSeqNo = Convert.ToInt64( this.ItemDataRow["IT_SEQUENCE"] );

				sFileName = CalculateFileNameMacro( this.ParentItem );

				if ( sFileName.Length == 0 )
				{
					// Without a macro name: parent sequence "Mdl0000001", item sequence 5 and
					// ".DOCX" give "Mdl0000001_5.DOCX".
					sFileName = sParentSequence.TrimEnd() + "_" + lSeqNo.ToString() + sExtension;
				}
				else
				{
					sFileName = sFileName + sExtension;
				}

				if( Application.Config.DatabaseFileStorageEnabled ) {
					// Database storage skips the disk collision check.
					sFileName = CorrectFileNameForDBStorage( sFileName );
				} else {
					//
					// Check whether file already exists on disk
					//
					sResultFileName = this.Application.Item.GetFileFolderNameForBook( sParentItem );

					long lCounter = 0;

					sFullPath = DornenoDoc.DornenoGlobal.AssemblePath( DornenoDoc.DornenoGlobal.AssemblePath( Application.Config.DocRoot, sResultFileName ), sFileName );
					string sFileNameExclusive = Path.GetFileNameWithoutExtension( sFullPath );
					// A counter is appended until the name is free: "Mdl0000001_5_1.DOCX", then
					// "_2", and so on.
					while ( System.IO.File.Exists( sFullPath ) ) {
						lCounter++;
						sFileName = sFileNameExclusive + "_" + lCounter.ToString() + sExtension;

						sFullPath = DornenoDoc.DornenoGlobal.AssemblePath( DornenoDoc.DornenoGlobal.AssemblePath( Application.Config.DocRoot, sResultFileName ), sFileName );
					}
				}
			} catch ( Exception ex ) {
				Trace.WriteLine( ex );
			}

			// On an exception, the name built so far, possibly empty, is returned.
			return sFileName;
		}

		#endregion // FormFields


		#region HTML Mail

		/// <summary>
		/// Create a html mail file
		/// </summary>
		/// <returns>True when succeeded</returns>
		private bool CreateHtmlEmailingFile()
		{
			try
			{
				//
				// Write Subject info attrs...
				//
				ItemDataRow[ "SUBJECT1" ]        = "\\HTMLMAILINGS\\";
				// The item key gives each mail file a unique name.
				ItemDataRow[ "SUBJECT2" ]         = ItemKey + ".html";
				ItemDataRow[ "ITEMTYPE_KEY2" ] = "HTMLMAIL" ;
				ItemDataRow[ sHashField      ] = "SYSTEMMENU" ;
				ItemDataRow[ "EMAIL1"        ] = Application.Email.DornenoMailBoxAddress() ;
				ItemDataRow[ "BOL9"          ] = this.Application.Config.UseVersionManagement ? "1" : "0" ;

				Commit();

				//
				// Try to create html mail directory when it does not exist...
				//
				string sPath = DornenoDoc.DornenoGlobal.AssemblePath(
					Application.Config.DocRoot, DornenoDoc.DornenoGlobal.ConvertNullAndTrim( ItemDataRow[ "SUBJECT1" ] )
					);

				if ( !DornenoFso.DirectoryExists( sPath ) )
				{
					DornenoFso.CreateDirectory( sPath );
				}

				//
				// Delete hmtlmail file list file when it does already exist...
				//
				sPath = DornenoDoc.DornenoGlobal.AssemblePath(
					sPath, DornenoDoc.DornenoGlobal.ConvertNullAndTrim( ItemDataRow[ "SUBJECT2" ] )
					);

				// An existing file at this path is replaced by the new text file.
				DornenoDoc.DornenoFSO.CreateTextFile( sPath );

				//
				// Return whether file exists at this time...
				//
				return DornenoDoc.DornenoFSO.FileExists( sPath );
			}
			catch ( Exception ex )
			{
				Trace.Write( ex );
			}

			return false;
		}

		#endregion

		#region Unlink functions

		/// <summary>
		/// Unlinks the indicated scans and creates tiff files.
		/// </summary>
		/// <param name="sScanKeysAndOutputFiles">A 2 dimensional string array of scan keys and output file names (array[][0]=scan key, array[][1]=output file name)</param>
		/// <returns>result</returns>
		public bool UnlinkScans( string[][] sScanKeysAndOutputFiles )
		{
			try
			{
                string       sBaseDir       = string.Empty;
                // When CreateScanCopy is set in the display context, scan items are kept after
                // export.
                bool         bSaveScan      = DornenoGlobal.ConvertNullToBool( ( (IDictionary)this.DisplayContext )[ "CreateScanCopy" ] );
                DateTime     dtCurrentDate  = DateTime.Now;

                for ( int i = 0; i < sScanKeysAndOutputFiles.Length; i++ )
                {
                    try
                    {
                        WriteProgressToCallback( i+1, sScanKeysAndOutputFiles.Length );

                        string[] sValues = sScanKeysAndOutputFiles[ i ];
                        if ( sValues.Length >= 2)
                        {
                            string sScanKey = sValues[ 0 ];
                            string sOutFile = sValues[ 1 ];
                            IGaltaNiaScan diScan = GaltaNia.GetIGaltaNiaFromKey( sScanKey, this.Application, "SCAN" ) as IGaltaNiaScan ;

                            // ensure destination folder existance
                            string sDestDir = Path.GetDirectoryName( sOutFile );
                            // The last created folder is remembered to avoid repeated directory
                            // checks for consecutive files.
                            if ( String.Compare( sBaseDir, sDestDir ) != 0 )
                            {
                                if ( !DornenoFso.DirectoryExists( sDestDir ) )
                                {
                                    DornenoFso.CreateDirectory( sDestDir );
                                }
                                sBaseDir = sDestDir;
                            }

                            // extract tiff file
                            string sTempTiff = DornenoTempFile.GetTempFileName( Application.Config.TempPath );
                            //	Record original blob item...
                            string sBlobKey = diScan.ParentItem;

                            // Extract Tiff or write database scan page to disk, and after that destroy the scan item
                            bool bSucceeded = false;
                            if ( Application.Config.DatabaseFileStorageEnabled )
                            {
                                bSucceeded = diScan.DatabaseScanPage.DBinary.WriteToDisk( sTempTiff );
                            }
                            else
                            {
                                 bSucceeded = diScan.ExtractTiff( sTempTiff );
                            }
                            // A scan item is deleted only after its page was written out.
                            if ( bSucceeded ) {
                                // move tiff file to target folder
                                try {
                                    DornenoFso.MoveFile( sTempTiff, sOutFile );
                                } catch {
                                    DornenoFso.DeleteFile( sTempTiff );
                                    throw;
                                }
                                if ( !bSaveScan )
                                    diScan.DeleteItem( dtCurrentDate );
                            } else {
                                Trace.WriteLine( "Could not extract tiff file or write database scan page to disk for " + sScanKey );
                                // One extraction failure stops the whole batch with false. Earlier
                                // entries stay processed.
                                return false;
                            }

                            //
                            // Determine whether the blob item is needed anymore
                            //
                            if ( String.Compare( sBlobKey, this.ItemKey, true ) == 0 ) {
                                // The blob is deleted once its last scan is gone.
                                if ( this.CountChildren( "SCAN" ) == 0 )
                                    DeleteItem( dtCurrentDate );
                            } else {
                                if ( Application.Item.CountChildren( sBlobKey, "SCAN" ) == 0 ) {
                                    IGaltaNiaBlob blob = GaltaNia.GetIGaltaNiaFromKey( sBlobKey, this.Application, "BLOB" ) as IGaltaNiaBlob ;

                                    if ( blob != null ) {
                                        blob.DeleteItem( dtCurrentDate );
                                    }
                                }
                            }
                        }
                    }
                    catch( Exception ex )
                    {
                        // Other per-entry errors are traced and the loop continues. The method
                        // still returns true.
                        Trace.WriteLine( ex );
                    }
                }

                return true;
            }
            catch ( Exception e )
            {
                Trace.Write( e );
            }

            return false;
        }

        /// <summary>
        /// Unlinks the blob's file and creates the indicated output file.
        /// </summary>
        /// <param name="sOutputFile">Output file</param>
        /// <returns>result</returns>
        public bool UnlinkFile( string sOutputFile )
        {
            bool bSucceeded = false;

            try
            {
				if ( Application.Config.DatabaseFileStorageEnabled ) {
					string sTempFile = DornenoTempFile.GetTempFileName( Application.Config.TempPath );

					// A failed write aborts before anything is moved or deleted.
					if( !DatabaseBlob.WriteDefaultToDisk( sTempFile ) ) {
						return false;
					}

					if( FileExistsWithLength( sTempFile ) ) {
						DornenoFso.MoveFile( sTempFile, sOutputFile );
					} else {
                        Trace.WriteLine( "TempFile was lost, UnlinkFile aborted", "ERROR" );
						return false;
					}

					if( !FileExistsWithLength( sOutputFile ) )
						return false;

					bSucceeded = true;
				} else {
                    string sInputFile = this.FileName;

					//
					// Move blob file to output path or copy blob file to destination file
					//
					if( FileExistsWithLength( sInputFile ) ) {
						// With DeleteFiles on, the source is moved; otherwise it is copied and
						// left in place.
						if ( this.Application.Config.DeleteFiles )
							DornenoFso.MoveFile( sInputFile, sOutputFile );
						else
							DornenoFso.CopyFile( sInputFile, sOutputFile );
					} else {
						Trace.WriteLine( string.Format( "File {0} not found on disk, UnlinkFile aborted", sInputFile ), "ERROR" );
						return false;
					}

					if( !FileExistsWithLength( sOutputFile ) )
						return false;

					//
					// Destroy the blob object
					//
					bSucceeded = true;
				}

				// The item is deleted only after the output file exists with a non-zero length.
				if ( bSucceeded ) {
                    this.DeleteItem( DateTime.Now );
                }
            }
            catch( Exception ex )
            {
                Trace.Write( ex );

                bSucceeded = false;
            }

            return bSucceeded;
		}

		private bool FileExistsWithLength( string sFilePath ) {
			FileInfo file = new FileInfo( sFilePath );
			if( !file.Exists ) {
				Trace.WriteLine( "Ouptput file was not created, UnlinkFile aborted", "ERROR" );
				return false;
			}

			// An empty file counts as a failed output.
			if( ( file.Length <= 0 ) ) {
				Trace.WriteLine( "Creation of Output file failed, UnlinkFile aborted", "ERROR" );
				return false;
			}

			return true;
		}
		#endregion // Unlink functions

		#region MoveScans

		public bool MoveScans( string[] sScanKeys )
		{
			return MoveScans( sScanKeys, string.Empty );
		}
		
		public bool MoveScans( string[] sScanKeys, string sInsertAfterScanKey )
		{
			try
			{
				if ( this.OriginalFileIsScan )
				{
					// Scans can only move into a blob whose original is a scan. Others log and
					// return false.
					return base.MoveChildItems( sScanKeys, sInsertAfterScanKey, "SCAN" );
				}
				else Trace.WriteLine( "Scans cannot be moved to a BLOB item that is not a scan" );
			}
			catch ( Exception ex )
			{
				Trace.WriteLine( ex );
			}

			return false;
		}

		#endregion

		public override string CheckedOutBy {
			get {
				// A symbolic blob reports the checkout state of its target, not its own.
				if ( this.IsSymbolicBlob && this.TargetBlob != null ) {
					return this.TargetBlob.CheckedOutBy;
				}
				string sResult = string.Empty;
				
				// null means the owner has not been looked up yet. After the first lookup the
				// result is cached, including an empty string, so later calls never ask the parent
				// again.
				if ( null != this.m_sCheckOutUser ) {
					sResult = this.m_sCheckOutUser;
				} else {
					//
					// Get checkedout status from parent document...
					//
					IGaltaNia item = GaltaNia.GetIGaltaNiaFromExpiringCache( this.ParentItem, this.Application );
					if ( item != null  &&  item.Exists ) {
						sResult = item.CheckedOutBy;
					}
					
					this.m_sCheckOutUser = sResult;
				}
				
				return sResult;
			}
		}

		
		public override bool DestroyItem()
		{
			// Check for symbolic links. Remove the path of the latest symbolic blob, if there are any,
			// and give this path to the other symbolic blobs (if there are any)
			string[] sSymlinks = this.GetRelItemKeys( OGaltaNiaBlob.BLOB, "SYMLINK", true );

			bool bMadeSymblobTarget = false;

			// When symbolic links point at this blob, one of them takes over as target first. That
			// is why the file and version folder are kept further down.
			if ( sSymlinks != null && sSymlinks.Length > 0 )
			{
				bMadeSymblobTarget = true;
				this.MakeSymLinkAsTargetBlob( sSymlinks );
			}

			if( this.OriginalFileIsScan )
			{
				IGaltaNiaScan[] scans = this.GetScanPages( false );
				if( scans != null )
				{
					foreach( IGaltaNiaScan scan in scans )
					{
						scan.DestroyItem();
					}
				}

				//
				// Remove the file?
				//
				string sFile = GetFileName();

				// The file is removed only when no symbolic link took it over and this item is not
				// itself a link.
				if ( DornenoFso.FileExists( sFile ) && !bMadeSymblobTarget && !this.IsSymbolicBlob )
				{
					DornenoFso.DeleteFile( sFile );
				}
			}
			else
			{
				//
				// Remove the file?
				//
				string sFile = GetFileName();

				if ( DornenoFso.FileExists( sFile ) && !bMadeSymblobTarget && !this.IsSymbolicBlob )
				{
					DornenoFso.DeleteFile( sFile );
				}
				
				//
				// In version management, the versionfile should be deleted.
				//
				string sVersionFile = GetFileVersionName();
				if ( sVersionFile.Length > 0 && !bMadeSymblobTarget && !this.IsSymbolicBlob )
				{
					// The whole directory holding the version file is deleted, not just the file.
					sVersionFile = Path.GetDirectoryName( sVersionFile );
					
					if ( DornenoFso.DirectoryExists( sVersionFile ) )
					{
						DornenoFso.DeleteDirectory( sVersionFile );
					}
				}
			}

			// The base destruction runs last, after scans, file and version folder are handled.
			return base.DestroyItem();
		}

		public string GetLastVersionNumber()
		{
            // Stays "0" only when an exception occurs; every normal path overwrites it.
            string sReturn = "0";
            
            try
            {
                // A scan-based original has no versions, so it is always version "1".
                if ( this.OriginalFileIsScan )
                {
                    sReturn = "1";
                }
				else if ( this.Application.Config.DatabaseFileStorageEnabled ) {
                    sReturn = this.DatabaseBlob.CurrentFileVersion.VersionNumber;
                }
                else
                {
                    DataSet ds = this.GetFileVersionDataSet();

                    // Reads the second row's VersionMajor. With zero or one row the version is
                    // reported as "1".
                    if ( ds != null && ds.Tables.Count > 0 && ds.Tables[ 0 ].Rows.Count > 1 )
                    {
                        sReturn = DornenoGlobal.ConvertNullAndTrim( ds.Tables[ 0 ].Rows[ 1 ][ "VersionMajor" ] );
                    }
                    else
                    {
                        sReturn = "1";
                    }
                }
            }
            catch ( Exception ex )
            {
                Trace.WriteLine( ex );
            }
            
            return sReturn;
		}
		

	}
}
