using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;

using Dorneno.DornenoApp;
using Dorneno.DornenoNetwork.Mime;

namespace Dorneno.IxviDex
{
	// Class to send generated e-mail text files
	public class Sending : IDisposable
	{
		private Dorneno.DornenoApp.App m_App;
		private FileSystemWatcher m_Watch;
		private const string STATIONARYFILENAME = "stationary.html";
		private const string HTMLOVERVIEWSUBDIR = "htmloverviews";
		public bool SendHTMLAttachmentAsBody = false;
		private bool m_bHTMLOverview = false;
		private Hashtable m_hCurrentProcFiles;
		private DataTable m_dtEmails;

		private string m_sOutBoxPath = string.Empty;
		private string OutBoxPath
		{
			get
			{
				// The cached path is rebuilt whenever DocRoot changes, and the old watcher is
				// dropped so InitializeFileSystemWatcher can create one for the new folder; it
				// only builds a watcher while m_Watch is null.
				if (m_sOutBoxPath.Length == 0 || !m_sOutBoxPath.StartsWith(m_App.Config.DocRoot))
				{
					m_sOutBoxPath = Path.Combine(Path.Combine(m_App.Config.DocRoot, "email"), "outbox");
					ResetFileSystemWatcher();
				}
				return m_sOutBoxPath;
			}
		}

		/// <summary>
		/// Disposes and clears the watcher. Clearing it is what lets InitializeFileSystemWatcher
		/// attach a new one.
		/// </summary>
		private void ResetFileSystemWatcher()
		{
			if (m_Watch != null)
			{
				try
				{
					m_Watch.Dispose();
				}
				catch (Exception ex)
				{
					Trace.Write(ex);
				}
				m_Watch = null;
			}
		}

		// Initialize the sending functionality
		public Sending(Dorneno.DornenoApp.App app)
		{
			if (Dorneno.DornenoApp.ConfigDornenoOnline.IsDornenoOnlineServer == false)
			{
				Trace.WriteLine("New sending object created");
			}

			// Save the app there we may need it later
			m_App = app;

			// Create the hashtable so we know which files are being processed
			m_hCurrentProcFiles = new Hashtable();

			// Initialize the filesystemwatcher
			bool bRetry = true;
			int iCount = 0;

			// Blocks the constructor until the database connection is valid and the watcher is set
			// up, or until the app runs with no init flags. On the online server
			// InitializeFileSystemWatcher returns true without creating a watcher, so that loop
			// ends as soon as the connection is valid.
			while (bRetry == true)
			{
				iCount++;

				if ((app.DataConn.ValidConnection() && InitializeFileSystemWatcher()) ||
					(DornenoApp.App.InitializationFlags == DornenoApp.App.InitFlags.None))
				{
					bRetry = false;
				}
				else
				{
					// The 13 second wait is done as one-second sleeps; iCount is used only for the
					// log line.
					int nWaitSeconds = 13;
					Trace.WriteLine(string.Format("InitializeFileSystemWatcher failed, we'll try again in {0} seconds, count {1}", nWaitSeconds, iCount), "WARNING");
					for (int z = 0; z < nWaitSeconds; z++)
					{
						System.Threading.Thread.Sleep(1000);
					}
				}
			}
		}

