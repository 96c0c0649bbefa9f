/*
 * Packages an outgoing e-mail and delivers it through the MAPI session or through the SMTP client,
 * and can store a copy as a document item. Callers fill the address lists, bodies, attachments and
 * options through the properties, then call Send. Send uses MAPI when the app's e-mail settings
 * say so. Otherwise it builds a MIME message, or streams a prepared message file, and sends it
 * with or without the smart host read in the constructor. Failures are collected in ErrorMessage
 * and trigger an error report mailed to the sender address, while the SMTP client's error event
 * sets SMTPConnectionError. SaveInDorneno writes the message, its addressees, links and
 * attachments into the sender's e-mail book, and the deny and error-report methods build their own
 * bodies and send them with the same server settings.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.IxviDex.Mapi;
using Dorneno.GaltaNia;
using Dorneno.DornenoNetwork;
using Dorneno.DornenoNetwork.Mime;
using Dorneno.DornenoNetwork.SMTP.Client;
using MimeAttachment = Dorneno.DornenoNetwork.Mime.Attachment;

#endregion

namespace Dorneno.IxviDex
{
    /// <summary>
    /// Class to package up a message and send using SMTP
    /// </summary>
    public class OutgoingMessage
    {
        /// <summary>
        /// Options for the priority of a message
        /// </summary>
        public enum MessagePriority
        {
            /// <summary>
            /// The numeric values are what Send hands to the MIME priority through Convert.ToInt32,
            /// so High, Normal and Low become 1, 3 and 5.
            /// </summary>
            High = 1,

            Normal = 3,

            Low = 5
        }

        /// <summary>
        /// Line length limit used only when re-wrapping a prepared message file in Send; longer
        /// lines are split near a '&gt;' or '&lt;' before being written to the outgoing stream.
        /// </summary>
        private const int MAX_SMTP_LINE_LENGTH = 512;
        private Dorneno.DornenoApp.App m_App;
        private bool m_bConnectionError;
        /// <summary>
        /// Domain part FormatMessageId puts after the '@' when the id has no domain of its own.
        /// </summary>
        private const string id_right = "[DornenoDocument]";
        private string m_sServer = "";
        private string m_sSmtpUser = string.Empty;
        private string m_sSmtpPassword = string.Empty;
        private string m_sHtml = "";
        private string m_sText = "";
        private string m_sSubject = "";
        private ArrayList m_alTo = new ArrayList();
        private ArrayList m_alCc = new ArrayList();
        private ArrayList m_alBcc = new ArrayList();
        private ArrayList m_alAttach = new ArrayList();
        private ArrayList m_alStationaryAttach = new ArrayList();
        private string m_sFromName = "";
        private string m_sFromEmail = "";
        private string m_sReplyTo = "";
        private string m_sMessageDataFile = "";
        private string m_sHtmlBodyPath = "";
        private MessagePriority m_Priority = MessagePriority.Normal;
        private string m_sErrorMessage = string.Empty;
        /// <summary>
        /// When this list has entries, Send adds an attachments.txt part with a heading line
        /// followed by one line per entry.
        /// </summary>
        private ArrayList m_alMissingAttachments = new ArrayList();
        private List<String> m_lstTempFiles = new List<string>();

        /// <summary>
        /// Reads the SMTP server and credentials from the app's e-mail settings once, so later
        /// changes to those settings do not reach an existing instance; Send, SendDenyMessage and
        /// SendErrorReport all use these copies.
        /// </summary>
        public OutgoingMessage(App app)
        {
            m_sServer = app.Email.SMTPServer();
            m_sSmtpUser = app.Email.SMTPUser;
            m_sSmtpPassword = app.Email.SMTPPassword;
            m_App = app;
        }

        public string MessageDataFile
        {
            get { return m_sMessageDataFile; }
            set { m_sMessageDataFile = value; }
        }

        public string HtmlBodyPath
        {
            get { return m_sHtmlBodyPath; }
            set { m_sHtmlBodyPath = value; }
        }

        /// <summary>
        /// Set or Get the address to reply to
        /// </summary>
        public string ReplyTo
        {
            get { return m_sReplyTo; }
            set { m_sReplyTo = value; }
        }

        /// <summary>
        /// Set or Get the message priority
        /// </summary>
        public MessagePriority Priority
        {
            get { return m_Priority; }
            set { m_Priority = value; }
        }

        /// <summary>
        /// The collection of Recipients
        /// </summary>
        public ArrayList To
        {
            get { return m_alTo; }
            set { m_alTo = value; }
        }

        /// <summary>
        /// The collection of attachments
        /// </summary>
        public ArrayList Attachments
        {
            get { return m_alAttach; }
            set { m_alAttach = value; }
        }

        /// <summary>
        /// Send adds these to the related parts of the MIME message rather than to its ordinary
        /// attachments.
        /// </summary>
        public ArrayList StationaryAttachments
        {
            get { return m_alStationaryAttach; }
            set { m_alStationaryAttach = value; }
        }

        /// <summary>
        ///The attachments that were removed because they exceeded the maximum file size
        /// </summary>
        internal ArrayList MissingAttachments
        {
            get { return m_alMissingAttachments; }
        }

        /// <summary>
        /// The collection of CC recipients
        /// </summary>
        public ArrayList Cc
        {
            get { return m_alCc; }
            set { m_alCc = value; }
        }

        /// <summary>
        /// The collection of recipients for whom the CC is hidden
        /// </summary>
        public ArrayList Bcc
        {
            get { return m_alBcc; }
            set { m_alBcc = value; }
        }

        /// <summary>
        /// The Name of the sender
        /// </summary>
        public string FromName
        {
            get { return m_sFromName; }
            set { m_sFromName = value; }
        }

        /// <summary>
        /// The E-Mail of the sender
        /// </summary>
        public string FromEmail
        {
            get { return m_sFromEmail; }
            set { m_sFromEmail = value; }
        }

        /// <summary>
        /// The subject of the message
        /// </summary>
        public string Subject
        {
            get { return m_sSubject; }
            set { m_sSubject = value; }
        }

        /// <summary>
        /// The HTML of the message
        /// </summary>
        public string Html
        {
            get { return m_sHtml; }
            set { m_sHtml = value; }
        }

        /// <summary>
        /// The Text of the message
        /// </summary>
        public string Text
        {
            get { return m_sText; }
            set { m_sText = value; }
        }

        /// <summary>
        /// True only when the SMTP client raised a SenderNotRegistered error during the latest SMTP
        /// attempt in Send, which resets it before each attempt.
        /// </summary>
        public bool SMTPConnectionError
        {
            get { return m_bConnectionError; }
        }

        public string ErrorMessage
        {
            get { return m_sErrorMessage; }
        }

        /// <summary>
        /// Key of the item the message was sent from; SaveInDorneno links the stored copy to it
        /// when it is not empty.
        /// </summary>
        public string ItemKey { get; internal set; } = string.Empty;

        public DateTime GroupSendAfter { get; internal set; }

        public DateTime ResendAfter { get; internal set; }

        public List<String> TempFiles
        {
            get { return m_lstTempFiles; }
            set { m_lstTempFiles = value; }
        }

        public Boolean HtmlEmailOverview { get; set; }

        /// <summary>
        /// Appends to the accumulated text rather than replacing it, so every failure of an attempt
        /// is kept: adding "A" then "B" gives "A;    B", a semicolon and four spaces between them.
        /// </summary>
        public void AddErrorMessage(string sValue)
        {
            if (m_sErrorMessage.Length == 0)
            {
                m_sErrorMessage = sValue;
            }
            else
            {
                m_sErrorMessage = m_sErrorMessage + ";    " + sValue;
            }
        }

        /// <summary>
        /// Sends the message using MAPI.
        /// </summary>
        /// <returns>True on success</returns>
        public bool SendMAPI()
        {
            // Stays false when any step throws, because the empty catch below returns it without
            // adding an error message.
            bool bResult = false;
            try
            {
                // ToArray with a String element type throws if any list entry is not a string,
                // which ends in the catch and a false result.
                string[] sTo = (string[]) To.ToArray(typeof (String));
                string[] sCc = (string[]) Cc.ToArray(typeof (String));
                string[] sBcc = (string[]) Bcc.ToArray(typeof (String));
                string sAttach = "";
                // Only attachments with an empty CID contribute their OriginalFile path to the
                // semicolon-separated attachment list handed to MAPI.
                foreach (MimeAttachment attachment in this.m_alAttach)
                {
                    if (sAttach.Length > 0)
                    {
                        sAttach += ";";
                    }
                    if (attachment.CID.Length == 0)
                    {
                        sAttach += attachment.OriginalFile;
                    }
                }
                // Each address list is joined with ';', so To entries a and b become "a;b"; only
                // the plain Text body is passed, not the HTML body.
                bResult = Session.SendNewMail(Subject, Text, String.Join(";", sTo), String.Join(";", sCc),
                    String.Join(";", sBcc), sAttach, ReplyTo);
                if (!bResult)
                {
                    AddErrorMessage("MAPI.SendNewMail failed");
                }
            }
            catch (Exception)
            {
            }
            return bResult;
        }

        /// <summary>
        /// Sends the message, decides which SMTP server to use.
        /// </summary>
        /// <returns>True on success</returns>
        public bool Send()
        {
            // Use MAPI when configured
            if (m_App.Email.UseMAPI)
            {
                // The MAPI path returns here, so none of the MIME building, SMTP sending or error
                // reporting below runs for it.
                return SendMAPI();
            }
            bool bResult = false;
            // Created outside the try so the failure handling after it can still read
            // sender.LastError and LastErrorType when building the error report.
            var sender = new SMTP_Client();
            var objMimePayload = new MimeConstructor();
            try
            {
                // Sender defaults apply only on the online server and only fill the part that is
                // missing; elsewhere an empty name or address is kept and still used in the From
                // header and the envelope.
                if (string.IsNullOrEmpty(m_sFromEmail) || string.IsNullOrEmpty(m_sFromName))
                {
                    if (ConfigDornenoOnline.IsDornenoOnlineServer)
                    {
                        if (string.IsNullOrEmpty(m_sFromEmail))
                        {
                            m_sFromEmail = "noreply@mailservice.example";
                        }
                        if (string.IsNullOrEmpty(m_sFromName))
                        {
                            m_sFromName = "Dorneno Online";
                        }
                    }
                }
                // Reset before subscribing so SMTPConnectionError reflects only this attempt;
                // SMTPError_Handler sets it when the client reports SenderNotRegistered.
                m_bConnectionError = false;
                sender.Error += SMTPError_Handler;
                // The header is written in the "name" <address> form even when the name is empty,
                // which then gives "" <address>.
                objMimePayload.From = "\"" + m_sFromName + "\" <" + m_sFromEmail + ">";
                objMimePayload.To = (string[]) To.ToArray(Type.GetType("System.String"));
                objMimePayload.Cc = (string[]) Cc.ToArray(Type.GetType("System.String"));
                objMimePayload.Bcc = (string[]) Bcc.ToArray(Type.GetType("System.String"));
                objMimePayload.ReplyTo = m_sReplyTo;
                Trace.WriteLine("Addressees set");
                objMimePayload.Subject = Subject;
                objMimePayload.Body = m_sText;
                objMimePayload.BodyHtml = m_sHtml;
                objMimePayload.Date = DateTime.Now;
                Trace.WriteLine("Subject, body and date set");
                // Convert.ToInt32 yields the enum's number, so Normal is sent as 3.
                objMimePayload.Priority = Convert.ToInt32(m_Priority);
                // A fresh UID is wrapped into the <local@domain> form; a UID without '@' gets
                // id_right as its domain.
                objMimePayload.MessageID = FormatMessageId(DornenoGlobal.DornenoGetUID());
                // An empty server setting sends without a smart host, and the stored credentials
                // are then not handed to the client.
                if (m_sServer.Length > 0)
                {
                    sender.SmartHost = m_sServer;
                    sender.UseSmartHost = true;
                    sender.SmtpUser = m_sSmtpUser;
                    sender.SmtpPassword = m_sSmtpPassword;
                }
                else
                {
                    sender.UseSmartHost = false;
                }
                Trace.WriteLine("Server set");
                // Attachments
                try
                {
                    // The note about attachments dropped for size travels as a text attachment
                    // named attachments.txt.
                    if (this.m_alMissingAttachments.Count > 0)
                    {
                        MemoryStream mstr = new MemoryStream();
                        // The writer must be disposed before ToArray so its buffered text is
                        // flushed into mstr; disposing it also closes mstr, but
                        // MemoryStream.ToArray still returns the data after the stream is closed.
                        using (StreamWriter stw = new StreamWriter(mstr))
                        {
                            stw.WriteLine(
                                "The following attachments were removed because they were too large to send by e-mail: ");
                            foreach (String sMsg in m_alMissingAttachments)
                            {
                                stw.WriteLine(sMsg);
                            }
                        }
                        objMimePayload.Attachments.Add(new MimeAttachment("attachments.txt", mstr.ToArray()));
                        mstr.Close();
                        mstr.Dispose();
                    }
                    // Entries must be MimeAttachment objects or the cast throws into the catch
                    // below; ordinary attachments become regular parts, stationary ones related
                    // parts.
                    foreach (MimeAttachment mimeAttachment in m_alAttach)
                    {
                        Trace.WriteLine("Adding attachment");
                        objMimePayload.Attachments.Add(mimeAttachment);
                    }
                    foreach (MimeAttachment mimeAttachment in m_alStationaryAttach)
                    {
                        Trace.WriteLine("Adding stationary attachment");
                        objMimePayload.RelatedAttachments.Add(mimeAttachment);
                    }
                }
                catch (Exception exAttachment)
                {
                    // A failure while adding attachments is only traced, so the message still goes
                    // out with the parts added before the failure.
                    Trace.WriteLine("Exception caught while adding attachments");
                    Trace.Write(exAttachment);
                }

                // Finally, send the message
                if (MessageDataFile.Length > 0)
                {
                    //Send the email
                    using (
                        var file = new FileStream(m_sMessageDataFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // A prepared message file replaces ConstructMime: its lines are read as
                        // code page 1252, re-wrapped and re-encoded the same way, so the headers
                        // and bodies set above are not sent in this branch and only the address
                        // arrays are used, for the envelope. FileShare.ReadWrite lets the file be
                        // opened even while another handle has it open for writing.
                        var text = new StreamReader(file, Encoding.GetEncoding(1252));
                        using (Stream stream = new MemoryStream())
                        {
                            // Peek returns -1 at end of file; each pass handles one source line
                            // and ends it with CRLF when writing.
                            while (text.Peek() != -1)
                            {
                                string sLine = text.ReadLine();
                                string sTmpString = string.Empty;
                                // Example: a 1200-character line whose last '>' at or before index
                                // 512 sits at 400 emits characters 0 to 399 plus CRLF and
                                // continues with the remaining 800 characters, which start with
                                // that '>'; the loop repeats until 512 or fewer remain, and those
                                // are appended before the final CRLF.
                                if (sLine.Length > MAX_SMTP_LINE_LENGTH)
                                {
                                    //First split on > and preceding text
                                    while (sLine.Length > MAX_SMTP_LINE_LENGTH)
                                    {
                                        // LastIndexOf with a start index searches backwards from
                                        // position 512, so the break falls at the last '>' within
                                        // the first 513 characters; a '>' at position 0 does not
                                        // count because the test below needs a positive index.
                                        int iBreakTarget = sLine.LastIndexOf('>', MAX_SMTP_LINE_LENGTH);
                                        if (iBreakTarget > 0)
                                        {
                                            sTmpString = sTmpString + sLine.Substring(0, iBreakTarget) + "\r\n";
                                            sLine = sLine.Substring(iBreakTarget);
                                        }
                                        else
                                        {
                                            // With no usable '>', the search moves forward from
                                            // 512 to the next '<' and cuts just after it; this
                                            // piece gets no CRLF, so it is joined to whatever is
                                            // appended next.
                                            iBreakTarget = sLine.IndexOf('<', MAX_SMTP_LINE_LENGTH);
                                            if (iBreakTarget != -1)
                                            {
                                                sTmpString += sLine.Substring(0, iBreakTarget + 1);
                                                sLine = sLine.Substring(iBreakTarget + 1);
                                            }
                                            else
                                            {
                                                // With neither character available the rest of the
                                                // line is kept whole, and emptying sLine ends the
                                                // loop.
                                                sTmpString += sLine;
                                                sLine = string.Empty;
                                            }
                                        }
                                    }
                                    // After the loop sLine is at most 512 characters or empty, so
                                    // this appends the remaining tail.
                                    if (sLine.Length <= MAX_SMTP_LINE_LENGTH)
                                    {
                                        sTmpString += sLine;
                                    }
                                }
                                else
                                {
                                    sTmpString = sLine;
                                }
                                byte[] temp = Encoding.GetEncoding(1252).GetBytes(sTmpString + "\r\n");
                                stream.Write(temp, 0, temp.Length);
                            }
                            // Rewound so the SMTP client reads the message from its first byte.
                            stream.Seek(0, SeekOrigin.Begin);
                            text.Close();
                            // The envelope recipients are To, then Cc, then Bcc in one array: with
                            // 2 To, 1 Cc and 1 Bcc the array has 4 slots, Cc copied at index 2 and
                            // Bcc at index 3.
                            var sAllRcpts = new string[objMimePayload.To.Length + objMimePayload.Cc.Length + objMimePayload.Bcc.Length];
                            objMimePayload.To.CopyTo(sAllRcpts, 0);
                            objMimePayload.Cc.CopyTo(sAllRcpts, objMimePayload.To.Length);
                            objMimePayload.Bcc.CopyTo(sAllRcpts, objMimePayload.To.Length + objMimePayload.Cc.Length);
                            // The envelope sender is the bare m_sFromEmail, not the formatted From
                            // header.
                            bResult = sender.Send(sAllRcpts, m_sFromEmail, stream);
                        }
                    }
                }
                else
                {
                    // Without a data file the MIME text built from the payload is encoded as code
                    // page 1252 and sent from memory.
                    using (
                        Stream stream =
                            new MemoryStream(Encoding.GetEncoding(1252).GetBytes(objMimePayload.ConstructMime())))
                    {
                        Trace.WriteLine("Sending...");
                        var sAllRcpts = new string[objMimePayload.To.Length + objMimePayload.Cc.Length + objMimePayload.Bcc.Length];
                        objMimePayload.To.CopyTo(sAllRcpts,0);
                        objMimePayload.Cc.CopyTo(sAllRcpts, objMimePayload.To.Length);
                        objMimePayload.Bcc.CopyTo(sAllRcpts, objMimePayload.To.Length + objMimePayload.Cc.Length);
                        // The progress handler is attached only when socket debugging is on, and
                        // it checks the flag again before tracing.
                        if (Core.DebugSocket)
                        {
                            sender.PartOfMessageIsSent += objClient_PartOfMessageIsSent;    
                        }
                        bResult = sender.Send(sAllRcpts, m_sFromEmail, stream);
                    }
                }
            }
            catch (Exception exSend)
            {
                // Any exception from building or sending is recorded in ErrorMessage and forces a
                // false result, which leads into the error report below.
                Trace.WriteLine("Exception whilst sending message");
                Trace.WriteLine(exSend);
                AddErrorMessage(exSend.Message);
                bResult = false;
            }
            // Send an error report if an error was encountered
            if (!bResult)
            {
                // The client's LastError is appended as well, so ErrorMessage can hold both the
                // exception text and the SMTP error.
                Trace.WriteLine("Error while sending message: " + sender.LastError);
                AddErrorMessage(sender.LastError);
                // The Dutch report text starts with a base sentence; only the three error types
                // below add an explanation, and any other type goes straight on to the period and
                // the raw error.
                var sb = new StringBuilder("Uw e-mail kon niet worden verzonden");
                switch (sender.LastErrorType)
                {
                    case SMTP_ErrorType.SenderNotRegistered:
                        sb.Append(
                            " vanwege een verbindingsfout. Er zal over een uur opnieuw geprobeerd worden de e-mail te versturen");
                        break;
                    case SMTP_ErrorType.DataTooBig:
                        sb.Append(
                            " omdat hij te groot is. Stuur minder bestanden mee of stuur bestanden als snelkoppeling in plaats van ze bij te sluiten");
                        break;
                    case SMTP_ErrorType.NoRecipients:
                        sb.Append(" vanwege een ongeldig e-mailadres in de lijst van geadresseerden");
                        break;
                }
                // LastError is placed between bold tags without HTML encoding, and SendErrorReport
                // inserts the whole string into its HTML unchanged.
                sb.Append(".<br/><b>");
                sb.Append(sender.LastError);
                sb.Append("</b><br/>");
                // The report goes to FromEmail, the address this message used as sender, with the
                // original subject inside its own subject; a failure to send it is only traced
                // inside SendErrorReport.
                SendErrorReport(sb.ToString(), "Fout bij verzending van e-mail '" + Subject + "'", FromEmail);
            }
            return bResult;
        }

        /// <summary>
        /// Only traces the running byte count of a message being sent; Send attaches it solely
        /// while Core.DebugSocket is set.
        /// </summary>
        void objClient_PartOfMessageIsSent(object sender, PartOfMessage_EventArgs e)
        {
            if (Core.DebugSocket)
            {
                Trace.WriteLine("Bytes of message sent: " + e.TotalSent.ToString());    
            }
        }

        /// <summary>
        /// Subscribed in Send; only a SenderNotRegistered error marks a connection error, other
        /// error types leave the flag as it is.
        /// </summary>
        private void SMTPError_Handler(object sender, SMTP_Error e)
        {
            if (e.ErrorType == SMTP_ErrorType.SenderNotRegistered)
            {
                m_bConnectionError = true;
            }
        }

        /// <summary>
        /// For each address, looks up a matching address and contact and links them to the e-mail
        /// document: an address match links ADDRESSDOC1 and, when a contact came with it,
        /// CONTACTDOC1; a contact without an address links CONTACTDOC2 only when multiple contact
        /// books are allowed.
        /// </summary>
        private void FindAndLinkAddressContact(GaltaNiaDocument diEmail, ArrayList alEmails)
        {
            string sAddressKey = string.Empty;
            string sContactKey = string.Empty;
            try
            {
                // Null or empty inputs do nothing; an exception is traced and ends the loop, so
                // addresses after the failing one are not linked.
                if (diEmail != null && alEmails != null && alEmails.Count > 0)
                {
                    foreach (string sEmail in alEmails)
                    {
                        // Both keys are cleared before each lookup so a result from the previous
                        // address cannot carry over to this one.
                        sContactKey = sAddressKey = string.Empty;
                        m_App.Email.FindAddressFromEmail(sEmail, ref sAddressKey, ref sContactKey);
                        if (sAddressKey.Length > 0)
                        {
                            diEmail.LinkItemByKey(sAddressKey, "ADDRESSDOC1", true);
                            diEmail.CopyLinkFields(sAddressKey);
                            if (sContactKey.Length > 0)
                            {
                                diEmail.LinkItemByKey(sContactKey, "CONTACTDOC1", true);
                                diEmail.CopyLinkFields(sContactKey);
                            }
                        }
                        else if (sContactKey.Length > 0 && m_App.Config.AllowMultiConBook)
                        {
                            diEmail.LinkItemByKey(sContactKey, "CONTACTDOC2", true);
                            diEmail.CopyLinkFields(sContactKey);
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
        /// Stores a copy of the message as a DOCUMENT item in the sender's e-mail book, with
        /// addressees, subject, text, optional links to the originating item and to addressee
        /// records, and each attachment as a BLOB under it.
        /// </summary>
        public void SaveInDorneno()
        {
            string m_sEmailBookKey = m_App.Email.EmailAddressKey(FromEmail);
            // The book must exist before NewItem creates the document inside it.
            m_App.Email.EnsureEmailBookExists(FromEmail);
            string sItemKey = ItemKey;

            Trace.WriteLine("Saving sent message in book  " + m_sEmailBookKey + " and linking to docuemtn " + sItemKey);

            GaltaNiaDocument diMessage = new GaltaNiaDocument();

            IGaltaNiaBlob idiAttachment = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromType("BLOB") as IGaltaNiaBlob;

            diMessage.Application = m_App;
            idiAttachment.Application = m_App;
            diMessage.NewItem(m_sEmailBookKey, "DOCUMENT");
            Trace.WriteLine("Saving addressees...");
            if (this.m_sFromName.Length > 0)
            {
                // Same name-and-address form as the From header in Send; with no name only the
                // bare address is stored.
                diMessage.ItemDataRow["EMAIL1"] = "\"" + m_sFromName + "\" <" + m_sFromEmail + ">";
            }
            else
            {
                diMessage.ItemDataRow["EMAIL1"] = m_sFromEmail;
            }
            string sTmp = "";
            string sTmp2 = "";
            // Addresses are joined with ", " until the next one would reach 250 characters; the
            // check leaves out the separator, so with three 100-character addresses the first two
            // are kept (stored length 202) and the third stops the loop at 302.
            foreach (string sAddress in m_alTo)
            {
                sTmp2 = sTmp + sAddress.ToString();
                if (sTmp2.Length >= 250)
                {
                    break;
                }
                if (sTmp.Length > 0)
                {
                    sTmp = sTmp + ", ";
                }
                sTmp = sTmp + sAddress;
                
            }
            diMessage.ItemDataRow["EMAIL2"] = sTmp;
            diMessage.ItemDataRow["DOCUMENT_DATE"] = DateTime.Now;
            sTmp = "";
            sTmp2 = "";
            // Cc addresses follow the same 250-character rule into EMAIL3; Bcc addresses are not
            // stored.
            foreach (string sAddress in m_alCc)
            {
                sTmp2 = sTmp + sAddress;
                if (sTmp2.Length >= 250)
                {
                    break;
                }
                if (sTmp.Length > 0)
                {
                    sTmp = sTmp + ", ";
                }
                sTmp = sTmp + sAddress;
                
            }
            diMessage.ItemDataRow["EMAIL3"] = sTmp;
            diMessage.ItemDataRow["SUBJECT1"] = Subject;
            diMessage.ItemDataRow["ITEMTYPE_KEY"] = "DOCUMENT";
            diMessage.ItemDataRow["ITEMPROFILE_KEY2"] = "EMAIL";
            // Only the plain Text body becomes the memo; the HTML body is not saved.
            diMessage.Memo = Text;
            string sOriginType = string.Empty;
            // An origin item whose type appears in the pipe-delimited RootItemTypes list is linked
            // under the type name plus MAIL, so a type ABC gives ABCMAIL; the surrounding pipes
            // stop a partial type name from matching.
            if (sItemKey.Length > 0)
            {
                sOriginType = m_App.Item.GetItemType(sItemKey);
                if (m_App.Item.RootItemTypes.IndexOf("|" + sOriginType + "|") >= 0)
                {
                    Trace.WriteLine("Linking to: " + sOriginType);
                    diMessage.LinkItemByKey(sItemKey, sOriginType.ToUpper() + "MAIL", true);
                }
                else if (string.Compare(sOriginType, "WORKFLOWLINKINSTANCE", true) == 0)
                {
                    //Get The URL colomn and find item type of that key
                    string sURL = m_App.Item.QueryField("URL", sItemKey);
                    // A workflow link instance is followed through its URL field, whose value is
                    // used as an item key, and the message is linked to that item when its type is
                    // a root type.
                    string sSubOriginType = m_App.Item.GetItemType(sURL);
                    if (m_App.Item.RootItemTypes.IndexOf("|" + sSubOriginType + "|") >= 0)
                    {
                        Trace.WriteLine("Linking to: " + sSubOriginType + " through " + sOriginType);
                        diMessage.LinkItemByKey(sURL, sSubOriginType.ToUpper() + "MAIL", true);
                    }
                }
                else
                {
                    Trace.WriteLine("Unsupported item type, not linking to: " + sOriginType);
                }
            }
            //Search for email address and link from the fields
            if (m_App.Config.GetGlobalVar("LINKEMAILADDRESS", "0") == "1")
            {
                // Addressee linking is switched on by the global variable LINKEMAILADDRESS set to
                // "1"; the default "0" skips it, and only To and Cc are searched.
                Trace.WriteLine("Linking addressees...");
                FindAndLinkAddressContact(diMessage, m_alTo);
                FindAndLinkAddressContact(diMessage, m_alCc);
            }
            // Committed before the attachments because each BLOB is created under
            // diMessage.ItemKey.
            diMessage.Commit();
            foreach (MimeAttachment attachment in Attachments)
            {
                // Each attachment's bytes go to a fresh temp file whose path is passed to the
                // blob's NewItem together with the original file name; the temp file is deleted
                // right after.
                string sFilename = DornenoTempFile.GetTempFileName(m_App.Config.TempPath);
                using (
                    var file = new FileStream(sFilename, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    file.Write(attachment.FileData, 0, attachment.FileData.Length);
                }
                idiAttachment.NewItem(diMessage.ItemKey, "BLOB", "", sFilename, attachment.FileName);
                DornenoFSO.DeleteFile(sFilename);

            }
        }

        /// <summary>
        /// Sends a plain-text notice built from the three EMAIL_NOTREGISTERED strings through the
        /// MAPI session, with the notice title as subject and the given address as sole recipient.
        /// </summary>
        public void SendMAPIDenyMessage(string sEmailAddress, Message msg, string sLanguage)
        {
            string sTextMsg = m_App.LoadString("EMAIL_NOTREGISTERED") + "\r\n";
            sTextMsg = sTextMsg + m_App.LoadString("EMAIL_NOTREGISTERED_NORIGHTS") + "\r\n\r\n";
            sTextMsg = sTextMsg + m_App.LoadString("EMAIL_NOTREGISTERED_CONTACT") + "\r\n\r\n";

            Session.SendNewMail(m_App.LoadString("EMAIL_NOTREGISTERED"), sTextMsg, sEmailAddress, "", "", "", "");
        }

        public void SendDenyMessage(string sEmailAddress, Message msg)
        {
            // Defaults the language to "NL".
            SendDenyMessage(sEmailAddress, msg, "NL");
        }

        /// <summary>
        /// Tells a sender that their incoming message was not accepted: the reply repeats the
        /// subject, date, text and attachment names of msg in HTML and plain text, and goes out
        /// over SMTP with the header From taken from the mailbox settings.
        /// </summary>
        public void SendDenyMessage(string sEmailAddress, Message msg, string sLanguage)
        {
            try
            {
                if (m_App.Email.UseMAPI)
                {
                    SendMAPIDenyMessage(sEmailAddress, msg, sLanguage);
                }

                // The HTML shows an image through cid:EXCLAMATION, which resolves to the embedded
                // attachment added below with the same CID.
                string sHtmlMsg =
                    "<html><head><style><!-- td, body { font-family: Tahoma; font-size: 9pt; } td.header { background-color: #a0a0a0; width: 150px; font-weight: bold; } td.value { background-color: #e0e0e0; } //--></style></head><body>";
                sHtmlMsg = sHtmlMsg +
                           "<center><table style='border: 1px solid #ff1010;'><tr><td valign='middle'><img src='cid:EXCLAMATION'/>&nbsp;&nbsp;</td><td style='font-weight: bold; color: #ff1010;'>" +
                           m_App.LoadString("EMAIL_NOTREGISTERED") + "<br/>";
                sHtmlMsg = sHtmlMsg + "<B>" + m_App.LoadString("EMAIL_NOTREGISTERED_NORIGHTS") + "</B>";
                sHtmlMsg = sHtmlMsg + "<br/>&nbsp;<br/>" + m_App.LoadString("EMAIL_NOTREGISTERED_CONTACT") +
                           "</td></tr></table></center>";
                sHtmlMsg = sHtmlMsg + "<br/>";
                // Subject, text and attachment names are HTML-encoded before going into the table;
                // the plain-text version uses them as they are.
                sHtmlMsg = sHtmlMsg + "<table border='0' width='100%'><tr><td class='header' valign='top'>Onderwerp:</td>" +
                           "<td class='value'>" + DornenoGlobal.HtmlEncode(msg.Subject) + "</td></tr>";
                sHtmlMsg = sHtmlMsg + "<tr><td class='header' valign='top'>Datum:</td><td class='value'>" +
                           msg.MessageDate.ToString("dd-MM-yyyy hh:mm") + "</td></tr>";
                sHtmlMsg = sHtmlMsg + "<tr><td class='header' valign='top'>Text:</td>" +
                           "<td class='value'>" + DornenoGlobal.HtmlEncode(msg.TextMessage) + "</td></tr>";
                // A null attachment collection leaves out the Attachments row.
                if (msg.Attachments != null)
                {
                    sHtmlMsg = sHtmlMsg + "<tr><td class='header' valign='top'>Attachments:</td><td class='value'>";
                    foreach (Attachment attachment in msg.Attachments)
                    {
                        sHtmlMsg = sHtmlMsg + DornenoGlobal.HtmlEncode(attachment.FileName) + "<br/>";
                    }
                    sHtmlMsg = sHtmlMsg + "</td></tr>";
                }
                sHtmlMsg = sHtmlMsg + "</table>";
                sHtmlMsg = sHtmlMsg + "</body></html>";
                string sTextMsg = m_App.LoadString("EMAIL_NOTREGISTERED") + " ";
                sTextMsg = sTextMsg + m_App.LoadString("EMAIL_NOTREGISTERED_NORIGHTS");
                sTextMsg = sTextMsg + "\r\n" + m_App.LoadString("EMAIL_NOTREGISTERED_CONTACT");
                sTextMsg = sTextMsg + "\r\n\r\n";
                sTextMsg = sTextMsg + "Onderwerp: " + msg.Subject;
                sTextMsg = sTextMsg + "\r\nDatum: " + msg.MessageDate.ToString("dd-MM-yyyy hh:mm");
                sTextMsg = sTextMsg + "\r\nTekst: \r\n\r\n" + msg.TextMessage;
                if (msg.Attachments != null)
                {
                    sTextMsg = sTextMsg + "\r\nAttachments:\r\n\r\n";
                    foreach (Attachment attachment in msg.Attachments)
                    {
                        sTextMsg = sTextMsg + attachment.FileName + "\r\n";
                    }
                }

                var sender = new SMTP_Client();
                var objMimePayload = new MimeConstructor();
                objMimePayload.From = m_App.Email.DornenoMailboxFrom();
                objMimePayload.To = new string[] {sEmailAddress};
                objMimePayload.Subject = "Niet geregistreerd: " + msg.Subject;
                objMimePayload.Body = sTextMsg;
                objMimePayload.BodyHtml = sHtmlMsg;
                objMimePayload.Date = DateTime.Now;
                objMimePayload.Priority = 1;
                objMimePayload.MessageID = DornenoGlobal.DornenoGetUID();
                // The image comes from an embedded assembly resource, and the stream goes straight
                // into the attachment.
                Stream exclamationStream =
                    GetType().Assembly.GetManifestResourceStream("Dorneno.IxviDex.Resources.Exclamation.png");
                var exclamationAttachment = new MimeAttachment("excl.png", exclamationStream)
                {
                    CID = "EXCLAMATION"
                };
                objMimePayload.Attachments.Add(exclamationAttachment);

                if (m_sServer.Length > 0)
                {
                    sender.SmartHost = m_sServer;
                    sender.UseSmartHost = true;
                    sender.SmtpUser = m_sSmtpUser;
                    sender.SmtpPassword = m_sSmtpPassword;
                }
                else
                {
                    sender.UseSmartHost = false;
                }
                Trace.WriteLine(objMimePayload.ConstructMime());
                Stream stream = new MemoryStream(Encoding.GetEncoding(1252).GetBytes(objMimePayload.ConstructMime()));
                // The recipient is the single given address and the envelope sender is
                // m_sFromEmail, while the header From comes from DornenoMailboxFrom.
                sender.Send(objMimePayload.To, m_sFromEmail, stream);
            }
            catch (Exception exDenyMessage)
            {
                // Failures are only traced; the caller is not told whether the notice went out.
                Trace.WriteLine(exDenyMessage);
            }
        }

        /// <summary>
        /// Mails a report about this message to sRecipient: sError goes into the header box as HTML
        /// unchanged, followed by a table with this instance's Subject, the current time, its Text
        /// and its attachment names.
        /// </summary>
        public void SendErrorReport(string sError, string sSubject, string sRecipient)
        {
            try
            {
                var sHtmlMsg =
                    new StringBuilder(
                        "<html><head><style><!-- td, body { font-family: Tahoma; font-size: 9pt; } td.header { background-color: #a0a0a0; width: 150px; font-weight: bold; } td.value { background-color: #e0e0e0; } //--></style></head><body><center><table style='border: 1px solid #ff1010;'><tr><td valign='middle'>&nbsp;&nbsp;</td><td style='font-weight: bold; color: #ff1010;'>");
                sHtmlMsg.Append(sError);
                sHtmlMsg.Append(
                    "</td></tr></table></center><br/><table border='0' width='100%'><tr><td class='header' valign='top'>Onderwerp:</td><td class='value'>");
                sHtmlMsg.Append(DornenoGlobal.HtmlEncode(Subject));
                sHtmlMsg.Append("</td></tr><tr><td class='header' valign='top'>Datum:</td><td class='value'>");
                sHtmlMsg.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm"));
                sHtmlMsg.Append("</td></tr><tr><td class='header' valign='top'>Text:</td>" + "<td class='value'>");
                sHtmlMsg.Append(DornenoGlobal.HtmlEncode(Text));
                sHtmlMsg.Append("</td></tr><tr><td class='header' valign='top'>Attachments:</td><td class='value'>");
                foreach (MimeAttachment attachment in Attachments)
                {
                    sHtmlMsg.Append(DornenoGlobal.HtmlEncode(attachment.FileName) + "<br/>");
                }
                sHtmlMsg.Append("</td></tr></table></body></html>");
                var sTextMsg = new StringBuilder(sError);
                sTextMsg.Append("\r\n\r\nOnderwerp: ");
                sTextMsg.Append(Subject);
                sTextMsg.Append("\r\nDatum: ");
                sTextMsg.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm"));
                sTextMsg.Append("\r\nTekst: \r\n\r\n");
                sTextMsg.Append(Text);
                sTextMsg.Append("\r\nAttachments:\r\n\r\n");
                foreach (MimeAttachment attachment in Attachments)
                {
                    sTextMsg.Append(attachment.FileName + "\r\n");
                }

                var sender = new SMTP_Client();
                var objMimePayload = new MimeConstructor();
                // The header From comes from the mailbox settings, while the envelope sender below
                // is m_sFromEmail.
                objMimePayload.From = m_App.Email.DornenoMailboxFrom();
                objMimePayload.To = new string[] { sRecipient };
                objMimePayload.Subject = sSubject;
                objMimePayload.Body = sTextMsg.ToString();
                objMimePayload.BodyHtml = sHtmlMsg.ToString();
                objMimePayload.Date = DateTime.Now;
                objMimePayload.Priority = 1;
                objMimePayload.MessageID = DornenoGlobal.DornenoGetUID();

                if (m_sServer.Length > 0)
                {
                    sender.SmartHost = m_sServer;
                    sender.UseSmartHost = true;
                    sender.SmtpUser = m_sSmtpUser;
                    sender.SmtpPassword = m_sSmtpPassword;
                }
                else
                {
                    sender.UseSmartHost = false;
                }
                Stream stream = new MemoryStream(Encoding.GetEncoding(1252).GetBytes(objMimePayload.ConstructMime()));
                sender.Send(objMimePayload.To, m_sFromEmail, stream);
            }
            catch (Exception exSend)
            {
                Trace.WriteLine("Sending error report failed");
                // Failures anywhere, including the send, are only traced, so the caller gets no
                // signal that the report was not sent.
                Trace.WriteLine(exSend);
            }
        }

        /// <summary>
        /// Normalizes an id into the form &lt;local@domain&gt;. For example, "abc@host" becomes
        /// "&lt;abc@host&gt;", and "abc" becomes "&lt;abc@[DornenoDocument]&gt;". A null or empty
        /// id is replaced by a new UID first.
        /// </summary>
        public static string FormatMessageId(string sMessageId)
        {
            // Null or empty input is replaced by a new UID before any character is examined.
            if (sMessageId == null || sMessageId == "")
            {
                sMessageId = DornenoGlobal.DornenoGetUID();
            }
            // <[local-part]@[domain_part]>
            var sForamtedString = new StringBuilder(55);
            // If already formated, skip it
            if (sMessageId[0] == '<')
            {
                // A leading '<' is dropped here and everything from a '>' is cut off when the
                // domain is read, so <abc@host> comes back unchanged.
                sMessageId = sMessageId.Substring(1);
            }
            sForamtedString.Append('<');
            // local-part
            if (sMessageId[0] == '"')
            {
                // For a quoted local part the closing quote ends it, so "a b"@host keeps "a b" and
                // continues with @host; with no closing quote IndexOf returns -1, index becomes 0,
                // and the rest is closed with a quote and given the default domain, so "abc
                // becomes <"abc"@[DornenoDocument]>.
                int index = sMessageId.IndexOf('"', 1) + 1;
                if (index != 0)
                {
                    sForamtedString.Append(sMessageId.Substring(0, index));
                    sMessageId = sMessageId.Substring(index);
                }
                else
                {
                    sForamtedString.Append(sMessageId);
                    sForamtedString.Append('"');
                    sMessageId = string.Empty;
                }
            }
            else
            {
                int index = sMessageId.IndexOf('@');
                if (index != -1)
                {
                    // An unquoted local part containing a space is trimmed and wrapped in quotes,
                    // so a b@host becomes <"a b"@host>.
                    var sLocalPart = sMessageId.Substring(0, index);
                    if (sLocalPart.IndexOf(" ") == -1)
                    {
                        sForamtedString.Append(sMessageId.Substring(0, index));
                    }
                    else
                    {
                        sForamtedString.Append("\"" + sLocalPart.Trim() + "\"");
                    }
                    // The rest keeps its leading '@', which the domain step removes.
                    sMessageId = sMessageId.Substring(index);
                }
                else
                {
                    if (sMessageId.IndexOf(" ") == -1)
                    {
                        sForamtedString.Append(sMessageId);
                    }
                    else
                    {
                        sForamtedString.Append("\"" + sMessageId.Trim() + "\"");
                    }
                    sMessageId = string.Empty;
                }
            }
            // A rest of just "@" leaves an empty domain, so abc@ becomes <abc@[DornenoDocument]>.
            if (sMessageId.Length > 0)
            {
                // @
                if (sMessageId[0] == '@')
                {
                    sMessageId = sMessageId.Substring(1);
                }
                sForamtedString.Append('@');
                // domain
                if (sMessageId.Length > 0)
                {
                    // Everything from the first '>' on is left out of the domain.
                    int index = sMessageId.IndexOf('>');
                    if (index != -1)
                    {
                        sForamtedString.Append(sMessageId.Substring(0, index));
                    }
                    else
                    {
                        sForamtedString.Append(sMessageId);
                    }
                }
                else
                {
                    sForamtedString.Append(id_right);
                }
            }
            else
            {
                sForamtedString.Append('@');
                sForamtedString.Append(id_right);
            }
            sForamtedString.Append('>');
            return sForamtedString.ToString();
        }
    }
}