		// To provide that sended e-mails are also recognised.
		public bool InitializeFileSystemWatcher()
		{
			// Starts as true on the online server, which never gets a watcher, so the
			// constructor's retry loop does not wait for one there.
			bool bRet = DornenoApp.ConfigDornenoOnline.IsDornenoOnlineServer;
			try
			{
				if (Directory.Exists(OutBoxPath) && m_Watch == null && DornenoApp.ConfigDornenoOnline.IsDornenoOnlineServer == false)
				{
					m_Watch = new FileSystemWatcher(OutBoxPath, "*.txt");
					// Both Created and Changed are handled, because a file written in several
					// steps may first show up empty; the handler ignores 0-byte files.
					m_Watch.Created += new FileSystemEventHandler(OnEmailFileCreatedOrChanged);
					m_Watch.Changed += new FileSystemEventHandler(OnEmailFileCreatedOrChanged);
					m_Watch.EnableRaisingEvents = true;
					Trace.WriteLine("FileSystemWatcher initialized...");
					bRet = true;
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
			}

			return bRet;
		}

		// Exported function to process the queue of text files
		// Look for [text].txt and [data].txt files in the outbox folder
		public void SendEmail()
		{
			// The singleton lock keeps two senders from working on the outbox at once. If it
			// cannot be acquired within 60, this round sends nothing.
			using (DornenoDoc.Singleton single = new DornenoDoc.Singleton(m_App, DornenoDoc.SingletonTask.EmailSending))
			{
				if (single.Acquire(60))
					SendTextFiles();
			}
		}

		// Can we find a stationary to use
		// The standard system allows for custom/default ones
		private string FindStationary(string sFromEmail, bool bAllowDefault, bool bUseNotificationStationary = false)
		{
			string sStationary = string.Empty;
			try
			{
				// Returns an empty string when nothing is found or when an exception occurs;
				// callers check Length.
				string sParent = Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(m_App.Config.DocRoot, "email\\stationary");

				if (Dorneno.DornenoDoc.DornenoFSO.DirectoryExists(sParent))
				{
					if (bAllowDefault)
					{
						// Do we have a default stationary ?
						string sDefault = Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(sParent, "default\\stationary.html");
						if (Dorneno.DornenoDoc.DornenoFSO.FileExists(sDefault))
							sStationary = sDefault;
					}

					// Do we have a custom stationary for the user that sends the mail
					string sCustom = Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(sParent, sFromEmail + "\\stationary.html");
					if (Dorneno.DornenoDoc.DornenoFSO.FileExists(sCustom))
						sStationary = sCustom;

					if (bUseNotificationStationary)
					{
						// Do we have a notification html file?
						string sNotificationStationary = Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(sParent, "notifications");
						if (Dorneno.DornenoDoc.DornenoFSO.DirectoryExists(sNotificationStationary))
						{
							sStationary = sNotificationStationary;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}

			// Return an empty string if we have found none
			return sStationary;
		}

		// Looks for exported text files in the defined outbox path
		private void SendTextFiles()
		{
			string sPath = OutBoxPath;

			if (m_App.DataConn.ConnectionProblem)
			{
				Trace.WriteLine("Database connection problem detected in IxviDexSending.SendTextFiles (1)");
				return;
			}

			// Only if the outbox directory exists we will continue
			if (Dorneno.DornenoDoc.DornenoFSO.DirectoryExists(sPath))
			{
				// Determine the current message files
				string[] sCurrentFiles = Dorneno.DornenoDoc.DornenoFSO.GetEmailFiles(sPath, "mail*.txt", DateTime.Now);

				for (int i = 0; i < sCurrentFiles.Length; i++)
				{
					lock (m_hCurrentProcFiles)
					try
					{
						string sFile = sCurrentFiles[i];
						// The table marks files that are in progress, so the watcher handler does
						// not pick up the same file at the same time.
						if (m_hCurrentProcFiles.Contains(sFile) == false)
						{
							m_hCurrentProcFiles.Add(sFile, m_hCurrentProcFiles.Count + 1);
						}

						// First process notification file
						m_App.Email.ProcessNotificationFile(sFile);

						// Send the message in .txt file.
						if (ProcessTextFile(sFile) == true)
						{
							if (m_App.DataConn.ConnectionProblem)
							{
								Trace.WriteLine("Database connection problem detected in IxviDexSending.SendTextFiles (2)");
								// On a database problem the loop stops and the file stays marked
								// in the table.
								break;
							}
							m_hCurrentProcFiles.Remove(sFile);
						}
						else
						{
							// Only remove file if it does not exist at all
							if (File.Exists(sFile) == false)
							{
								m_hCurrentProcFiles.Remove(sFile);
							}
						}
					}
					catch (Exception ex)
					{
						Trace.WriteLine("Error on send text file : ", ex.Message);
					}
				}

			}
		}

		private void SendErrorMessage(string sError, string sRecipient, string sBody)
		{
		}

		// Find all images within the given XmlNodes, move them from the send catalog to temp and correct their references
		private void DoImages(ref OutgoingMessage o, string sImagePath, XmlNode xnNode)
		{
			DoImages(ref o, sImagePath, xnNode, true);
		}

		// Find all images within the given XmlNodes and move them from the send catalog to temp
		private void DoImages(ref OutgoingMessage o, string sImagePath, XmlNode xnNode, bool bAddImages)
		{
			try
			{
				if (xnNode == null)
					return;

				XmlNodeList xnImages = xnNode.SelectNodes("img");
				Attachment atOld = null;

				// First, find all images
				if (xnImages != null)
				{
					foreach (XmlNode xnImg in xnImages)
					{
						if (xnImg.Attributes != null)
						{
							XmlNode xnSrc = xnImg.Attributes.GetNamedItem("src");

							if (xnSrc != null)
							{
								try
								{
									// If it is a user-specific image that is wrapped we should make sure that if there isn't a user-specific image we use the default
									XmlNode xnClass = xnImg.Attributes.GetNamedItem("class");
									if (xnClass != null && xnClass.Value.Contains("userwrapperuser") && bAddImages == true)
									{
										string sUserPhotoPath = Path.Combine(m_App.Config.DocRoot, "userphoto");
										if (Dorneno.DornenoDoc.DornenoFSO.FileExists(Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(sUserPhotoPath, xnSrc.Value)) == false)
											xnSrc.Value = "cid:" + AddRelatedAttachments(ref o, "nophoto.png", sImagePath, false);
										else
											xnSrc.Value = "cid:" + AddRelatedAttachments(ref o, xnSrc.Value, sUserPhotoPath, false);
									}
								}
								catch (Exception ex)
								{
									Trace.Write(ex);
								}

								// A src that already starts with cid: was handled above or was
								// given, and is not attached again.
								if (xnSrc.Value.StartsWith("cid:") == false)
								{
									if (bAddImages == true)
										xnSrc.Value = "cid:" + AddRelatedAttachments(ref o, xnSrc.Value, sImagePath, false);
									else
									{
										atOld = null;

										foreach (Attachment a in o.StationaryAttachments)
										{
											if (string.Compare(a.FileName, Path.GetFileName(xnSrc.Value), true) == 0)
											{
												atOld = a;
												break;
											}
										}

										if (atOld != null)
										{
											xnSrc.Value = "cid:" + atOld.CID;
										}
									}
								}
							}
						}
					}
				}

				// Now check all child nodes (extremely recursive function!)
				foreach (XmlNode xnChild in xnNode.ChildNodes)
				{
					// IMG children were handled through SelectNodes above. Every other child is
					// walked recursively so nested images and backgrounds are found too.
					if (xnChild.Name.ToUpper() != "IMG")
					{
						if (xnChild.Attributes != null)
						{
							XmlNode xnBG = xnChild.Attributes.GetNamedItem("background");
							if (xnBG != null && xnBG.Value.StartsWith("cid:") == false)
							{
								xnBG.Value = "cid:" + AddRelatedAttachments(ref o, xnBG.Value, sImagePath, false);
							}
						}
						DoImages(ref o, sImagePath, xnChild, bAddImages);
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}

		// Find the node with the given XMLPath
		private XmlNode FindNode(XmlNode xnNode, string sXPath)
		{
			XmlNode xnRet = xnNode.SelectSingleNode(sXPath);

			if (xnRet != null)
				return xnRet;

			foreach (XmlNode xnChild in xnNode.ChildNodes)
			{
				xnRet = FindNode(xnChild, sXPath);
				if (xnRet != null)
					return xnRet;
			}
			return null;
		}

		// Combines the textmessage with the stationary
		private void FillTextMessage(ref OutgoingMessage o, string sTextMessage, string sStationary)
		{
			try
			{
				XmlDocument xmlStationary = new XmlDocument();
				xmlStationary.Load(sStationary);

				DoImages(ref o, Path.GetDirectoryName(sStationary), xmlStationary.DocumentElement);

				// The stationary must contain a div with id "mail". Without one, the plain Courier
				// fallback below is used.
				XmlNode xnBody = FindNode(xmlStationary.DocumentElement, @"div[@id='mail']");

				if (xnBody != null)
				{
					// A unique marker is put into the mail div and replaced after serializing. The
					// message HTML therefore never has to parse as XML; it is inserted as plain
					// text into the finished string.
					string sUID = "#" + Dorneno.DornenoDoc.DornenoGlobal.DornenoGetUID() + "#";
					xnBody.InnerXml = xnBody.InnerXml + sUID;

					string sHtmlMessage = xmlStationary.OuterXml;
					string sTextBody = string.Empty;
					string sExtraHeaderInfo = string.Empty;

					if (o.Html != null && o.Html.Length > 0)
					{
						// The lowercased copy is used only to find positions. The text itself is
						// cut from o.Html, so its case is kept.
						string sBodyHtmlCopy = o.Html.ToLower();
						int iStartBody;
						if (m_bHTMLOverview)
						{
							// For HTML overviews, the message's first <style> block is copied into
							// the stationary's </head> so the list styles survive.
							int iStartStyle = sBodyHtmlCopy.IndexOf("<style");
							int iEndStyle = sBodyHtmlCopy.IndexOf("</style>", iStartStyle + 1);
							if (iStartStyle >= 0 && iEndStyle > iStartStyle)
							{
								// Retrieve the style section and its ending tag
								sExtraHeaderInfo = o.Html.Substring(iStartStyle, iEndStyle - iStartStyle + "</style>".Length);
							}
						}
						iStartBody = sBodyHtmlCopy.IndexOf("<body");
						if (iStartBody >= 0)
							iStartBody = sBodyHtmlCopy.IndexOf('>', iStartBody);

						// When <body has no closing '>', the whole o.Html is used as the body,
						// just as when there is no body tag at all.
						if (iStartBody > 0)
						{
							// Move to after the '>', so all body attributes are included
							iStartBody += 1;
							int iEndBody = sBodyHtmlCopy.IndexOf("</body>", iStartBody);
							if (iEndBody > iStartBody)
							{
								// The complete body
								sTextBody = o.Html.Substring(iStartBody, iEndBody - iStartBody);
							}
							else
							{
								Trace.WriteLine("Did not find </body> tag in o.Html");
							}
						}
						else
						{
							// No body, just take the complete
							sTextBody = o.Html;
						}

						// Remove the default font style if the html is added to a stationary
						string sBodyStyle = Dorneno.DornenoDoc.DornenoGlobal.DefaultMemoFontStyle("Arial", 10);
						// The default memo font style (Arial 10) is removed so the stationary's
						// own font applies to the inserted HTML.
						sTextBody = sTextBody.Replace(sBodyStyle, string.Empty);                        
					
					}
					// Without usable HTML, the plain text is encoded and each CRLF becomes
					// "&nbsp;<br>".
					if (sTextBody.Length == 0)
					{
						sTextBody = Dorneno.DornenoDoc.DornenoGlobal.FixTextLinks(
											Dorneno.DornenoDoc.DornenoGlobal.HtmlEncode(sTextMessage).Replace("\r\n", "&nbsp;<br>")
											);
						
					}


					o.Html = sHtmlMessage.Replace("</head>", sExtraHeaderInfo + "</head>").Replace(sUID, sTextBody);

					// Done

					return;
				}
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}
			
			// Fallback; replace the body tag of the found html file
			sTextMessage = Dorneno.DornenoDoc.DornenoGlobal.HtmlEncode(sTextMessage).Replace("\r\n", "&nbsp;<br>");
			sTextMessage = Dorneno.DornenoDoc.DornenoGlobal.FixTextLinks(sTextMessage);

			o.Html = "<html><body style='font-family: Courier New; font-size: 10pt;'>" + sTextMessage + "</body></html>";
		}

		// Fill the message body with the contents of a html file
		// These can be template (like the HTMLOverview for archive lists), user stationaries (templates per user) or 
		// default stationaries (templates in case one from a user does not exist)
		private void SetTextHtml(ref OutgoingMessage o, string sTextMessage, byte[] sHTMLFile)
		{
			try
			{
				// Convert html codepage to ansi codepage
				string sHTML = Encoding.GetEncoding(1252).GetString(sHTMLFile);
				// Retrieve the H1 style so it can be applied to the inserted text
				int iStart = sHTML.IndexOf("QB1", StringComparison.InvariantCultureIgnoreCase);
				int iEnd = sHTML.IndexOf("QH2", StringComparison.InvariantCultureIgnoreCase);
				string sH1StyleText = string.Empty;
				if (iStart != -1 && iEnd != -1 && iEnd > iStart)
				{
					int iLength = iEnd - iStart;
					string sH1 = sHTML.Substring(iStart, iLength);
					iStart = sH1.LastIndexOf('{') + 1;
					iEnd = sH1.IndexOf('}');
					if (iStart != -1 && iEnd != -1 && iEnd > iStart)
					{
						iLength = iEnd - iStart;
						sH1StyleText = sH1.Substring(iStart, iLength);
					}
				}

				// Find the text '<BODY' in the html document
				int iBodyAttrStart = -1, iBodyTagEnd = -1;
				iBodyAttrStart = sHTML.IndexOf("<BODY", StringComparison.InvariantCultureIgnoreCase);
				if (iBodyAttrStart != -1)
				{
					// Only add font tag if h1 styles were not found
					if (sH1StyleText.Length == 0)
						sH1StyleText = "font-size: " + 10.ToString() + "pt; font-family: Arial";

					// Find end of body tag
					iBodyTagEnd = sHTML.IndexOf('>', iBodyAttrStart + 1);

					if (iBodyTagEnd != -1)
					{
						// Insert the text message right after the body tag
						sHTML = sHTML.Substring(0, iBodyTagEnd + 1) +
							"<span style='" + sH1StyleText + "'>" +
							Dorneno.DornenoDoc.DornenoGlobal.HtmlEncode(sTextMessage).Replace("\r\n", "&nbsp;<br>") +
							"<br/>" +
							"</span>" +
							sHTML.Substring(iBodyTagEnd + 1);
					}
				}
				// Runs even when no body tag was found; the HTML is then used unchanged.
				SetHtmlOverviewStationary(ref o, sHTML);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}

		// Set an html string as the body of an outgoing message.
		// If the variable m_bHTMLOverview is set (which is the case for certain stationaries)
		// this new message will be combined with the default html overview stationary. This is
		// necessary as the default html overview stationary adds styles for our archive lists.
		// NOTE: An html overview always contains a proper header, body and closing tag, so the
		// reasulting html string will always be well-formed.
		private void SetHtmlOverviewStationary(ref OutgoingMessage o, string sHTML)
		{
			o.Html = sHTML;
			string sCombiner = string.Empty;
			if (m_bHTMLOverview == true)
			{
				// The overview stationary is looked up as if "htmloverviews" were a sender, with
				// no default allowed.
				sCombiner = FindStationary(HTMLOVERVIEWSUBDIR, false);
			}
			if (sCombiner.Length > 0)
			{
				FillTextMessage(ref o, string.Empty, sCombiner);
			}
		}

		/// <summary>
		/// Resolves each address in aEmailAddress and adds the results to To, Cc or Bcc according
		/// to sCase. Any other sCase adds nothing. Addresses that cannot be resolved are only
		/// logged.
		/// </summary>
		private void GetValidEMailAddress(ref OutgoingMessage o, string[] aEmailAddress, string sCase)
		{
			try
			{
				bool bTextItemFound = false;
				string sExpressEmailAddress = string.Empty;
				string sItemKey = string.Empty;
				string sEmailAddress = string.Empty;
				string[] aItemKeys;
				string sUserEmailAddresses = string.Empty;

				// The address table is loaded once and cached. The watcher handler clears it when
				// a new file arrives, so later changes are picked up.
				if (m_dtEmails == null)
				{
					m_dtEmails = m_App.Email.GetAllEmailAddresses();
				}

				for (int zz = 0; zz < aEmailAddress.Length; zz++)
				{
					sExpressEmailAddress = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(aEmailAddress[zz]);
					if (sExpressEmailAddress != null && sExpressEmailAddress.Length > 0)
					{
						bTextItemFound = false;
						sUserEmailAddresses = sExpressEmailAddress;

						// An address that resolves directly is used as it is. Only when it does
						// not is it looked up by TEXT1 in the address table.
						if (GetAndCheckValidEmailId(sExpressEmailAddress, ref sUserEmailAddresses))
						{
							bTextItemFound = true;
						}
						else
						{
							sUserEmailAddresses = string.Empty;
							for (int i = 0; i < m_dtEmails.Rows.Count; i++)
							{
								// Does the row Email address d-type squality the email address of the user ?
								if (string.Compare(Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(m_dtEmails.Rows[i]["TEXT1"]), sExpressEmailAddress, true) == 0)
								{
									sItemKey = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(m_dtEmails.Rows[i]["ITEM_KEY"]);
									if (sItemKey.Length > 0)
									{
										// An ITEM_KEY that contains "SMTP:" is kept whole. Any
										// other key is split on ';' into several addresses.
										if (sItemKey.IndexOf("SMTP:") > -1)
										{
											aItemKeys = new string[1];
											aItemKeys[0] = sItemKey;
										}
										else
										{
											aItemKeys = sItemKey.Split(new Char[] { ';' });
										}

										for (int j = 0; j < aItemKeys.Length; j++)
										{
											sEmailAddress = string.Empty;
											if (Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(aItemKeys[j]).Length > 0)
											{
												if (GetAndCheckValidEmailId(Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(aItemKeys[j]), ref sEmailAddress))
												{
													Dorneno.DornenoDoc.DornenoGlobal.AddStringToList(ref sUserEmailAddresses, sEmailAddress, ";");
												}
												else
												{
													Trace.WriteLine("Error: Invalid e-mail [" + Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(aItemKeys[j]) + "] address was used in addressing the mail <" + sExpressEmailAddress + ">");
												}
											}
										}
										bTextItemFound = true;
										// Only the first matching row is used.
										break;
									}
								}
							}
						}

						if (bTextItemFound == true && sUserEmailAddresses.Length > 0)
						{
							string[] aEmails = null;
							if (sUserEmailAddresses.IndexOf(";") != -1)
							{
								aEmails = sUserEmailAddresses.Split(new char[] { ';' });
							}
							else
							{
								aEmails = new string[] { sUserEmailAddresses };
							}
							switch (sCase)
							{
								case "TO":
									o.To.AddRange(aEmails);
									break;
								case "CC":
									o.Cc.AddRange(aEmails);
									break;
								case "BCC":
									o.Bcc.AddRange(aEmails);
									break;
							}
						}
						else if (!bTextItemFound)
						{
							Trace.WriteLine("Error: Invalid e-mail address was used in addressing the mail <" + sExpressEmailAddress + ">");
						}
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}

		private bool GetAndCheckValidEmailId(string sEmailAddr, ref string sRet)
		{
			string sFromSMTP = string.Empty;
			bool bItemFound = false;

			try
			{
				if (sEmailAddr.Length > 0)
				{
					sFromSMTP = sEmailAddr;
					// The SMTP lookup is tried first. Only when it fails is the address mapped and
					// then checked with ValidEmailAddress. An empty input returns false and leaves
					// sRet unchanged.
					if (!m_App.Email.GetEmailIdFromSMTP(sEmailAddr, ref sFromSMTP))
					{
						sFromSMTP = m_App.Email.GetSmtpFromEmailAddress(sEmailAddr);
						if (Dorneno.DornenoApp.Email.ValidEmailAddress(sFromSMTP) == true)
						{
							sRet = sFromSMTP;
							bItemFound = true;
						}
						else
						{
							bItemFound = false;
						}
					}
					else
					{
						sRet = sFromSMTP;
						bItemFound = true;
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}

			return bItemFound;
		}

		// Entry for processing a text and data file to complete a message
		public bool ProcessTextFile(string sFile)
		{
			try
			{
				// Data files are never sent on their own; they are read through the DATA tag of a
				// mail file.
				if (Path.GetFileName(sFile).ToLower().StartsWith("maildata"))
				{
					// Data files may even be being modified at this moment, so we always skip these
					return false;
				}

				if (!Dorneno.DornenoDoc.DornenoFSO.FileExists(sFile))
				{
					return false;
				}
				// A file that another process still holds is skipped and tried again on a later
				// pass.
				if (!Dorneno.DornenoDoc.DornenoFSO.CanBeOpened(sFile, FileShare.ReadWrite))
				{
					return false;
				}

				// If we are acting as the online server, make sure that we don't send old messages.
				if (ConfigDornenoOnline.IsDornenoOnlineServer == true)
				{
					DateTime dtWritten = System.IO.File.GetLastWriteTime(sFile);
					// On the online server, files last written more than 8 days ago are deleted
					// unsent.
					if (DateTime.Now.Subtract(dtWritten).TotalDays > 8)
					{
						Trace.WriteLine(string.Format("Removed old outgoing e-mail {0} last modified at {1}", sFile, dtWritten), "WARNING");
						Dorneno.DornenoDoc.DornenoFSO.DeleteFile(sFile);
						return false;
					}
				}

				// Get the plain name
				string sLocalFile = sFile;
				string sTempPath = m_App.Config.TempPath;
				string sError = string.Empty;

				// Get the appropriate fields from the file and fill the outgoing message class
				OutgoingMessage oMessage = GetOutgoingMessage(sFile);
				// A null message means the file was rejected while parsing. It is left in place,
				// untouched.
				if (oMessage == null)
				{
					return false;
				}

				// Make sure we don't send too soon
				if (oMessage.ResendAfter > DateTime.Now || oMessage.GroupSendAfter > DateTime.Now)
				{
					// Skip it for now
					Trace.WriteLine("File does not have to be sent yet");
					return false;
				}

				// Remove temp directory in case we sent an e-mail with an application/octet-stream
				// attachment that was saved in the temp directory with an EMPTY filename
				CleanTempSubdirectory(sLocalFile);

				Trace.WriteLine("File OK, sending ...");

				// Remove the answer file if present (if this doesn't work we exit sending the message, we don't want an error-file with the same name)
				if (Dorneno.DornenoDoc.DornenoFSO.FileExists(sLocalFile + ".busy"))
				{
					// An old .busy file is removed first so the rename below has a free name.
					Dorneno.DornenoDoc.DornenoFSO.DeleteFile(sLocalFile + ".busy");
				}

				// Rename the file to .busy, which makes sure it isn't processed again
				Dorneno.DornenoDoc.DornenoFSO.MoveFile(sLocalFile, sLocalFile + ".busy");

				if (oMessage.Send() == true)
				{
					Trace.WriteLine("File sent, saving in Dorneno...");
					// Mail that came with a DATA file is not saved here.
					if (oMessage.MessageDataFile.Length == 0)
					{
						if (m_App.Email.SaveSentMail(oMessage.FromEmail))
						{
							Trace.WriteLine("Saving mail...");
							oMessage.SaveInDorneno();
						}
						else
						{
							Trace.WriteLine("Mail does not need to be saved");
						}
					}
					Trace.WriteLine("Deleting sent files...");
					try
					{
						Dorneno.DornenoDoc.DornenoFSO.DeleteFile(sLocalFile + ".busy");
						if (!string.IsNullOrEmpty(oMessage.HtmlBodyPath) && Dorneno.DornenoDoc.DornenoFSO.FileExists(oMessage.HtmlBodyPath))
						{
							Dorneno.DornenoDoc.DornenoFSO.DeleteFile(oMessage.HtmlBodyPath);
						}
						if (!string.IsNullOrEmpty(oMessage.MessageDataFile) && Dorneno.DornenoDoc.DornenoFSO.FileExists(oMessage.MessageDataFile))
							Dorneno.DornenoDoc.DornenoFSO.DeleteFile(oMessage.MessageDataFile);

						// Remove the files
						foreach (string sFileName in oMessage.TempFiles)
						{
							// Temp files are the attachments named in the mail file. Related
							// attachments can also sit in the outbox, so they are removed there as
							// well.
							Dorneno.DornenoDoc.DornenoFSO.DeleteFile(Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(sTempPath, sFileName));
						
							// Related attachments are stored in the email catalog
							if (Dorneno.DornenoDoc.DornenoFSO.FileExists(Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(OutBoxPath, sFileName)))
							{
								Dorneno.DornenoDoc.DornenoFSO.DeleteFile(Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(OutBoxPath, sFileName));
							}
						}
					}
					catch(Exception ex)
					{
						Trace.Write("Error while deleting files");
						Trace.Write(ex);
					}
					return true;
				}
				else
				{
					// Sending failed
					if (oMessage.SMTPConnectionError)
					{
						// Just keep the file as text
						Trace.WriteLine("Connection to smtp server failed when attempting to send " + Path.GetFileName(sLocalFile));

						// Add a resend stamp to the file
						if (InsertResendStamp(sLocalFile, sLocalFile) == true)
						{
							Dorneno.DornenoDoc.DornenoFSO.DeleteFile(sLocalFile + ".busy");
							// The auxiliary files shouldn't be removed, because the file will be attempted to be sent at a later time.
							oMessage.TempFiles.Clear();
						}
						else
						{
							// Rename the file
							sLocalFile += ".busy";
							Dorneno.DornenoDoc.DornenoFSO.MoveFile(sLocalFile, sLocalFile + ".failed");
							sLocalFile += ".failed";
						}
					}
					else
					{
						// Something's wrong, so save the file as failed
						Trace.WriteLine("File sending failed, renaming to .failed");
						// After the rename only the .busy file exists, so that name is the one
						// moved.
						if (!Dorneno.DornenoDoc.DornenoFSO.FileExists(sLocalFile))
						{
							// Probably no attachment
							sLocalFile += ".busy";
						}
						string sFailedPath = Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(m_App.Config.DocRoot, "email"), "failed");

						// Make sure it exists
						if (!Dorneno.DornenoDoc.DornenoFSO.DirectoryExists(sFailedPath))
						{
							Dorneno.DornenoDoc.DornenoFSO.CreateDirectory(sFailedPath);
						}
						// The timestamp prefix keeps failed files with the same name from
						// overwriting each other.
						string sFailedFile = Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(sFailedPath, GetFreeFailedSlot(Path.GetFileName(sLocalFile) + ".failed"));
						Dorneno.DornenoDoc.DornenoFSO.MoveFile(sLocalFile, sFailedFile);
						if (!string.IsNullOrEmpty(oMessage.HtmlBodyPath) && Dorneno.DornenoDoc.DornenoFSO.FileExists(oMessage.HtmlBodyPath))
						{
							string sHtmlFailedFile = Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(sFailedPath, GetFreeFailedSlot(Path.GetFileName(oMessage.HtmlBodyPath) + ".failed"));
							Dorneno.DornenoDoc.DornenoFSO.MoveFile(oMessage.HtmlBodyPath, sHtmlFailedFile);
						}
						if (!string.IsNullOrEmpty(oMessage.MessageDataFile) && Dorneno.DornenoDoc.DornenoFSO.FileExists(oMessage.MessageDataFile))
						{
							string sDataFailedFile = Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(sFailedPath, GetFreeFailedSlot(Path.GetFileName(oMessage.MessageDataFile) + ".failed"));
							Dorneno.DornenoDoc.DornenoFSO.MoveFile(oMessage.MessageDataFile, sDataFailedFile);
						}

						// Put all errors into a string
						AddErrorToString(ref sError, oMessage.ErrorMessage);

						// The collected error text is written into the moved file as a failreason
						// line.
						WriteFailure(sFailedFile, sError);
					}

					// Remove temp files (not .failed)
					foreach (string sFileName in oMessage.TempFiles)
					{
						if (Dorneno.DornenoDoc.DornenoFSO.FileExists(Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(sTempPath, sFileName)))
						{
							Dorneno.DornenoDoc.DornenoFSO.DeleteFile(Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(sTempPath, sFileName));
						}
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
			return false;
		}

		// We want to clean up the subdir with the same name as the email file, but only if
		// it exists and if it is empty
		private static void CleanTempSubdirectory(string sLocalFile)
		{
			try
			{
				// Example: outbox\mail0001.txt gives outbox\mail0001. The folder is deleted only
				// when it has no files.
				string sTempSubdir = Path.Combine(Path.GetDirectoryName(sLocalFile), Path.GetFileNameWithoutExtension(sLocalFile));
				if (Directory.Exists(sTempSubdir))
				{
					if (Directory.GetFiles(sTempSubdir).Length == 0)
					{
						Directory.Delete(sTempSubdir, true);
					}
				}
			}
			catch (Exception ex)
			{
				// Exceptions are not important here; this is only clean-up
				Trace.Write(ex);
			}
		}

		// Fill a Dorneno express outgoing message from a text file
		internal OutgoingMessage GetOutgoingMessage(string sLocalFile)
		{
			bool bDroppedByError = false;
			bool bSendingHTMLMail = false;
			string sTempPath = Path.GetDirectoryName(sLocalFile);
			string sError = string.Empty;
			OutgoingMessage o = new OutgoingMessage(m_App);

			o.GroupSendAfter = DateTime.MinValue;
			o.ResendAfter = DateTime.MinValue;

			using (Stream stream = Dorneno.DornenoDoc.DornenoGlobal.FileSystem.File.Open(sLocalFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				using (StreamReader sr = new StreamReader(stream, Encoding.GetEncoding(1252)))
				{
					Trace.WriteLine("Processing text file " + sLocalFile);
					bool bSendHTMLFile = false;
					// This is a field, not a local, so the helpers called during parsing read the
					// value for this file; every file resets it.
					m_bHTMLOverview = false;
					try
					{
						bool bFirstLine = true;
						string sHTMLFilePath = string.Empty;
						while (sr.Peek() != -1)
						{
							// Read a line and split it at '='
							string sRead = sr.ReadLine();
							// The split is limited to two parts, so values may contain '='.
							string[] arr = sRead.Split(new char[] { '=' }, 2);
							if (bFirstLine == true)
							{
								// Only accept messages with the correct header
								bFirstLine = false;
								// The first line must start with IXVIDEX. It is then also handled
								// by the IXVIDEX case below.
								if (arr[0].ToUpper() != "IXVIDEX")
								{
									bDroppedByError = true;
									break;
								}
							}

							if (m_App.Config.IsProfiling)
							{ Trace.WriteLine("Processing tag " + arr[0]); }

							// HTMLbody is the path to an external HTML file in the email dir
							switch (arr[0].ToUpper())
							{

								case "HTMLBODY":
									{
										string sExternalBody = Path.Combine(sTempPath, arr[1]);
										// Path.Combine with the mail folder is never empty, so the
										// branch below is not reached by the shown input.
										if (sExternalBody.Length == 0)
										{
											if (arr[1].Length > 0)
											{
												string sNotFound = "HTML body file not found: " + arr[1];
												AddErrorToString(ref sError, sNotFound);
												Trace.WriteLine(sNotFound);
												bDroppedByError = true;
											}
											else
											{
												// If the html body file is empty, the =HTMLBODY clause is skipped
												AddErrorToString(ref sError, "");
											}
											bDroppedByError = true;
											break;
										}

										string sCase = Path.GetExtension(sExternalBody).ToUpper();

										// With SendHTMLAttachmentAsBody off, an .htm/.html body is
										// sent as an attachment. With it on, the file becomes the
										// body after the loop.
										if (sCase.EndsWith(".HTM") || sCase.EndsWith(".HTML"))
										{
											if (SendHTMLAttachmentAsBody == false)
											{
												// Add the attachment to the message
												bDroppedByError = !AddAttachment(ref o, arr[1], sTempPath);

												if (bDroppedByError == false)
													o.TempFiles.Add(arr[1]);
											}
											else
											{
												// Send the HTML file as the body
												sHTMLFilePath = sExternalBody;
												bSendHTMLFile = true;
											}
										}
										else
										{
											// Load the html body as stationary
											SetHtmlOverviewStationary(ref o, GetHTMLBody(sExternalBody, string.Empty, false));
										}
										// Recorded so the file is deleted after sending or moved
										// to failed with the mail.
										o.HtmlBodyPath = sExternalBody;
									}
									break;

								// DATA is the location of the file that contains the data for this mail
								case "DATA":
									o.MessageDataFile = Path.Combine(sTempPath, arr[1]);
									if (o.MessageDataFile.Length == 0)
									{
										AddErrorToString(ref sError, "");
										bDroppedByError = true;
									}
									break;

								case "IXVIDEX":
									{
										// The IXVIDEX value must equal the file name without
										// extension, compared case-insensitively. Example:
										// mail0001.txt needs ixvidex=mail0001; a mismatch drops
										// the message.
										string sFile = Path.GetFileNameWithoutExtension(sLocalFile).ToUpper().Replace(".TXT", "");
										string sExp = arr[1].ToUpper();

										// Drop the message if the naming does not match
										// up with the built file-name
										bDroppedByError = (sExp != sFile);
									}
									break;

								case "TO":
									{
										string[] aEmailAdresses = arr[1].Split(new Char[] { ';' });
										GetValidEMailAddress(ref o, aEmailAdresses, arr[0].ToUpper());
									}
									break;

								case "CC":
									{
										string[] aEmailAdresses = arr[1].Split(new Char[] { ';' });
										GetValidEMailAddress(ref o, aEmailAdresses, arr[0].ToUpper());
									}
									break;

								case "BCC":
									{
										string[] aEmailAdresses = arr[1].Split(new Char[] { ';' });
										GetValidEMailAddress(ref o, aEmailAdresses, arr[0].ToUpper());
									}
									break;

								case "FROM":
									if (arr[1].IndexOf("<") > -1)
									{
										string[] sFrom;
										if (arr[1].ToUpper().Replace(" ", "") == "<DORNENOMAILBOX>")
										{
											sFrom = m_App.Email.DornenoMailboxFrom().Split(new char[] { '<' });
										}
										else
										{
											sFrom = arr[1].Split(new char[] { '<' });
										}

										o.FromName = sFrom[0].Trim();
										if (o.FromName.StartsWith("\"") && o.FromName.EndsWith("\""))
										{
											o.FromName = o.FromName.Substring(1, o.FromName.Length - 2);
										}
										o.FromEmail = sFrom[1].Replace(">", "");
									}
									else
									{
										o.FromName = arr[1];
										o.FromEmail = arr[1];
									}
									break;

								case "SUBJECT":
									o.Subject = arr[1];
									break;

								case "REPLYTO":
									o.ReplyTo = arr[1];
									break;

								// Add an attachment directly from a file
								case "ATTACHMENT":
									// A later successful attachment resets bDroppedByError, so one
									// failure can be undone by the next line.
									bDroppedByError = !AddAttachment(ref o, arr[1], sTempPath);
									if (bDroppedByError == true)
										break;
									o.TempFiles.Add(arr[1]);
									break;
								// Add a related attachment directly from a file
								case "RELATTACHMENT":
									if (SendHTMLAttachmentAsBody == false)
									{
										bDroppedByError = !AddAttachment(ref o, arr[1], sTempPath);
										if (bDroppedByError == true)
											break;
										o.TempFiles.Add(arr[1]);
									}
									else
									{
										// With HTML-as-body, related files in the outbox become
										// inline parts and are deleted once the mail is sent.
										AddRelatedAttachments(ref o, arr[1], OutBoxPath, true);
									}
									break;
								case "GROUPSENDAFTER":
									DateTime dtResend = DornenoDoc.DornenoDate.StringToDate(arr[1]);
									o.GroupSendAfter = dtResend;
									break;
								// ResendAfter when set will cause the message to
								// stay in the queue as long as this date and time
								// has not passed
								case "RESENDAFTER":
									DateTime dtRA= DornenoDoc.DornenoDate.StringToDate(arr[1]);
									o.ResendAfter = dtRA;
									break;
								// The key of the document the message is about
								case "DOCKEY":
									o.ItemKey = arr[1];
									break;
								case "HTMLOVERVIEW":
									m_bHTMLOverview = (arr[1].Trim() == "1");
									break;
								// Explicitly request to send a Notification stationary.
								case "SENDNOTIFICATIONSTATIONARY":
									bSendingHTMLMail = DornenoDoc.DornenoGlobal.ConvertNullToBool(arr[1]);
									break;
								// BODY reads the rest of the file as the message text. Every tag
								// the message needs must come before it; later lines are never
								// parsed.
								case "BODY":
									// Add it all
									string sRest = sr.ReadToEnd().Trim();
									o.Text = sRest;
									if (bSendHTMLFile == false)
									{
										string sMessage = sRest;
										if (o.Html != null && o.Html.Length > 0)
										{
											sMessage = o.Html;
										}
										// Is it necessary to add a stationary ?
										bool bStationaryDone = false;
										// A single HTML attachment in HTML-as-body overview mode
										// is used as the body template instead of a stationary.
										if (o.Attachments.Count == 1 && SendHTMLAttachmentAsBody == true && m_bHTMLOverview)
										{
											Attachment atELANOverview = null;
											try
											{
												atELANOverview = (Attachment)o.Attachments[0];
											}
											catch
											{
											}
											if (atELANOverview != null)
											{
												if (atELANOverview.FileName.ToUpper().EndsWith(".HTML") || atELANOverview.FileName.ToUpper().EndsWith(".HTM"))
												{
													bStationaryDone = true;
													SetTextHtml(ref o, sMessage, atELANOverview.FileData);
												}
											}
										}
										if (!bStationaryDone)
										{
											string sStationary;
											if (m_bHTMLOverview)
											{
												sStationary = FindStationary(HTMLOVERVIEWSUBDIR, false, bSendingHTMLMail);
											}
											else
											{
												sStationary = FindStationary(o.FromEmail, true, bSendingHTMLMail);
											}
											// Fill the stationary with our message
											if (bSendingHTMLMail == true && !string.IsNullOrEmpty(sStationary))
											{
												try
												{
													XmlDocument doc = new XmlDocument();
													if (!string.IsNullOrEmpty(o.Html)) // The HTML body was sent
													{
														doc.LoadXml(o.Html.Replace("&nbsp;", "&#160;"));
													}
													else if (o.Text.StartsWith("<")) // The HTML body was sent as text.
													{
														doc.LoadXml(o.Text);
														o.Text = string.Empty;
													}
													DoImages(ref o, sStationary, doc.DocumentElement, true);

													o.Html = doc.OuterXml;
												}
												catch (Exception e)
												{
													Trace.WriteLine(e);
												}
											}
											else if (sStationary.Length > 0)
											{
												FillTextMessage(ref o, sRest, sStationary);
											}
											else if (o.Html == null || o.Html.Length == 0)
											{
												sRest = Dorneno.DornenoDoc.DornenoGlobal.HtmlEncode(sRest).Replace("\r\n", "&nbsp;<br>");
												sRest = Dorneno.DornenoDoc.DornenoGlobal.FixTextLinks(sRest);
												o.Html = "<html>\r\n<body style='font-family: Courier New; font-size: 10pt;'>\r\n" + sRest + "\r\n</body>\r\n</html>";
											}
											// Make sure no html image tags are added if the referenced images are not part of the message
											RemoveMissingHtmlImages(o);
										}
									}
									break;
							}
						}

						// If we need to send the html file as the body, we need to look for
						// images in this file, add them to the o.Html. But we don't send the
						// attachment - it is the file we use for the message.
						if (bSendHTMLFile == true && sHTMLFilePath.Length > 0)
						{

							// The body text becomes plain text, is XML-encoded, and is put above
							// the HTML file's own body.
							o.Text = Dorneno.DornenoDoc.DornenoGlobal.HTMLToText(o.Text, false);
							string sAlternativeContent = GetHTMLBody(sHTMLFilePath, Dorneno.DornenoDoc.DornenoGlobal.XmlEncode(o.Text), true);
							if (sAlternativeContent.Length > 0)
							{
								XmlDocument doc = new XmlDocument();

								try
								{
									doc.LoadXml(sAlternativeContent);
									// Find all images
									DoImages(ref o, OutBoxPath, doc.DocumentElement, false);

									// Apply the Archivelist styles
									SetHtmlOverviewStationary(ref o, doc.OuterXml);

								}
								catch (Exception exc)
								{
									Trace.WriteLine(exc.Message);
								}
							}
						}
					}
					catch (Exception ex)
					{
						Trace.WriteLine("Error while sending " + sLocalFile);
						Trace.WriteLine(ex);
						o.AddErrorMessage(ex.Message);
						bDroppedByError = true;
					}
				}

			if (bDroppedByError == true)
				return null;

			return o;
		}

		/// <summary>
		/// Only runs when the HTML contains user photos or JOIN images. It then removes every
		/// "&lt;img " tag whose src="cid:" does not fall inside that tag, together with a directly
		/// following "&gt;&lt;/img&gt;".
		/// </summary>
		private void RemoveMissingHtmlImages(OutgoingMessage o)
		{
			try
			{
				// Remove image tags that do not refer to an image that is part of the message
				if (!string.IsNullOrEmpty(o.Html) && (o.Html.IndexOf("userwrapperuser") >= 0 || o.Html.IndexOf(@"img src=""JOIN") >= 0))
				{
					int iIndex = o.Html.IndexOf("<img ");

					while (iIndex >= 0)
					{
						// Look for the end of this img tag
						int iEnd = o.Html.IndexOf('>', iIndex);

						// Find the source attribute
						int iSource = o.Html.IndexOf(@"src=""cid:", iIndex);

						// If we don't have a source attribute or it is not contained within this img tag, remove the tag
						if (iSource < 0 || iSource > iEnd)
						{
							// Also remove a closing img tag directly following it
							int iImgEnd = o.Html.IndexOf("></img>", iIndex);
							if (iImgEnd == iEnd)
							{
								iEnd += "></img>".Length - 1;
							}
							o.Html = o.Html.Substring(0, iIndex) + o.Html.Substring(iEnd+ 1);
							// Searching goes on from where the removed tag started, because the
							// text after it has shifted.
							iEnd = iIndex;
						}

						// Look for the next img tag
						iIndex = o.Html.IndexOf("<img ", iEnd);
					}
				}
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}
		}

		// Retrieves the given local file or a if not existing, the given remote file (as a path) to the given location (returns new local path) or
		// "" if no files were found (remote or local)
		private string GetRemoteOrLocalFile(string sTargetFile, bool bRemote, string sRemotePath, string sLocalPath, ref ArrayList alRemoveFiles)
		{
			string sRet = Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(sRemotePath, sTargetFile);
			try
			{
				// Remote file first
				if (!Dorneno.DornenoDoc.DornenoFSO.FileExists(sRet))
				{
					sRet = string.Empty;
				}
				else
				{
					// Move remote file to local catalog
					if (bRemote)
					{
						string sNewRet = Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(sLocalPath, sTargetFile);
						Dorneno.DornenoDoc.DornenoFSO.CopyFile(sRet, sNewRet, true);
						sRet = sNewRet;
					}
					// To be deleted after the message was sent
					alRemoveFiles.Add(sTargetFile);
				}

			}
			catch (Exception e)
			{
				Trace.WriteLine(e.ToString());
			}
			return sRet;
		}

		// Add a related attachment, based on its image tag
		private string AddRelatedAttachments(ref OutgoingMessage oMessage, string sImage, string sImagePath, bool bDeleteOnSuccess)
		{
			string sCid = string.Empty;
			try
			{
				if (sImage != null && sImage.Length > 0)
				{
					if (sImage.StartsWith("cid:"))
					{
						sCid = sImage.Substring(4);
					}
					else
					{
						// "name|cid" sets the content id explicitly; otherwise a new UID is used.
						// Example: "logo.png|top" attaches logo.png as cid "top". A '|' at
						// position 0 is not treated as a separator.
						int iFilePos = sImage.LastIndexOf('|');
						if (iFilePos > 0)
						{
							sCid = sImage.Substring(iFilePos + 1);
							sImage = sImage.Substring(0, iFilePos);
						}
						else
						{
							sCid = DornenoDoc.DornenoGlobal.DornenoGetUID();
						}
						string sRet = Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(sImagePath, sImage);
						// A missing file is not attached, but its cid is still returned, so the
						// src is rewritten anyway. RemoveMissingHtmlImages may later drop such a
						// tag.
						if (Dorneno.DornenoDoc.DornenoGlobal.FileSystem.File.Exists(sRet))
						{
							using (Stream imageStream = Dorneno.DornenoDoc.DornenoGlobal.FileSystem.File.OpenRead(sRet))
							{
								Attachment a = new Attachment(sRet, imageStream);
								a.CID = sCid;
								oMessage.StationaryAttachments.Add(a);
							}
							// The file is recorded so it is deleted only after the mail has
							// been sent.
							if (bDeleteOnSuccess == true)
								oMessage.TempFiles.Add(sImage);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}

			return sCid;
		}

		// Add a file attachment to the message
		private bool AddAttachment(ref OutgoingMessage oMessage, string sAttachmentFile, string sLocalPath)
		{
			bool bRet = false;
			try
			{
				string sAttachment = Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(sLocalPath, sAttachmentFile);

				// Optionally enforce a maximum attachment size
				string sMaxAttachmentSize = ConfigurationSettings.AppSettings.Get("MAX_ATTACHMENT_SIZE");
				if (sMaxAttachmentSize != null && sMaxAttachmentSize.Length > 0)
				{
					try
					{
						long iMaxSize = long.Parse(sMaxAttachmentSize);
						long iSize = Dorneno.DornenoDoc.DornenoFSO.FileLength(sAttachment);
						if (iSize > iMaxSize)
						{
							oMessage.MissingAttachments.Add(sAttachmentFile);
							Trace.WriteLine(string.Format("Attachment {0} is too large ({1}/{2})", sAttachmentFile, iSize, iMaxSize));
							return true;
						}
					}
					catch (Exception ex)
					{
						Trace.WriteLine("Exception while determining attachment size: " + sAttachmentFile);
						Trace.Write(ex);
					}
				}

				Trace.WriteLine("Adding attachment " + sAttachment);
				// Add it
				Attachment a = new Attachment(sAttachment);
				oMessage.Attachments.Add(a);
				bRet = true;
			}
			catch (Exception e)
			{
				Trace.WriteLine("Exception while adding attachment " + Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(sLocalPath, sAttachmentFile));
				Trace.WriteLine(e);
				oMessage.AddErrorMessage(e.Message);
				// Also returns true after an exception, so the error goes into the message instead
				// of dropping the file.
				bRet = true;
			}
			return bRet;
		}

		// Get the HTML body from a given file
		private string GetHTMLBody(string sFilePath, string sDefaultText, bool bAddOnlyBody)
		{
			string sRet, sStyle;
			sRet = sStyle = string.Empty;

			try
			{
				if (sFilePath != null && sFilePath.Length > 0 && Dorneno.DornenoDoc.DornenoFSO.FileExists(sFilePath))
				{
					sRet = Dorneno.DornenoDoc.DornenoFSO.ReadAllText(sFilePath);

					// When only the body is wanted, the file's body is wrapped in a new page with
					// fixed title and image styles. A non-empty sDefaultText comes first, followed
					// by an <hr/>.
					if (bAddOnlyBody == true)
					{
						int iSBody, iFBody;
						iSBody = iFBody = -1;
						GetBodyTagIndex(sRet, ref iFBody, ref iSBody);

						// Extract body of html
						if (iSBody > iFBody)
						{
							sRet = sRet.Substring(iFBody + 1, iSBody - iFBody - 1);
						}

						// Create styles
						sStyle = "<style>" + Environment.NewLine;
						sStyle = sStyle +
							"	SPAN.Title { font-family: Tahoma; font-size: 14pt; font-weight: bold; }" + Environment.NewLine;
						sStyle = sStyle +
							"	SPAN.Subtitle { font-family: Tahoma; font-size: 9pt; }" + Environment.NewLine;
						sStyle = sStyle +
							"	.img0 { display:block;border-width:0px }" + Environment.NewLine;
						sStyle = sStyle +
							"	.img1 { display:none;border-width:0px }" + Environment.NewLine;
						sStyle = sStyle + "</style>";

						if (sDefaultText.Length > 0)
							sDefaultText = sDefaultText + "<hr/>";

						sRet = "<html>" + Environment.NewLine + "<head>" + sStyle + Environment.NewLine + "</head><body>" + sDefaultText +
							   sRet +
							   "</body></html>";
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
			return sRet;
		}

		/// <summary>
		/// Despite the parameter names, iStartBody receives the position of the '&gt;' that closes
		/// the opening body tag, and iEndBody the position of "&lt;/BODY&gt;". Both are -1 when no
		/// body tag is found.
		/// </summary>
		private void GetBodyTagIndex(string sHtmlText, ref int iStartBody, ref int iEndBody)
		{
			// Initialize
			iStartBody = iEndBody = -1;

			// Find
			iEndBody = sHtmlText.IndexOf("<BODY", StringComparison.InvariantCultureIgnoreCase);
			if (iEndBody != -1)
			{
				iStartBody = sHtmlText.IndexOf('>', iEndBody + 1);
				if (iStartBody != -1)
				{
					iEndBody = sHtmlText.IndexOf("</BODY>", StringComparison.InvariantCultureIgnoreCase);
				}
			}
		}

		// Create a uniqueslot to save .failed messages in
		private string GetFreeFailedSlot(string sFailedFile)
		{
			// The timestamp is put in front of the name so that repeated failures of the same file
			// get distinct names.
			return Dorneno.DornenoDoc.DornenoGlobal.TimestampString() + sFailedFile;
		}

		// Store the error messages in the failed file
		private bool WriteFailure(string sFile, string sText)
		{
			try
			{
				string sNewFile = DornenoTempFile.GetTempFileName(m_App.Config.TempPath);
				using (StreamWriter sw = new StreamWriter(sNewFile))
				using (StreamReader sr = new StreamReader(sFile))
				{
					try
					{
						string sLine = sr.ReadLine();
						// The failreason line is added only when the first line starts with
						// "ixvidex=" in any case; otherwise the rewritten file is left empty. The Replace
						// removes repeats of the header line from the rest of the text.
						if (sLine.StartsWith("ixvidex=", StringComparison.OrdinalIgnoreCase))
						{
							sw.WriteLine(sLine);
							sw.WriteLine("failreason=" + sText);

							sLine = sr.ReadToEnd().Replace(sLine, "");

							sw.Write(sLine);
						}
					}
					catch (Exception ex)
					{
						Trace.Write(ex);
					}
					sr.Close();
					sw.Close();
				}
				Dorneno.DornenoDoc.DornenoFSO.DeleteFile(sFile);
				Dorneno.DornenoDoc.DornenoFSO.MoveFile(sNewFile, sFile);
				return true;
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}
			return false;
		}

		private void AddErrorToString(ref string sErrorMessage, string sError)
		{
			sError = sError.Trim();
			if (sError.Length > 0)
			{
				if (sErrorMessage.Length == 0)
				{
					sErrorMessage = sError;
				}
				else
				{
					sErrorMessage = sErrorMessage + "; " + sError;
				}
			}
		}

		// E-mails that couldn't be sent because of a connection problem are queued again with a resend stamp.
		private bool InsertResendStamp(string sSrcFile, string sTargetFile)
		{
			// Normally the source has already been renamed to .busy by ProcessTextFile.
			if (File.Exists(sSrcFile) == false && File.Exists(sSrcFile + ".busy") == true)
			{
				// Default behaviour.
				sSrcFile += ".busy";
			}

			using (Stream stream = Dorneno.DornenoDoc.DornenoGlobal.FileSystem.File.Open(sSrcFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (StreamReader sr = new StreamReader(stream, Encoding.GetEncoding(1252)))
			{
				bool bItemExists = true;
				bool bCreated = false;
				bool bWatchEnabled = false;

				if (m_Watch != null)
				{
					bWatchEnabled = m_Watch.EnableRaisingEvents;
				}

				try
				{
					// If the target file already exists, look for a free name in the outbox.
					if (Dorneno.DornenoDoc.DornenoFSO.FileExists(sTargetFile) == true)
					{
						// The maximum number of files in the queue is 9999.
						for (int i = 1; i <= 9999; i++)
						{
							sTargetFile = Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(OutBoxPath, "mail" + i.ToString().PadLeft(4, '0') + ".txt");

							// We want a target file that doesn't exists.
							if (File.Exists(sTargetFile) == false && File.Exists(sTargetFile + ".busy") == false && File.Exists(sTargetFile + ".busy.failed") == false)
							{
								bItemExists = false;
								break;
							}
						}
					}
					else
					{
						bItemExists = false;
					}

					if (m_Watch != null)
					{
						// Events are turned off while the new file is written, so the watcher does
						// not send it before the resend stamp is in. The previous state is
						// restored in finally.
						m_Watch.EnableRaisingEvents = false;
					}

					// We don't want to overwrite existing
					if (bItemExists == false)
					{
						string sTempFile = GetEmailLocalTempFile();
						// Copying the placeholder first reserves the target name before the real
						// content is written.
						Dorneno.DornenoDoc.DornenoFSO.CopyFile(sTempFile, sTargetFile);

						using (Stream streamTemp = Dorneno.DornenoDoc.DornenoGlobal.FileSystem.File.Open(sTempFile, FileMode.Truncate, FileAccess.Write, FileShare.None))
						using (StreamWriter srTemp = new StreamWriter(streamTemp, Encoding.GetEncoding(1252)))
						{
							if (srTemp != null && sr != null)
							{
								while (sr.Peek() != -1)
								{
									string sLine = sr.ReadLine();
									string[] arrKeys = sLine.Split(new Char[] { '=' });
									bool blnPassedHere = true;

									// Skip original left-over resendafter stamps
									switch (arrKeys[0].ToUpper())
									{
										// A resendafter one hour ahead is written just before the
										// BODY or DATA line. The original line is still copied
										// after it, and any older resendafter lines are dropped.
										case "BODY":
										case "DATA":
											string sDate = new DornenoDoc.DornenoDate(DateTime.Now.AddHours(1)).yyyymmddhhmmss();
											srTemp.WriteLine("resendafter=" + sDate);
											Trace.WriteLine(string.Format("{0} is scheduled to be resent at {1}.", Path.GetFileName(sTargetFile), sDate));
											break;
										case "IXVIDEX":
											// The header is rewritten to the new file name so the
											// IXVIDEX name check still passes.
											srTemp.WriteLine("ixvidex=" + Path.GetFileNameWithoutExtension(sTargetFile));
											blnPassedHere = false;
											break;
										case "RESENDAFTER":
											blnPassedHere = false;
											break;
									}
									if (blnPassedHere == true)
									{
										srTemp.WriteLine(sLine);
									}
								}
							}
						}

						Dorneno.DornenoDoc.DornenoFSO.CopyFile(sTempFile, sTargetFile);
						Dorneno.DornenoDoc.DornenoFSO.DeleteFile(sTempFile);
						bCreated = true;
					}
					return bCreated;
				}
				catch (Exception ex)
				{
					Trace.Write("Error while updating file for resend time stamp.");
					Trace.Write(ex);
					return false;
				}
				finally
				{
					if (m_Watch != null)
					{
						m_Watch.EnableRaisingEvents = bWatchEnabled;
					}
				}
			}
		}

		// Event if new text file is created.
		private void OnEmailFileCreatedOrChanged(object sender, FileSystemEventArgs e)
		{
			// Runs on a watcher thread and can overlap with SendTextFiles; the shared table of
			// in-progress files is what keeps both from taking the same file.
			if (e.ChangeType == WatcherChangeTypes.Created || e.ChangeType == WatcherChangeTypes.Changed)
			{
				try
				{
					// We must make sure not to send also email files that are processed through Sending.SendTextFiles.
					if (Dorneno.DornenoDoc.DornenoFSO.FileLength(e.FullPath) > 0)
					{
						lock (m_hCurrentProcFiles)
						if (m_hCurrentProcFiles.ContainsKey(e.FullPath) == false)
						{
							// Clears the cached address table so that a new mail uses current
							// addresses.
							m_dtEmails = null;
							Trace.WriteLine("Found new e-mail file through FileSystemWatcher: " + e.FullPath);
							if (m_hCurrentProcFiles.Contains(e.FullPath) == false)
							{
								m_hCurrentProcFiles.Add(e.FullPath, m_hCurrentProcFiles.Count + 1);
							}

							// First process notification file
							m_App.Email.ProcessNotificationFile(e.FullPath);

							// Process the send as soon as the file is created or changed.
							if (ProcessTextFile(e.FullPath) == true || File.Exists(e.FullPath) == false)
							{
								m_hCurrentProcFiles.Remove(e.FullPath);
							}
						}
					}
					else
					{
						Trace.WriteLine("New file [" + e.FullPath + "] found through FileSystemWatcher is 0 bytes, ignored for now.");
					}
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex);
				}
			}
		}

		// Get the local OS temp path and make sure that path exists.
		private string GetEmailLocalPath()
		{
			string sRet = string.Empty;
			try
			{
				// Use OS specific temp path.
				sRet = m_App.Config.TempPath;

				// Add own subdirectory easy for cleaning up complete items for this monitor service.
				sRet = Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(sRet, "IxviDexService");

				if (Directory.Exists(sRet) == false)
				{
					Directory.CreateDirectory(sRet);
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
			}
			return sRet;
		}

		// Get one temporary name in the local e-mail temp directory.
		private string GetEmailLocalTempFile()
		{
			string sRet = string.Empty;
			try
			{
				sRet = DornenoTempFile.GetTempFileName(GetEmailLocalPath());
				using (StreamWriter srTemp = new StreamWriter(sRet))
				{
					// Gives the temp file content, so it exists before it is copied as a
					// placeholder.
					srTemp.WriteLine("Dummy text...");
					srTemp.Close();
				}
			}
			catch
			{
			}
			return sRet;
		}

        /// <summary>
        /// Writes the built-in notification images into DocRoot\email\stationary\notifications,
        /// replacing any copy last written before its given date.
        /// </summary>
        public void InstallStationary()
        {
            if (Dorneno.DornenoDoc.DornenoGlobal.FileSystem.Directory.Exists(m_App.Config.DocRoot))
            {
                string sDocPath = Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(m_App.Config.DocRoot, @"email\stationary\notifications");
                if (!Dorneno.DornenoDoc.DornenoFSO.DirectoryExists(sDocPath))
                {
                    Dorneno.DornenoDoc.DornenoFSO.CreateDirectory(sDocPath);
                }
                InstallStationary(sDocPath, "Dorneno_logo.png", new DateTime(2016, 3, 14));
                InstallStationary(sDocPath, "GotoNoti_EN.png", new DateTime(2016, 3, 30));
                InstallStationary(sDocPath, "GotoNoti_NL.png", new DateTime(2016, 3, 31));
                InstallStationary(sDocPath, "JOIN_EN.png", new DateTime(2016, 3, 30));
                InstallStationary(sDocPath, "JOIN_NL.png", new DateTime(2016, 3, 30));
                InstallStationary(sDocPath, "nophoto.png", new DateTime(2015, 3, 20));
            }
        }

        /// <summary>
        /// The resource is written to a .tmp file first, so a failed write never leaves the target
        /// half-written. When the resource is missing, nothing changes and false is returned.
        /// </summary>
        private bool InstallStationary(string sPath, string sFileName, DateTime dtFileDate)
        {
            bool bInstallItemFound = false;

			try
			{
				sPath = Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(sPath, sFileName);

                if (Dorneno.DornenoDoc.DornenoGlobal.FileSystem.File.Exists(sPath))
                {
                    // Check the file modify date.
                    if (Dorneno.DornenoDoc.DornenoGlobal.FileSystem.File.GetLastWriteTimeUtc(sPath) < dtFileDate)
                    {
                        Trace.WriteLine(string.Format("{0} is outdated (last modified before {1:dd MMM yyyy}).", sPath, dtFileDate));
                    }
                    else
                    {
                        return true;
                    }   
                }

                // Let's try to update or create!
				string sTempFile = sPath + ".tmp";
				using (Stream inputStream = EmailResourceStream(sFileName))
				{
					if (inputStream != null)
					{
						using (Stream outputStream = Dorneno.DornenoDoc.DornenoGlobal.FileSystem.File.Create(sTempFile))
						{
							byte[] binaryData = new byte[65536];
							Int32 count;

							while ((count = inputStream.Read(binaryData, 0, binaryData.Length)) > 0)
							{
								outputStream.Write(binaryData, 0, count);
							}
						}
					}
				}

                if (Dorneno.DornenoDoc.DornenoGlobal.FileSystem.File.Exists(sTempFile))
                {
                    // Set file modify date to some hours after the given date.
                    Dorneno.DornenoDoc.DornenoGlobal.FileSystem.File.SetLastWriteTimeUtc(sTempFile, dtFileDate.AddHours(2));
                    if (Dorneno.DornenoDoc.DornenoGlobal.FileSystem.File.Exists(sPath) == true)
					{
                        Dorneno.DornenoDoc.DornenoGlobal.FileSystem.File.Delete(sPath);
					}
                    Dorneno.DornenoDoc.DornenoGlobal.FileSystem.File.Move(sTempFile, sPath);
                    Trace.WriteLine("Created or updated " + sPath);
                    bInstallItemFound = true;
                    return true;
                }
            }
            catch
            {
                Trace.WriteLine("Failed to update files in DOC directory.");
            }
            return bInstallItemFound;
        }

        internal static Stream EmailResourceStream(string sResourceName)
        {
            try
            {
                Stream streamOurWizard = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Dorneno.IxviDex.Resources." + sResourceName);
                
                if (streamOurWizard != null)
                {
                    return streamOurWizard;
                }
                
                Trace.WriteLine("Resource not found: IxviDex.Resources." + sResourceName);
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }

            return null;
        }

        #region IDisposable members

        public void Dispose()
        {
            ResetFileSystemWatcher();
        }

        #endregion
    }
}
