/*
 * Runs a disposal-list item from selection to destruction. GenerateList runs the report stored in
 * the memo to collect folders, saves them as an overview XML plus a layout XML, and renders
 * disposal and retain PDFs from those files. Item fields are cached lazily from ItemDataRow
 * columns (TEXT1, ITEMTYPE_KEY2, NUM1, NUM2, TEXT2, DATE1) and written back through the property
 * setters or SaveToItemDataRow. The status gates the steps: GenerateList only re-queries below
 * Confirmed, Confirm produces a Confirmed clone whose items get linked as SELECTED, and
 * PerformExport and PerformDestruction require IsListAuthenticated. FillTableFromXml loads the
 * overview XML into the shared m_dtXml table, which CreatePdf, ConfirmListItems and ExportList
 * then read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;

using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;
using Dorneno.DornenoRpt;

using Dorneno.DornenoDoc.Orm.Model;
using Dorneno.DornenoDoc.Orm;

using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Dorneno.GaltaNias
{
    /// <summary>
    /// Persisted state lives in the inherited ItemDataRow and Memo; the fields below are caches of
    /// those columns and working data for one run of a method.
    /// </summary>
    public class OGaltaNiaDestructionList : GaltaNia.GaltaNia, GaltaNia.IGaltaNiaDestructionList, GaltaNia.IGaltaNia
    {
        /// <summary>
        /// Starts with an empty delegate so every raise in this class can call it without a null
        /// check; values are percentages, with GenerateList mapping report progress into 0–70 and
        /// the PDF steps into 70–95.
        /// </summary>
        public event GaltaNia.DestructionListProgressChange onDestructionListProgressChange = delegate { };

        /// <summary>
        /// Caches of item columns: null here, the marker values on the enums and MinValue on the
        /// date mean the getter has not read the row yet, and Reset puts them all back.
        /// </summary>
        private string m_sName;
        private string m_sSelectionType;
        /// <summary>
        /// NotProcessed and, below, Nothing act as not-loaded markers: while a field holds its
        /// marker the matching getter reads the row again.
        /// </summary>
        private GaltaNia.ListStatus m_lsStatus = GaltaNia.ListStatus.NotProcessed;
        private string m_sApprovalNames;
        private GaltaNia.ApprovalMethod m_lsApprovalMethod = GaltaNia.ApprovalMethod.Nothing;
        private DateTime m_dtDestruction = DateTime.MinValue;
        /// <summary>
        /// Created on first use by the Report getter; ToXml serializes its Layout and Query into
        /// the memo.
        /// </summary>
        private DornenoRpt.DornenoRpt m_Report;
        private string m_sDestructionListRoot;
        
        /// <summary>
        /// Layout document parsed once by LayoutXmlDom; it maps item type, level and field name to
        /// column width and label, and level to fonts.
        /// </summary>
        private XmlDocument m_xdLayout;
        /// <summary>
        /// Rows built by FillTableFromXml: column 0 LEVEL, column 1 ITEM_KEY, then either ITEMTYPE
        /// or one column per field. Rows follow document order, each parent before its nested
        /// items, which DataTableToPdf and ExportData rely on.
        /// </summary>
        private DataTable m_dtXml;
       
        /// <summary>
        /// Serves both as the minimum PDF column width and as the 100 that turns a row count into a
        /// percentage in the progress loops.
        /// </summary>
        private const int FIELD_MINWIDTH = 100;
        /// <summary>
        /// Resource ids passed to Application.LoadString for the PDF titles and for the text shown
        /// in an empty list.
        /// </summary>
        private const string DISPOSAL_TITLE = "DISPOSAL_TITLE";
        private const string RETAIN_TITLE = "RETAIN_TITLE";
        private const string DISPOSAL_EMPTY = "DISPOSAL_EMPTY";
        private const string RETAIN_EMPTY = "RETAIN_EMPTY";
        /// <summary>
        /// Selector values for GetLinkedItems: ALL queries both SELECTED and RETAINED relations,
        /// the other two one relation type each.
        /// </summary>
        private const int ALL = 0;
        private const int SELECTED = 1;
        private const int RETAINED = 2;

        /// <summary>
        /// Static, so shared by every instance of this class; Reset clears it.
        /// </summary>
        private static string sUserName = string.Empty;
        /// <summary>
        /// Working lists filled by UpdateDestructionList, ConfirmListItems and PerformDestruction
        /// and consumed by ProcessLinkedDocument: keys of the items handled in this run and,
        /// without duplicates, the documents linked to them through FOLDERDOC1.
        /// </summary>
        private List<string> lstSelectedFolders = new List<string>();
        private List<string> lstFoldersLinkedWithDocument = new List<string>();
        private List<string> lstDocumentsLinkedWithFolder = new List<string>();
        /// <summary>
        /// Keys given a RETAINED status in UpdateDestructionList; they become the folder set for
        /// ProcessLinkedDocument in retain mode.
        /// </summary>
        private List<string> lstRetainedFolders = new List<string>();

        public OGaltaNiaDestructionList()
            : base()
        { }

        /// <summary>
        /// Passes a null application to the two-argument constructor.
        /// </summary>
        public OGaltaNiaDestructionList(string sItemKey)
            : this(sItemKey, null)
        { }

        public OGaltaNiaDestructionList(string sItemKey, DornenoApp.App app)
            : base(sItemKey, app)
        { }

        #region Properties

        /// <summary>
        /// Read from TEXT1 on first access and trimmed; stays null while there is no row or no such
        /// column, so the next read tries again. The setter updates cache and row together.
        /// </summary>
        public string ListName
        {
            get
            {
                if (m_sName == null)
                {
                    if (CheckDataRow("TEXT1"))
                    {
                        m_sName = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT1"]);
                    }
                }
                return m_sName;
            }
            set
            {
                m_sName = value;
                if (null != ItemDataRow) ItemDataRow["TEXT1"] = m_sName;
            }
        }

        /// <summary>
        /// Item type of the list's top level, kept in ITEMTYPE_KEY2; FillTableFromXml uses it as
        /// the type of the level 0 rows.
        /// </summary>
        public string SelectionType
        {
            get
            {
                if (m_sSelectionType == null)
                {
                    if (CheckDataRow("ITEMTYPE_KEY2"))
                    {
                        m_sSelectionType = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEMTYPE_KEY2"]);
                    }
                }
                return m_sSelectionType;
            }

            set
            {
                m_sSelectionType = value;
                if (null != ItemDataRow) ItemDataRow["ITEMTYPE_KEY2"] = m_sSelectionType;
            }
        }

        /// <summary>
        /// Read from NUM1 while the cache still holds NotProcessed, so a row value equal to
        /// NotProcessed is re-read on every access; the setter writes NUM1 only when that column
        /// exists.
        /// </summary>
        public GaltaNia.ListStatus Status
        {
            get
            {
                if (m_lsStatus == GaltaNia.ListStatus.NotProcessed)
                {
                    if (CheckDataRow("NUM1"))
                    {
                        int intStatus = DornenoGlobal.ConvertNullToInt32(ItemDataRow["NUM1"]);
                        try
                        {
                            m_lsStatus = (GaltaNia.ListStatus)intStatus;
                        }
                        catch (InvalidCastException e)
                        {
                            Trace.Write(e);
                        }
                    }
                }
                return m_lsStatus;
            }
            set
            {
                m_lsStatus = value;
                if (CheckDataRow("NUM1"))
                {
                    ItemDataRow["NUM1"] = (int)m_lsStatus;
                }
            }
        }

        /// <summary>
        /// Holds pipe-separated approver names for name-based approval, or a blob reference after
        /// LinkScans; IsListAuthenticated and AuthenticateList parse it.
        /// </summary>
        public string ApprovedBy
        {
            get
            {
                if (m_sApprovalNames == null)
                {
                    if (CheckDataRow("TEXT2"))
                    {
                        m_sApprovalNames = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT2"]);
                    }
                }
                return m_sApprovalNames;
            }
            set
            {
                m_sApprovalNames = value;
                if (CheckDataRow("TEXT2"))
                {
                    ItemDataRow["TEXT2"] = m_sApprovalNames;
                }
            }
        }

        /// <summary>
        /// DATE1 receives the moment set by PerformDestruction; MinValue is the not-loaded marker,
        /// so a MinValue in the row is read again each time.
        /// </summary>
        public DateTime DestructionDate
        {
            get
            {
                if (m_dtDestruction == DateTime.MinValue)
                {
                    if (CheckDataRow("DATE1"))
                    {
                        m_dtDestruction = DornenoGlobal.ConvertNullToDate(ItemDataRow["DATE1"]);
                    }
                }
                return m_dtDestruction;
            }
            set
            {
                m_dtDestruction = value;
                if (CheckDataRow("DATE1"))
                {
                    ItemDataRow["DATE1"] = m_dtDestruction;
                }
            }
        }

        /// <summary>
        /// NUM2 stores the approval method as an int; Nothing is the not-loaded marker, in the same
        /// way as for Status.
        /// </summary>
        public GaltaNia.ApprovalMethod ApproveMethod
        {
            get
            {
                if (m_lsApprovalMethod == GaltaNia.ApprovalMethod.Nothing)
                {
                    if (CheckDataRow("NUM2"))
                    {
                        int intAM = DornenoGlobal.ConvertNullToInt32(ItemDataRow["NUM2"]);
                        try
                        {
                            m_lsApprovalMethod = (GaltaNia.ApprovalMethod)intAM;
                        }
                        catch (InvalidCastException e)
                        {
                            Trace.Write(e);
                        }
                    }
                }
                return m_lsApprovalMethod;
            }
            set
            {
                m_lsApprovalMethod = value;
                if (CheckDataRow("NUM2"))
                {
                    ItemDataRow["NUM2"] = (int)m_lsApprovalMethod;
                }
             }
        }

        /// <summary>
        /// Created with the current Application on first read when none was assigned; Reset drops
        /// it.
        /// </summary>
        public DornenoRpt.DornenoRpt Report
        {
            get
            {
                if (null == m_Report)
                {
                    m_Report = new DornenoRpt.DornenoRpt(Application);
                }
                return m_Report;
            }
            set { m_Report = value; }
        }

        #endregion
        
        /// <summary>
        /// Tells whether all relations under this list share one type. Below Confirmed nothing is
        /// queried and the answer is true with SELECTED. From Confirmed on, ITEMREL rows with this
        /// list as parent are grouped by RELTYPE_KEY: two or more groups give false, exactly one
        /// gives true with that type in sRecordStatus, and none keeps true with SELECTED.
        /// </summary>
        private bool IsHomogenous(out string sRecordStatus)
        {
            bool bHomeogenous = true;
            sRecordStatus = "SELECTED";
            if (this.Status >= GaltaNia.ListStatus.Confirmed)
            {
                // SqlEncode turns the key into a literal for the SQL text; the COUNT(*) column is
                // not read, only the number of groups matters.
                string sSqlQuery = "SELECT RELTYPE_KEY, COUNT(*) FROM ITEMREL WHERE PARENT_KEY = " + Application.DataConn.SqlEncode(ItemKey) + " GROUP BY RELTYPE_KEY";
                DataSet ds = new DataSet();
                Application.DataConn.SqlQuery(sSqlQuery, ds, "ITEM", Index.RL_Parent);
                if (ds.Tables.Count > 0)
                {
                    if (ds.Tables[0].Rows.Count > 1)
                    {
                        bHomeogenous = false;
                    }
                    else if (ds.Tables[0].Rows.Count == 1)
                    {
                        sRecordStatus = DornenoGlobal.ConvertNullAndTrim(ds.Tables[0].Rows[0]["RELTYPE_KEY"]);
                    }
                    else
                    {
                        bHomeogenous = true;
                    }
                }
            }
            return bHomeogenous;
        }

        /// <summary>
        /// Config.DestructionListRoot read once and cached; without an Application the root is
        /// empty. Every list file path below is assembled on this root.
        /// </summary>
        private string DestructionListRoot
        {
            get
            {
                if (m_sDestructionListRoot == null)
                {
                    if (Application != null)
                    {
                        m_sDestructionListRoot = Application.Config.DestructionListRoot;
                    }
                    else
                    {
                        m_sDestructionListRoot = string.Empty;
                    }
                }
                return m_sDestructionListRoot;
            }
        }

        /// <summary>
        ///  Full path of the Pdf file that contains text overview of the item keys that should be destroyed.
        /// </summary>
        public string DestructionListPdf
        {
            get
            {
                // Named after the item key: key K gives K.pdf in the root.
                return DornenoGlobal.AssemblePath(DestructionListRoot, ItemKey + ".pdf");
            }
        }

        /// <summary>
        /// Full path of the Pdf file that contains text overview of the item keys that should be retained.
        /// </summary>
        public string RetainListPdf
        {
            get
            {
                // Below Confirmed there is no retain list and the path is empty;
                // CreateEmptyListPdfFile returns false on an empty path, so no retain file is
                // written for such lists.
                if (this.Status >= GaltaNia.ListStatus.Confirmed)
                {
                    return DornenoGlobal.AssemblePath(DestructionListRoot, ItemKey + "-retain.pdf");
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Full path of the xml file that contains data of the disposal list.
        /// </summary>
        private string OverviewItemsXml
        {
            get
            {
                return DornenoGlobal.AssemblePath(DestructionListRoot, ItemKey + ".xml");
            }
        }

        /// <summary>
        /// Full path of the folder where the disposal list is exported.
        /// </summary>
        public string ExportPath
        {
            get
            {
                // Gives root/Exported/<ItemKey>; PerformExport places <ItemKey>.xml inside that
                // folder.
                return DornenoGlobal.AssemblePath(DornenoGlobal.AssemblePath(DestructionListRoot, "Exported"), ItemKey);
            }
        }

        /// <summary>
        /// Full path of the xml file that contains layout of the disposal list.
        /// </summary>
        private string LayoutXml
        {
            get
            {
                // Written by SaveOverviewQuery and read through LayoutXmlDom.
                return DornenoGlobal.AssemblePath(this.DestructionListRoot, this.ItemKey + "-layout.xml");
            }
        }

        /// <summary>
        /// Parsed on first use. When the file is missing or invalid the error is traced and an
        /// empty document is kept, so every layout query returns null and callers fall back to
        /// their defaults (width -1, empty label, Helvetica 9). Nothing reloads it until Reset.
        /// </summary>
        public XmlDocument LayoutXmlDom
        {
            get
            {
                if (m_xdLayout == null)
                {
                    m_xdLayout = new XmlDocument();
                    try
                    {
                        m_xdLayout.Load(LayoutXml);
                    }
                    catch (Exception e)
                    {
                        Trace.Write(e);
                    }
                }
                return m_xdLayout;
            }
        }

         /// <summary>
        /// Full path of the scan file where the approval tiff file will be created
        /// </summary>
        public string DestructionListScan
        {
            get
            {
                // Under the configured scan root, not under DestructionListRoot like the other
                // paths.
                return DornenoGlobal.AssemblePath(this.Application.Config.ScanRoot, "DESTRUCTIONLISTS.DSC");
            }
        }

        /// <summary>
        ///  Temporary file name that will receive the content of the tiff blob used to approve the list using digital signature 
        /// </summary>
        public string DestructionListTiff
        {
            get
            {
                return DornenoGlobal.AssemblePath(DestructionListRoot, "TempTiff.tiff");
            }
        }

        /// <summary>
        /// Generating the disposal list: item keys of the archived folders will appear in the xml and pdf file.
        /// </summary>
        /// <returns>0 if successful, otherwise a negative error code.</returns>
        public int GenerateList()
        {
            // Return codes: -4 empty key, -5 no application, -8 empty memo, -1 memo not accepted
            // by FromXml, -3 overview XML not written, -6 layout not saved, -7 PDFs not built, -2
            // all steps succeeded but no item was found, 0 success.
            if (0 == this.ItemKey.Length) return -4;
            if (null == Application) return -5;

            bool bEmpty = true;
            int iResult = 0;

            // Only a list below Confirmed re-runs its query; a confirmed list keeps its overview
            // XML and only rebuilds the PDFs, with bEmpty cleared so the -2 check cannot fire
            // there.
            if (this.Status < GaltaNia.ListStatus.Confirmed)
            {
                Dorneno.DornenoRpt.DornenoRpt myRpt = new Dorneno.DornenoRpt.DornenoRpt(Application);
                myRpt.Key = this.ItemKey;
                // Report progress is forwarded scaled into 0–70 by
                // Rpt_onCreateReportProgressChange.
                myRpt.onCreateReportProgressChange += new DornenoRpt.DornenoRpt.CreateReportProgressChange(Rpt_onCreateReportProgressChange);

                // The memo holds the list's report definition XML, in the form SaveToItem writes.
                string sReportXml = Application.Item.GetItemMemo(this.ItemKey);

                XmlDocument xd = new XmlDocument();

                if (sReportXml.Length > 0)
                {
                    xd.LoadXml(sReportXml);
                    if (myRpt.FromXml(xd.DocumentElement))
                    {
                        // Each step runs only while the earlier ones succeeded, since the layout
                        // and PDFs are built from the files GenerateXml writes.
                        if (!GenerateXml(ref bEmpty, myRpt))
                        {
                            iResult = -3;
                        }
                        if (iResult == 0 && !SaveOverviewQuery(xd))
                        {
                            iResult = -6;
                        }
                        if (iResult == 0 && !this.GeneratePdfFiles())
                        {
                            iResult = -7;
                        }
 
                    }
                    else
                    {
                        iResult = -1;
                    }
                }
                else
                {
                    iResult = -8;
                }
                
            }
            else
            {
                bEmpty = false;

                // Its result does not change iResult on this path.
                GeneratePdfFiles();
            }
            if (iResult == 0 & bEmpty)
            {
                iResult = -2;
            }
            return iResult;
        }

        /// <summary>
        /// Scales report progress into the first 70 percent: 50 becomes 50 * 7 / 10 = 35;
        /// GeneratePdfFiles continues from 70.
        /// </summary>
        private void Rpt_onCreateReportProgressChange(int iProgress, string status)
        {
            this.onDestructionListProgressChange(iProgress * 7 / 10, status);
        }
        

        /// <summary>
        /// Save the selection of items to an xml file that can serve as the basis for a text overview of those items
        /// </summary>
        /// <returns>true if the layout was saved</returns>
        private bool SaveOverviewQuery(XmlDocument xd)
        {
            // Turns each shown query into an ITEM entry of the layout: ITEMTYPE and LEVEL from the
            // query, HEADERFONT and BODYFONT children, and one element per shown field, named by
            // the upper-cased field name, with WIDTH, FORMAT and LABEL. AddLevel and GetFontStyle
            // look these up by type, level and field name. With no shown queries nothing is
            // written and true is returned.
            bool bRetVal = true;
            if (null == xd)
            {
                bRetVal = false;
                return bRetVal;
            }
            
            // '//' matches shown Query elements at any depth, nested ones included.
            XmlNodeList xnlItems = xd.SelectNodes("//Query[@Show='1']");

            XmlDocument xdResults = new XmlDocument();
            xdResults.AppendChild(xdResults.CreateElement("QUERIES"));

            //Go through the Query nodes
            foreach (XmlNode xn in xnlItems)
            {
                try
                {
                    //Add an itemtype node to the resultSet
                    XmlNode xnType = xdResults.CreateElement("ITEM");
                    XmlAttribute xaType = xdResults.CreateAttribute("ITEMTYPE");
                    xaType.Value = xn.Attributes["ItemType"].Value;
                    xnType.Attributes.Append(xaType);
                    XmlAttribute xaLevel = xdResults.CreateAttribute("LEVEL");
                    xaLevel.Value = xn.Attributes["Level"].Value;
                    xnType.Attributes.Append(xaLevel);

                    //add the fonts of the current node
                    XmlElement xeHeaderFont = CreateFontXmlElement(xn, xdResults, "HeaderFont");
                    xnType.AppendChild(xeHeaderFont);
                    XmlElement xeBodyFont = CreateFontXmlElement(xn, xdResults, "BodyFont");
                    xnType.AppendChild(xeBodyFont);

                    //Go throught the fields
                    foreach (XmlNode xnField in xn.SelectNodes("Fields/Field[@Show='1']"))
                    {
                        // A shown field missing any of these attributes makes the indexer return
                        // null and .Value throw; the catch then marks the whole save as failed.
                        string sFieldName = xnField.Attributes["Name"].Value;
                        string sDisplayWidth = xnField.Attributes["DisplayWidth"].Value;
                        string sFormat = xnField.Attributes["Format"].Value;
                        string sLabel = xnField.Attributes["Label"].Value;

                        // Upper-cased so that AddLevel, which upper-cases the overview element
                        // names, can match it.
                        XmlElement xeField = xdResults.CreateElement(sFieldName.ToUpper());

                        XmlAttribute xaDispWidth = xdResults.CreateAttribute("WIDTH");
                        xaDispWidth.Value = sDisplayWidth;
                        xeField.Attributes.Append(xaDispWidth);
                        XmlAttribute xaFormat = xdResults.CreateAttribute("FORMAT");
                        xaFormat.Value = sFormat;
                        xeField.Attributes.Append(xaFormat);
                        XmlAttribute xaLabel = xdResults.CreateAttribute("LABEL");
                        xaLabel.Value = sLabel;
                        xeField.Attributes.Append(xaLabel);

                        xnType.AppendChild(xeField);
                    }

                    xdResults.DocumentElement.AppendChild(xnType);
                }
                catch (Exception e)
                {
                    // A failing query is traced and the loop goes on, but bRetVal stays false, so
                    // no later pass rewrites the file.
                    Trace.WriteLine("XML generation");
                    Trace.WriteLine(e);
                    bRetVal = false;
                }
                // The whole layout built so far is rewritten after each successful query, so the
                // file on disk ends up holding every query processed before the first failure.
                if (bRetVal)
                {
                    try
                    {
                        DornenoFSO.WriteText(LayoutXml, xdResults.OuterXml, false);
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("File Writing");
                        Trace.WriteLine(e);
                        bRetVal = false;
                    }
                }
            }
            return bRetVal;
        }

        /// <summary>
        /// Copies Size, Name, Italic and Bold from the child named sFontType (e.g. HeaderFont) into
        /// a new element named in upper case (HEADERFONT) with upper-case attribute names, the form
        /// GetFontStyle reads. Returns null when an argument is missing; a missing font node or
        /// attribute is traced and leaves a partly filled element.
        /// </summary>
        private XmlElement CreateFontXmlElement(XmlNode xn, XmlDocument xdResult, string sFontType)
        {
            XmlElement xnResult = null;
            try
            {
                if (xn != null && xdResult != null && sFontType.Length > 0)
                {
                    XmlNode xnFontNodeType = xn.SelectSingleNode(sFontType);

                    xnResult = xdResult.CreateElement(sFontType.ToUpper());

                    XmlAttribute xaFontSize = xdResult.CreateAttribute("SIZE");
                    xaFontSize.Value = xnFontNodeType.Attributes["Size"].Value;
                    xnResult.Attributes.Append(xaFontSize);

                    XmlAttribute xaFontName = xdResult.CreateAttribute("NAME");
                    xaFontName.Value = xnFontNodeType.Attributes["Name"].Value;
                    xnResult.Attributes.Append(xaFontName);

                    XmlAttribute xaFontItalic = xdResult.CreateAttribute("ITALIC");
                    xaFontItalic.Value = xnFontNodeType.Attributes["Italic"].Value;
                    xnResult.Attributes.Append(xaFontItalic);

                    XmlAttribute xaFontBold = xdResult.CreateAttribute("BOLD");
                    xaFontBold.Value = xnFontNodeType.Attributes["Bold"].Value;
                    xnResult.Attributes.Append(xaFontBold);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return xnResult;
        }
        /// <summary>
        ///  This function saves the disposal list to an xml file.
        /// </summary>
        /// <param name="bEmpty">Set to false when items were found</param>
        /// <param name="rpt">The report that selects the items</param>
        /// <returns> True if succesfull</returns>
        private bool GenerateXml(ref bool bEmpty, DornenoRpt.DornenoRpt rpt)
        {
            // GenerateKeys yields one child node per key batch; for each, Query.XmlResult returns
            // the matches, limited to folders by ShowOnlyFolders, and every //DornenoResult/ITEM
            // is imported into the report document. The query is switched to XML results before
            // the loop that reads them.
            bool bSave = false;

            try
            {
                XmlDocument xdKeys = rpt.GenerateKeys();
                XmlDocument xdRpt = rpt.ReportXmlDocument();
                rpt.SetDornenoRptQueryForXMLResult();
                rpt.Query.ShowOnlyFolders = true;
                
                foreach (XmlNode xn in xdKeys.DocumentElement.ChildNodes)
                {
                    foreach (XmlNode xc in rpt.Query.XmlResult(xn).SelectNodes("//DornenoResult/ITEM"))
                    {
                        bEmpty = false;
                        xdRpt.DocumentElement.AppendChild(xdRpt.ImportNode(xc, true));
                    }
                }
                // An empty result writes nothing and bSave stays false, so GenerateList reports
                // -3.
                if (!bEmpty)
                {
                    if (!DornenoFSO.DirectoryExists(DestructionListRoot))
                    {
                        DornenoFSO.CreateDirectory(DestructionListRoot);
                    }
                    string sFileXml = this.OverviewItemsXml;
                    string sFilePdf = this.DestructionListPdf;

                    // Old XML and PDF are removed first; if either DeleteFile call returns false
                    // the new XML is not written and false is returned.
                    if (DornenoFSO.DeleteFile(sFileXml) && DornenoFSO.DeleteFile(sFilePdf))
                    {
                        // UTF-8 without indentation; FillTableFromXml reads it back with
                        // whitespace ignored.
                        using (XmlTextWriter xw = new XmlTextWriter(sFileXml, UTF8Encoding.UTF8))
                        {
                            xw.Formatting = Formatting.None;
                            xdRpt.Save(xw);
                        }
                        bSave = true;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return bSave;
        }

        /// <summary>
        /// Checks whether the item data row is present and contains this field.
        /// </summary>
        /// <param name="sField">Field name.</param>
        /// <returns>true if the field is present</returns>
        private bool CheckDataRow(string sField)
        {
            // Setters using this skip the row write when the column is missing, so only their
            // cache changes.
            bool bRetVal = false;
            if (null != ItemDataRow)
            {
                bRetVal = ItemDataRow.Table.Columns.Contains(sField);
            }
            return bRetVal;
        }

        #region Generate

        private bool GeneratePdfFiles()
        {
            // Loads the overview XML with field values, then picks the files by IsHomogenous: all
            // RETAINED gives a full retain PDF and an empty disposal PDF; any other single type,
            // which includes every list below Confirmed, gives a full disposal PDF and an empty
            // retain PDF; a mix gives both PDFs, each filtered by relation keys. Returns false
            // when the XML file is missing or a later step throws.
            bool bRetVal = false;

            // The counter placeholder is dropped from the progress text because these steps have
            // no item counts.
            string sMessage = Application.LoadString("GENERATING_DISPOSAL").Replace(" ({0}/{1})", "");

            this.onDestructionListProgressChange(70, sMessage);

            if (FillTableFromXml(OverviewItemsXml, true) < 0)
            {
                return false;
            }

            string sRecordStatus;
            bool bIsHomogenous = this.IsHomogenous(out sRecordStatus);

            this.onDestructionListProgressChange(75, sMessage);

            try
            {
                if(bIsHomogenous)
                {
                    if (string.Compare(sRecordStatus, "RETAINED") == 0)
                    {
                        // Null filter tables make CreatePdf include every row.
                        this.CreatePdf(RetainListPdf, RETAIN_TITLE, null, null);
                        this.onDestructionListProgressChange(95, sMessage);

                        this.CreateEmptyListPdfFile(DestructionListPdf, DISPOSAL_TITLE, DISPOSAL_EMPTY);
                    }
                    else
                    {
                        CreatePdf(DestructionListPdf, DISPOSAL_TITLE, null, null);
                        this.onDestructionListProgressChange(95, sMessage);
                        
                        this.CreateEmptyListPdfFile(RetainListPdf, RETAIN_TITLE, RETAIN_EMPTY);
                    }
                }
                else
                {
                    // Keys of the items under each relation type; the DataSet table names RETAIN
                    // and DISPOSE are used to read them back below.
                    string sSqlSelectRetained = string.Format("SELECT CHILD_KEY AS ITEM_KEY FROM ITEMREL WHERE PARENT_KEY = {0} AND RELTYPE_KEY = {1}",
                                               this.Application.DataConn.SqlEncode(this.ItemKey),
                                               "'RETAINED'");
                    string sSqlSelectSelected = string.Format("SELECT CHILD_KEY AS ITEM_KEY FROM ITEMREL WHERE PARENT_KEY = {0} AND RELTYPE_KEY = {1}",
                                               this.Application.DataConn.SqlEncode(this.ItemKey),
                                               "'SELECTED'");
                    DataSet ds = new DataSet();
                    this.onDestructionListProgressChange(80, sMessage);
                    Application.DataConn.SqlQuery(sSqlSelectRetained, ds, "RETAIN", Index.RL_Parent);
                    this.onDestructionListProgressChange(85, sMessage);
                    Application.DataConn.SqlQuery(sSqlSelectSelected, ds, "DISPOSE", Index.RL_Parent);
                    if (ds.Tables.Count > 0)
                    {
                        // Each PDF passes its own keys as filter and the other set as exclusion; a
                        // level 0 row in neither set follows bParentIncluded, which starts true,
                        // so it is printed in both.
                        CreatePdf(RetainListPdf, RETAIN_TITLE, ds.Tables["RETAIN"], ds.Tables["DISPOSE"]);
                        this.onDestructionListProgressChange(90, sMessage);
                        CreatePdf(DestructionListPdf, DISPOSAL_TITLE, ds.Tables["DISPOSE"], ds.Tables["RETAIN"]);
                        this.onDestructionListProgressChange(95, sMessage);
                    }
                }
                bRetVal = true;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }

            return bRetVal;
        }

        #endregion

        #region Destruction

        /// <summary>
        /// The process in which the confirmed list is processed towards items with their final destructionlist/selection status.
        /// </summary>
        /// <returns> Returns the number of successfully processed items. </returns>
        public int ConfirmListItems()
        {
            // Runs on the confirmed clone made by Confirm. Reads the overview XML without field
            // values, so column 2 is ITEMTYPE, and for each row archives the item, links it to
            // this list as SELECTED, audits and commits. Returns the number linked; on an
            // exception that count is negated, e.g. 5 done before a failure gives -5.
            int iRetVal = 0;

            try
            {
                FillTableFromXml(OverviewItemsXml,false);
                if (null != m_dtXml && m_dtXml.Rows.Count > 0)
                {
                    int iCount = 0;
                    int iNumberOfRows = m_dtXml.Rows.Count;
                    string sMessage = Application.LoadString("PROCESSING_DISPOSAL");

                    string sLastItemType = DornenoGlobal.ConvertNullAndTrim(m_dtXml.Rows[0]["ITEMTYPE"]);

                    // One handler object per item type is reused: only its ItemKey changes while
                    // consecutive rows keep the same type.
                    IGaltaNia ido = Application.GetItemOfType(sLastItemType);

                    foreach (DataRow row in m_dtXml.Rows)
                    {
                        iCount++;
                        // Percent of rows done: row 3 of 8 reports 3 * 100 / 8 = 37; sMessage
                        // receives the count and total as {0} and {1}.
                        onDestructionListProgressChange(iCount * FIELD_MINWIDTH / iNumberOfRows, string.Format(sMessage, iCount, iNumberOfRows));

                        string sItemType = DornenoGlobal.ConvertNullAndTrim(row["ITEMTYPE"]);

                        if (0 != string.Compare(sItemType, sLastItemType, true))
                        {
                            // A changed type outside the four listed ones skips the row.
                            if ("ADDRESS|CONTACT|DOCUMENT|FOLDER".IndexOf(sItemType) == -1) continue;

                            ido = Application.GetItemOfType(sItemType);
                            sLastItemType = sItemType;
                        }

                        if (null != ido)
                        {
                            ido.ItemKey = DornenoGlobal.ConvertNullAndTrim(row["ITEM_KEY"]);
                            // Check out and see to that item.
                            ido.Archive(true);
                            // this function commits too
                            ido.LinkItemByKey(this.ItemKey, "SELECTED", true, false); //relation of type other then archiving should be set with a commit
                            // Audit the change.
                            if (this.Application.Config.AuditEnabled(DornenoApp.App.AuditType.WorkOnAuditing))
                            {
                                this.Application.AuditRecord("ITEM", ido.ItemKey, DornenoApp.App.AuditType.WorkOnAuditing, "", Index.CN_ItemType, "<LinkedWithDisposalList>" + this.ListName + "</LinkedWithDisposalList>" + "\r\n<ListKey>" + this.ItemKey + "</ListKey>");
                            }
                            // Commit results.
                            ido.Commit();

                            // Each linked item key is recorded here whatever its type, and the
                            // documents under it via FOLDERDOC1 are collected once each for the
                            // document pass below.
                            this.lstSelectedFolders.Add(ido.ItemKey);
                            string[] itemKeys = ido.GetRelItemKeys("DOCUMENT", "FOLDERDOC1", true);
                            if (null != itemKeys && itemKeys.Length > 0)
                            {
                                foreach(string itemKey in itemKeys)
                                {
                                    if (!this.lstDocumentsLinkedWithFolder.Contains(itemKey))
                                    {
                                        this.lstDocumentsLinkedWithFolder.Add(itemKey);
                                    }
                                }
                            }
                            
                            iRetVal++;
                        }
                    }
                    // Archive mode: each collected document is linked as SELECTED where its
                    // folders allow it.
                    this.ProcessLinkedDocument(true, this.lstSelectedFolders, false);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                iRetVal *= -1;
            }

            return iRetVal;
        }

        /// <summary>
        /// Decides for each document in lstDocumentsLinkedWithFolder whether it follows the folders
        /// in lstFoldersInList. Modes: archive (bArchiveItem, link as SELECTED), retain (both flags
        /// false, relation becomes RETAINED) and destroy (bDestroyItem). In destroy mode every
        /// folder in lstFoldersInList is destroyed after the documents. An exception stops the pass
        /// and is only traced.
        /// </summary>
        private void ProcessLinkedDocument(bool bArchiveItem, List<string> lstFoldersInList, bool bDestroyItem)
        {
            try
            {
                IGaltaNia idiDocument = null;
                IGaltaNia idiFolder = null;

                foreach(string itemKey in this.lstDocumentsLinkedWithFolder)
                {
                    bool bRetVal = false;
                    idiDocument = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(itemKey, this.Application, "DOCUMENT");
                    if (null != idiDocument)
                    {
                        // For lists whose second item type is not FOLDER, each collected document
                        // is destroyed directly when bDestroyItem is set.
                        if (0 != string.Compare(this.ItemType2, "FOLDER", true))
                        {
                            if (bDestroyItem) idiDocument.DestroyItem();
                        }
                        else
                        {
                            // Folders holding the document through FOLDERDOC1; a document in no
                            // folder is left alone.
                            string[] keys = idiDocument.GetRelItemKeys("FOLDER", "FOLDERDOC1", false);
                            if (null != keys && keys.Length > 0)
                            {
                                // A document in exactly one folder that is on the list always
                                // follows it, in every mode.
                                if (1 == keys.Length && lstFoldersInList.Contains(keys[0]))
                                {
                                    bRetVal = true;
                                }
                                else
                                {
                                    // In retain mode a document in several folders is always moved
                                    // to RETAINED.
                                    if (!bArchiveItem && !bDestroyItem)
                                    {
                                        bRetVal = true;
                                    }
                                    else
                                    {
                                        // Archive mode: the document follows unless one of its
                                        // folders is outside the list and not archived. Destroy
                                        // mode (bArchiveItem false): any folder outside the list
                                        // blocks it. Folders that cannot be loaded do not block.
                                        bRetVal = true;
                                        foreach (string key in keys)
                                        {
                                            idiFolder = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(key, this.Application, "FOLDER");
                                            if (null != idiFolder)
                                            {
                                                if (!lstFoldersInList.Contains(key))
                                                {
                                                    if (!bArchiveItem || !idiFolder.IsArchived)
                                                    {
                                                        bRetVal = false;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                if (bDestroyItem && bRetVal)
                                {
                                    idiDocument.DestroyItem();
                                }
                                else if(bRetVal)
                                {
                                    string sHistoryMsg = "<LinkedWithDisposalList>" + this.ListName + "</LinkedWithDisposalList>" +
                                                         "\r\n<ListKey>" + this.ItemKey + "</ListKey>";
                                    // Archive mode links as SELECTED; otherwise ProcessItem only
                                    // retypes the existing relation to RETAINED.
                                    this.ProcessItem(idiDocument, bArchiveItem, bArchiveItem ? "SELECTED": "RETAINED", sHistoryMsg);
                                }
                            }
                        }
                    }
                }
                // Folders are destroyed after the document pass, so the folder relations read
                // above are still in place while documents are checked.
                if (bDestroyItem)
                {
                    foreach (string itemKey in lstFoldersInList)
                    {
                        idiFolder = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(itemKey, this.Application, "FOLDER");
                        if (null != idiFolder)
                        {
                            idiFolder.DestroyItem();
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
        /// Sets the archive flag first, then the relation to this list: created with sOperation
        /// when archiving, retyped otherwise. Audit and Commit follow; an exception is traced so
        /// the caller's loop goes on with the next document.
        /// </summary>
        private void ProcessItem(IGaltaNia di, bool bArchive, string sOperation, string sHistoryMsg)
        {
            try
            {
                // Check out and see to that item.
                di.Archive(bArchive);
                if (bArchive)
                {
                    di.LinkItemByKey(this.ItemKey, sOperation, true, false);
                }
                else
                {
                    di.UpdateRelType(this.ItemKey, sOperation, true);
                }
                // Audit the change.
                if (this.Application.Config.AuditEnabled(DornenoApp.App.AuditType.WorkOnAuditing))
                {
                    this.Application.AuditRecord("ITEM", di.ItemKey, DornenoApp.App.AuditType.WorkOnAuditing, "", Index.CN_ItemType, sHistoryMsg);
                }
                // Commit results.
                di.Commit();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }


        #endregion

        #region Generate pdf

        /// <summary>
        /// Writes one PDF from m_dtXml starting at row 0 and level 0, so m_dtXml must already hold
        /// the field-value load of FillTableFromXml. Null filter tables include every row. The
        /// document is closed in finally even when building the table fails, and false reports the
        /// failure.
        /// </summary>
        private bool CreatePdf(string sOutputPath, string sTitleID, DataTable dtFilterKeys, DataTable dtOtherKeys)
        {
            bool bRetVal = false;
            Document doc = null;
            try
            {
                OpenPdf(sOutputPath, sTitleID, out doc);
                int iCountRow = 0;
                PdfPTable pdfTable = DataTableToPdf(m_dtXml, 0, ref iCountRow, ref dtFilterKeys, ref dtOtherKeys, true);
                doc.Add(pdfTable);
                bRetVal = true;
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            finally
            {
                if (doc != null && doc.IsOpen())
                {
                    doc.Close();
                }
            }
            return bRetVal;
        }

        #endregion
        
        /// <summary>
        /// Writes a PDF holding only the title heading and the resource text of sMessageId; a null
        /// or empty path, such as RetainListPdf below Confirmed, returns false without a file.
        /// </summary>
        private bool CreateEmptyListPdfFile(string sFileName, string sTitleID, string sMessageId)
        {
            bool bRetVal = false;
            if (null == sFileName || sFileName.Length == 0)
            {
                return false;
            }
            Document doc = null;
            try
            {
                OpenPdf(sFileName, sTitleID, out doc);
                string sMessage = Application.LoadString(sMessageId);
                Font fonts = FontFactory.GetFont(BaseFont.HELVETICA_BOLD, 10);
                doc.Add(new Paragraph(sMessage, fonts));
                bRetVal = true;
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            finally
            {
                if (doc != null && doc.IsOpen())
                {
                    doc.Close();
                }
            }
            return bRetVal;
        }

        /// <summary>
        /// FileMode.Create replaces any existing file. The title is the resource text of sTitleID,
        /// plus " - " and ListName when a name is set; it goes into the metadata and as a 20-point
        /// bold first line. Pages are A4 landscape. The caller owns doc and closes it to finish the
        /// file.
        /// </summary>
        private void OpenPdf(string sFileName, string sTitleID, out Document doc)
        {
            doc = new Document();
            PdfWriter.GetInstance(doc, new FileStream(sFileName, FileMode.Create));
            string sTitle = Application.LoadString(sTitleID);
            if (ListName.Length > 0)
            {
                sTitle += " - " + ListName;
            }
            doc.AddTitle(sTitle);
            doc.AddAuthor("Dorneno Document");
            doc.SetPageSize(iTextSharp.text.PageSize.A4.Rotate());
            doc.Open();
            iTextSharp.text.Font fontH1 = FontFactory.GetFont(BaseFont.HELVETICA_BOLD, 20);
            doc.Add(new Phrase(sTitle, fontH1));
        }

        #region File parsing

        /// <summary>
        /// Fills m_dtXml with data of the Disposal list
        /// </summary>
        /// <param name="sXmlFile">xml file name that contains destruction list data</param>
        /// <param name="bAddItemFields">if true the function should add all item fields, ITEMTYPE will not added</param>
        /// <returns> -2 if File does not exists, otherwise the number of columns found</returns>
        private int FillTableFromXml(string sXmlFile, bool bAddItemFields)
        {
            // Returns -2 for a missing file, otherwise iMaxCol, which only grows in the
            // field-value load, so a load without fields returns 0.
            if (!DornenoFso.FileExists(sXmlFile))
            {
                return -2;
            }
            // The table object is reused between loads, so rows and columns of the previous load
            // are dropped first.
            if (null != m_dtXml)
            {
                m_dtXml.Rows.Clear();
                m_dtXml.Columns.Clear();
            }
            else
            {
                m_dtXml = new DataTable();
            }
            int iMaxCol = 0;
            m_dtXml.Columns.Add("LEVEL");
            m_dtXml.Columns.Add("ITEM_KEY");

            // Without field values, column 2 is created as ITEMTYPE and AddLevel fills it with
            // each row's level type; with field values, columns from index 2 on hold the fields.
            if (!bAddItemFields)
            {
                m_dtXml.Columns.Add("ITEMTYPE");
            }

            XmlReaderSettings xrSetting = new XmlReaderSettings();
            xrSetting.IgnoreWhitespace = true;
            // CloseInput makes xrData.Close also close the FileStream opened for it.
            xrSetting.CloseInput = true;
            XmlReader xrData = XmlReader.Create(File.OpenRead(sXmlFile), xrSetting);
            // Starts at the first ITEM; level 0 rows take SelectionType as their type.
            xrData.ReadToDescendant("ITEM");

            AddLevel(0, this.SelectionType, ref iMaxCol, xrData, bAddItemFields);

            xrData.Close();

            return iMaxCol;

        }

        /// <summary>
        /// Reads one ITEMS level with a forward-only reader and recurses for nested ITEMS,
        /// producing rows depth-first with each parent before its children. An ITEM starts a row
        /// (level, KEY attribute, maybe type) and sets the column counter to 2; each field element
        /// moves it on by one and its text lands at counter - 1. A row is added when its nested
        /// ITEMS start, or at its end tag when it has none. Returns at the end tag of its own
        /// ITEMS.
        /// </summary>
        private void AddLevel(int iLevel, string sType, ref int iMaxCols, XmlReader xr, bool bAddItemFields)
        {
            // Column counter of the current item: 2 after ITEM, 3 for its first field (table index
            // 2), and so on.
            int iCurMaxCol = 0;
            int iColWidth = -1;
            string sColumnLabel = string.Empty;

            DataRow newRow = null;
            // Marks that the current row was already added when its nested ITEMS started, so its
            // end tag does not add it a second time.
            bool bReadTo = false;
            // Set once the current field element produced a value, so its end tag does not add an
            // empty one.
            bool bValueOrIgnored = false;

            while (!xr.EOF)
            {

                switch (xr.NodeType)
                {
                    case XmlNodeType.Element:
                        bValueOrIgnored = false;
                        // A nested ITEMS commits the parent row now, before the child rows the
                        // recursion adds, which keeps the parent-before-children order.
                        if (xr.LocalName == "ITEMS")
                        {
                            m_dtXml.Rows.Add(newRow);
                            bReadTo = true;

                        }

                        #region ITEM_KEY or PARENT_KEY
                        // The key travels in the KEY attribute; these child elements are dropped
                        // so they take no column.
                        if (xr.LocalName == "ITEM_KEY" || xr.LocalName == "PARENT_KEY")
                        {
                            xr.Skip();
                            break;
                        }
                        #endregion

                        #region Empty element
                        if (xr.IsEmptyElement)
                        {
                            // An empty field still takes a column slot so later fields keep their
                            // positions; an empty ITEMS takes none.
                            if (xr.LocalName != "ITEMS") iCurMaxCol++;
                            xr.Skip();
                            break;
                        }
                        #endregion


                        #region Next level
                        if (xr.LocalName == "ITEMS")
                        {
                            string sItemType = "";

                            if (xr.MoveToAttribute("TYPE"))
                            {
                                sItemType = xr.Value;
                            }

                            // ReadStartElement moves past the ITEMS start tag so the recursive
                            // call begins at its first child; the child type comes from the TYPE
                            // attribute and is empty when that is missing.
                            xr.ReadStartElement();
                            AddLevel(iLevel + 1, sItemType, ref iMaxCols, xr, bAddItemFields);
                            break;
                        }
                        #endregion

                        #region
                        if (xr.LocalName != "ITEM") //this means an element is about to be followed by a text
                        {
                            iColWidth = -1;
                            sColumnLabel = string.Empty;
                            try
                            {
                                // Looks up width and label by level type, level number and
                                // upper-cased element name, e.g. /QUERIES/ITEM[@ITEMTYPE='FOLDER'
                                // and @LEVEL='0']/NAME/@WIDTH. A missing entry leaves width -1 and
                                // an empty label; a width that does not parse is traced, leaving
                                // -1 and skipping the label lookup.
                                XmlNode xn = LayoutXmlDom.SelectSingleNode(string.Format("/QUERIES/ITEM[@ITEMTYPE='{0}' and @LEVEL='{1}']/{2}/@WIDTH", sType, iLevel, xr.LocalName.ToUpper()));
                                if (xn != null)
                                {
                                    iColWidth = Int32.Parse(xn.Value);
                                }
                                xn = LayoutXmlDom.SelectSingleNode(string.Format("/QUERIES/ITEM[@ITEMTYPE='{0}' and @LEVEL='{1}']/{2}/@LABEL", sType, iLevel, xr.LocalName.ToUpper()));
                                if (xn != null)
                                {
                                    sColumnLabel = xn.Value;
                                }
                            }
                            catch (Exception e)
                            {
                                Trace.WriteLine(e);
                            }
                            iCurMaxCol++;
                        }
                        else //this is an item element
                        {
                            // The new row is not in the table until an ITEMS start or this item's
                            // end tag adds it.
                            newRow = m_dtXml.NewRow();
                            newRow[0] = iLevel;
                            if (xr.MoveToAttribute("KEY"))
                            {
                                newRow[1] = xr.Value;
                            }

                            if (!bAddItemFields)
                            {
                                // Only when column 2 was created as ITEMTYPE, that is in the load
                                // without field values.
                                newRow[2] = sType;
                            }

                            iCurMaxCol = 2;
                        }
                        #endregion

                        #region element related
                        // Moves past the start tag so the next node is the element's text or its
                        // first child.
                        xr.ReadStartElement();

                        #endregion
                        break;
                    // Field text is stored only in the field-value load; the other load skips it.
                    case XmlNodeType.Text: //this should always follow an element
                        if (bAddItemFields)
                        {
                            AddValueToDataRow(xr.Value, iCurMaxCol, iColWidth, sColumnLabel, newRow);
                            bValueOrIgnored = true;
                        }
                        xr.Skip();
                        break;
                    case XmlNodeType.EndElement:
                        if (xr.LocalName == "ITEM")
                        {
                            //Done for each item because the lowest level has the most columns
                            if (bAddItemFields && iCurMaxCol > iMaxCols)
                            {
                                iMaxCols = iCurMaxCol;
                                // Columns are added so every later row fits; AddValueToDataRow
                                // also grows the table as values arrive.
                                while (m_dtXml.Columns.Count < iMaxCols)
                                {
                                    m_dtXml.Columns.Add();
                                }
                            }
                            iCurMaxCol = 0;
                            if (!bReadTo)
                            {
                                m_dtXml.Rows.Add(newRow);
                            }
                            bReadTo = false;

                            // Moves to the next sibling ITEM; when there is none the reader stops
                            // on the parent's end tag, which the ITEMS branch then handles.
                            xr.ReadToNextSibling("ITEM");

                        }
                        else if (xr.LocalName == "ITEMS")
                        {
                            // Consumes this level's ITEMS end tag and returns to the caller's
                            // loop, which goes on with the parent item's remaining content.
                            xr.ReadEndElement();
                            return;
                        }
                        else
                        {
                            //Add empty value for cases where no textual value is present (currently this only happens with nested items)

                            if (!bValueOrIgnored && iCurMaxCol > 0 && !string.IsNullOrEmpty(sColumnLabel))
                            {
                                // Only fields with a layout label get an empty cell, so their
                                // label still reaches the header row.
                                AddValueToDataRow(string.Empty, iCurMaxCol, iColWidth, sColumnLabel, newRow);
                            }

                            xr.ReadEndElement();

                        }
                        break;
                    default:
                        // Other node kinds, such as comments or declarations, are skipped.
                        xr.Skip();
                        break;
                }
            }
        }
        /// <summary>
        /// Stores a field as value, optional width and label joined by the 0x02 character: value
        /// A12, width 200, label Box gives A12, 0x02, 200, 0x02, Box; without a width only A12,
        /// 0x02, Box. DataTableToPdf reads the second part as width, ExtractValue takes the first
        /// part and ExtractColumnLabel the last. Missing columns are added first so index iCurMax -
        /// 1 exists.
        /// </summary>
        private void AddValueToDataRow(string sValue, int iCurMax, int iColWidth, string sColumnLabel, DataRow dr)
        {
            while (m_dtXml.Columns.Count < iCurMax)
            {
                m_dtXml.Columns.Add();
            }
            if (iColWidth != -1)
            {
                sValue += "\x02" + iColWidth.ToString();
            }
            sValue += "\x02" + sColumnLabel;
            dr[iCurMax - 1] = sValue;
        }
        #endregion

        /// <summary>
        /// Puts the DataTable content into a Pdftable that fits the PdfDocument
        /// </summary>
        /// <param name="dtData">The DataTable that contains the data</param>
        /// <param name="iLevel">The level of the items that are written to this table, deeper levels become nested tables</param>
        /// <returns></returns>
        private PdfPTable DataTableToPdf(DataTable dtData, int iLevel, ref int iRow, ref DataTable dtFilterKeys, ref DataTable dtOtherKeys, bool bParentIncluded)
        {
            // Builds one table for the rows at iLevel starting at iRow, recursing into deeper rows
            // as nested tables; on return iRow points at the last row consumed so the caller
            // resumes right after it. The first two table columns, LEVEL and ITEM_KEY, are not
            // printed.
            Font font = GetFontStyle(iLevel, "BODYFONT");

            PdfPTable pdfTable = new PdfPTable(dtData.Columns.Count - 2);

            // Set no borders for the cell outlines.

            pdfTable.DefaultCell.Border = Rectangle.NO_BORDER;

            // Don't allow lines in the middle of the text.

            pdfTable.SplitLate = false;
            //Dynamic setting of columnwidths
            int[] AColWidth = new int[dtData.Columns.Count - 2];
            int iTotalWidth = 0;
            int iCol = 0;
            
            bool bTablePartOfSelectedItem = bParentIncluded;
            

            // Widths come from the encoded values of the first row of this level; a cell without a
            // width part fails to parse and is traced, leaving 0 for that column.
            for (iCol = 2; iCol < dtData.Columns.Count;iCol++)
            {
                try
                {
                    string sValue = DornenoGlobal.ConvertNullAndTrim(dtData.Rows[iRow][iCol]);
                    if (sValue.IndexOf('\x02') != -1)
                    {
                        string[] sSplit = sValue.Split('\x02');
                        AColWidth[iCol - 2] = int.Parse(sSplit[1]);
                        iTotalWidth += AColWidth[iCol - 2];
                    }
                }
                catch (Exception e)
                {
                    Trace.Write(e);
                }
            }
            if (iTotalWidth > 0)
            {
                for (iCol = 0; iCol < AColWidth.Length; iCol++)
                {
                    if (AColWidth[iCol] > 0)
                    {
                        // Scaled to a share of 100, then raised to at least FIELD_MINWIDTH: widths
                        // 300 and 700 (total 1000) give 30 and 70, and both become 100. SetWidths
                        // treats the array as relative widths.
                        AColWidth[iCol] = AColWidth[iCol] * FIELD_MINWIDTH / iTotalWidth;
                        if (AColWidth[iCol] < FIELD_MINWIDTH)
                        {
                            AColWidth[iCol] = FIELD_MINWIDTH;
                        }
                    }
                }
                pdfTable.SetWidths(AColWidth);
            }
            // Labels also come from row iRow, so the first row of a level defines both widths and
            // header labels of its table.
            WriteColumnHeaderRow(dtData, iLevel, iRow, pdfTable);

            for (iCol = iRow; iCol < dtData.Rows.Count; iCol++)
            {
                int iDataLevel = DornenoGlobal.ConvertNullToInt32(dtData.Rows[iCol]["LEVEL"]);

                // A row above this level belongs to the parent's loop, which continues from there.
                if (iDataLevel < iLevel)
                {
                    break;
                }

                bool bIncludeItem = false;

                // Filtering applies only to rows at this level and only when filter tables are
                // given: a key in dtFilterKeys is included, one in dtOtherKeys excluded, any other
                // inherits bParentIncluded. The decision is kept in bTablePartOfSelectedItem and
                // passed to that item's nested table.
                if (dtFilterKeys != null && iDataLevel == iLevel)
                {
                    string sItemKey = DornenoGlobal.ConvertNullAndTrim(dtData.Rows[iCol]["ITEM_KEY"]);
                    if (dtFilterKeys.Select("ITEM_KEY = " + Application.DataConn.SqlEncode(sItemKey)).Length > 0)
                    {
                        bIncludeItem = true;
                    }
                    else if (dtOtherKeys.Select("ITEM_KEY = " + Application.DataConn.SqlEncode(sItemKey)).Length > 0)
                    {
                        bIncludeItem = false;
                    }
                    else
                    {
                        bIncludeItem = bParentIncluded;
                    }
                    bTablePartOfSelectedItem = bIncludeItem;
                }
                else
                {
                    // Deeper rows pass here; the recursive call applies the filter at their own
                    // level.
                    bIncludeItem = true;
                }

                if (bIncludeItem)
                {
                    if (iDataLevel > iLevel) //level below
                    {
                        // An empty first cell indents the nested table, which spans the remaining
                        // columns; Colspan goes back to 1 afterwards for normal cells.
                        pdfTable.AddCell(pdfTable.DefaultCell);
                        pdfTable.DefaultCell.Colspan = pdfTable.NumberOfColumns - 1;

                        // iCol goes in by ref and comes back at the nested table's last row, so
                        // the loop's increment continues after it.
                        PdfPTable pdfInnerTable = DataTableToPdf(dtData, iDataLevel, ref iCol, ref dtFilterKeys, ref dtOtherKeys, bTablePartOfSelectedItem);
                        pdfTable.AddCell(pdfInnerTable);

                        pdfTable.DefaultCell.Colspan = 1;
                    }
                    else
                    {
                        // Prints every field column, value part only.
                        for (int iSubscript = 2; iSubscript < dtData.Columns.Count; iSubscript++)
                        {
                            string sValue = DornenoGlobal.ConvertNullAndTrim(dtData.Rows[iCol][iSubscript]);
                            ExtractValue(ref sValue);
                            pdfTable.AddCell(new Phrase(sValue, font));
                        }
                    }
                }

            }
            // Points at the last row used; the caller's loop increments past it.
            iRow = iCol - 1;
            return pdfTable;
        }

        /// <summary>
        /// Starts from Helvetica 9 and overrides it with NAME, SIZE, BOLD and ITALIC of the first
        /// layout ITEM at this level, whatever its type. A missing entry keeps the defaults; a
        /// malformed one throws inside the try and the font as built so far is returned.
        /// </summary>
        private Font GetFontStyle(int iLevel, string sFontType)
        {
            Font fontResult = FontFactory.GetFont(BaseFont.HELVETICA, 9f);
            try
            {
                // E.g. level 1 with HEADERFONT queries /QUERIES/ITEM[@LEVEL='1']/HEADERFONT.
                XmlNode xnFont = LayoutXmlDom.SelectSingleNode(string.Format("/QUERIES/ITEM[@LEVEL='{0}']/{1}", iLevel, sFontType));
                string sFontName = BaseFont.HELVETICA;
                string sFontSize = "9";
                bool bItalic = false, bBold = false;
                if (xnFont != null)
                {
                    sFontName = xnFont.Attributes["NAME"].Value;
                    sFontSize = xnFont.Attributes["SIZE"].Value;
                    bBold = DornenoGlobal.ConvertNullToBool(xnFont.Attributes["BOLD"].Value);
                    bItalic = DornenoGlobal.ConvertNullToBool(xnFont.Attributes["ITALIC"].Value);
                }
                fontResult.SetFamily(sFontName);
                fontResult.Size = float.Parse(sFontSize);
                if (bBold)
                {
                    fontResult.SetStyle(Font.BOLD);
                }
                if (bItalic)
                {
                    fontResult.SetStyle(Font.ITALIC);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return fontResult;
        }

        /// <summary>
        /// Adds one header cell per printed column with the label part of row iRow's values in the
        /// level's HEADERFONT; a cell never filled stays empty.
        /// </summary>
        private void WriteColumnHeaderRow(DataTable dtData, int iLevel, int iRow, PdfPTable pdfTable)
        {
            try
            {
                Font font = GetFontStyle(iLevel, "HEADERFONT");

                for (int iSubscript = 2; iSubscript < dtData.Columns.Count; iSubscript++)
                {
                    string sValue = DornenoGlobal.ConvertNullAndTrim(dtData.Rows[iRow][iSubscript]);
                    ExtractColumnLabel(ref sValue);

                    pdfTable.AddCell(new Phrase(sValue, font));
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }
        /// <summary>
        /// Keeps the text after the last 0x02, the label; a value without separator is left as it
        /// is.
        /// </summary>
        private void ExtractColumnLabel(ref string sValue)
        {
            try
            {
                if (sValue.IndexOf('\x02') != -1)
                {
                    string[] sSplit = sValue.Split('\x02');
                    sValue = sSplit[sSplit.Length - 1];
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
        }
        /// <summary>
        /// Keeps the text before the first 0x02, the field value.
        /// </summary>
        private void ExtractValue(ref string sValue)
        {
            try
            {
                if (sValue.IndexOf('\x02') != -1)
                {
                    sValue = sValue.Split('\x02')[0];
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
        }

        #region SaveToItem
        
        /// <summary>
        /// Save to Idecos object
        /// </summary>
        private void SaveToItemDataRow()
        {
            // Pushes every cached property into its column; reading each property first loads it
            // from the row if it is not cached. A missing column throws, the remaining writes are
            // skipped, and the error is only traced.
            try
            {
                ItemDataRow["TEXT1"] = this.ListName;
                ItemDataRow["ITEMTYPE_KEY2"] = this.SelectionType;
                ItemDataRow["NUM1"] = this.Status;
                ItemDataRow["NUM2"] = this.ApproveMethod;
                ItemDataRow["TEXT2"] = this.ApprovedBy;
                ItemDataRow["DATE1"] = this.DestructionDate;
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
        }

        /// <summary>
        /// Row columns first, then the memo with list attributes plus report layout and query from
        /// ToXml, then a single Commit. Returns false when any of these throws.
        /// </summary>
        public bool SaveToItem()
        {
            try
            {
                SaveToItemDataRow();

                //Configuration of disposal list is stored in memo field of the idecos object
                XmlDocument xd = this.ToXml();
                Memo = xd.OuterXml;

                Commit();
                return true;
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return false;
        }

        private XmlDocument ToXml()
        {
            // Root DornenoReport carries the list properties as attributes, followed by
            // Report.Layout and Report.Query serialized into the same root; Report is created
            // empty on first use if none was set.
            XmlDocument xd = new XmlDocument();
            XmlNode xnReport = xd.CreateElement("DornenoReport");
            xnReport.Attributes.Append(DornenoGlobal.CreateAttribute(ref xd, "ListName", this.ListName));
            xnReport.Attributes.Append(DornenoGlobal.CreateAttribute(ref xd, "SelectionType", this.SelectionType));
            xnReport.Attributes.Append(DornenoGlobal.CreateAttribute(ref xd, "Status", this.Status));
            xnReport.Attributes.Append(DornenoGlobal.CreateAttribute(ref xd, "ApproveMethod", this.ApproveMethod));
            xnReport.Attributes.Append(DornenoGlobal.CreateAttribute(ref xd, "ApprovedBy", this.ApprovedBy));
            xnReport.Attributes.Append(DornenoGlobal.CreateAttribute(ref xd, "DestructionDate", this.DestructionDate));
            Report.Layout.ToXml(ref xd, ref xnReport);
            Report.Query.ToXml(ref xd, ref xnReport);
            xd.AppendChild(xnReport);
            return xd;
        }
        #endregion

        public void SetStatus(int iValue)
        {
            // Goes through the Status setter, so NUM1 is updated too when that column exists.
            this.Status = (GaltaNia.ListStatus) iValue;
        }

        public bool IsListAuthenticated()
        {
            // Approved and UserName need at least two names in ApprovedBy: first|second splits
            // into 2 parts and passes, a single name fails. DigitalSignature passes on any
            // non-empty value, which LinkScans sets. Every other method fails.
            bool bRetVal = false;
            switch (this.ApproveMethod)
            {
                case GaltaNia.ApprovalMethod.Approved:
                case GaltaNia.ApprovalMethod.UserName:
                    try
                    {
                        if (this.ApprovedBy.Split('|').Length >= 2)
                        {
                            bRetVal = true;
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(e);
                    }
                    break;
                case GaltaNia.ApprovalMethod.DigitalSignature:
                    bRetVal = this.ApprovedBy.Length > 0;
                    break;
                default:
                    bRetVal = false;
                    break;
            }
            return bRetVal;
        }

        public int AuthenticateList(string sUserName, GaltaNia.ApprovalMethod currentApprovalMethod)
        {
            // Returns 1 when the name was added and committed, 0 when it was already an approver,
            // and -1 for an empty name or an error.
            string sApprovedBy = string.Empty;
            bool bCommit = false;
            int iReturnCode = -1;

            try
            {

                // Switching methods discards the names collected under the old one.
                if (currentApprovalMethod != this.ApproveMethod)
                {
                    this.ApprovedBy = string.Empty;
                    this.ApproveMethod = currentApprovalMethod;
                }
                sApprovedBy = this.ApprovedBy;

                sUserName = DornenoGlobal.ConvertNullAndTrim(sUserName);

                if (currentApprovalMethod == GaltaNia.ApprovalMethod.UserName)
                {
                    DornenoUser du = this.Application.User;
                    if (null == du || du.UserName != sUserName)
                    {
                        du = new DornenoUser(this.Application, sUserName);
                    }

                    // For UserName approval the user's full name is stored, not the login name. A
                    // different login is resolved through a new DornenoUser.
                    sUserName = du.FullName;
                }

                if (sUserName.Length > 0)
                {
                    if (sApprovedBy.Length <= 0)
                    {
                        this.ApprovedBy = sUserName;
                        bCommit = true;
                    }
                    else
                    {
                        // Case-insensitive whole-name match: with A|B stored the check searches
                        // |A|B| for |B|, so b is found while AB is not.
                        sApprovedBy = "|" + sApprovedBy.ToUpper() + "|";
                        if (sApprovedBy.IndexOf("|" + sUserName.ToUpper() + "|") < 0)
                        {
                            this.ApprovedBy += "|" + sUserName;
                            bCommit = true;
                        }
                        else
                        {
                            iReturnCode = 0;
                        }
                    }
                    if (bCommit)
                    {
                        // Status moves to Authenticated once IsListAuthenticated accepts the list,
                        // e.g. when the second name arrives.
                        if (this.Status != GaltaNia.ListStatus.Authenticated)
                        {
                            if (this.IsListAuthenticated())
                            {
                                this.SetStatus((int)GaltaNia.ListStatus.Authenticated);
                            }
                        }
                        // Cached properties are pushed to the row before Commit so the new names
                        // and status are saved.
                        this.SaveToItemDataRow();
                        Commit();
                        iReturnCode = 1;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return iReturnCode;
        }

        public string CopyDestructionList()
        {
            // Copies row and memo into a new list without the generated files and with a numbered
            // name; returns the new key, or empty on failure.
            string sDlKey = string.Empty;
            try
            {
                OGaltaNiaDestructionList idiClone = this.Clone(false);
                idiClone.Application = this.Application;
                idiClone.ItemDataRow["TEXT1"] = GetDestructionListName();
                idiClone.Commit();
                sDlKey = idiClone.ItemKey;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sDlKey;
        }

        private string GetDestructionListName()
        {
            // Counts lists under DESTRUCTIONLISTS with NUM1 = 0 whose name starts with the base
            // name and appends the count as two digits: with a COPY text of Copy and 1 match, List
            // becomes List (Copy) 01. No match keeps the base name.
            int iNumber = 0;
            string sItemName = this.GetDestructionListNameToBeCopied();
            try
            {
                string sQuery = "SELECT COUNT(ITEM_KEY) AS COPIED " +
                                "FROM ITEM WHERE IT_PARENT_KEY ='DESTRUCTIONLISTS' AND ITEMTYPE_KEY='DESTRUCTIONLIST' " +
                                "AND NUM1=0 AND TEXT1 LIKE " + Application.DataConn.SqlEncode(sItemName + "%");
                iNumber = Application.DataConn.SqlFirstNum(sQuery, Index.IT_ArchiveFolders);

                if (iNumber > 0)
                {
                    sItemName += " (" + Application.LoadString("COPY") + ") " + iNumber.ToString("00");
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }

            return sItemName;
        }

        private string GetDestructionListNameToBeCopied()
        {
            // Strips an earlier copy suffix so copies of copies are numbered from the base name.
            // The suffix length is the " (COPY)" text plus 3 for " NN": with Copy that is 7 + 3 =
            // 10, so List (Copy) 02 loses its last 10 characters and becomes List. Names not
            // longer than the suffix are kept.
            string sName = string.Empty;

            try
            {
                sName = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT1"]);

                string sCopy = " (" + Application.LoadString("COPY") + ")";

                int iLength = sCopy.Length + 3;
                if (sName.Length > iLength)
                {
                    if (sName.Substring(sName.Length - iLength).IndexOf(sCopy) > -1)
                    {
                        sName = sName.Substring(0, sName.Length - iLength);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sName;
        }

        /// <summary>
        /// Make a copy of the destruction list, optional the files must be copied also. 
        /// </summary>
        /// <param name="bIncludeFiles">True if the files must be copied otherwise false</param>
        /// <returns>The copy, or null if it could not be created.</returns>
        private OGaltaNiaDestructionList Clone(bool bIncludeFiles)
        {
            // Creates a DESTRUCTIONLIST item under DESTRUCTIONLISTS and copies fields, second item
            // type and memo; with bIncludeFiles it also copies each existing PDF and XML file to
            // the clone's own key-based path. Returns null if creation fails, or the partly set up
            // clone if a later step throws.
            OGaltaNiaDestructionList idiClone = null;
            try
            {
                idiClone = (OGaltaNiaDestructionList)this.Application.Item.CreateItem("DESTRUCTIONLISTS", "DESTRUCTIONLIST");
                idiClone.CopyFieldsFromSource(this);

                idiClone.ItemDataRow["ITEMTYPE_KEY2"] = this.ItemType2;

                idiClone.Memo = Memo;

                if (bIncludeFiles)
                {
                    if (DornenoFSO.FileExists(this.DestructionListPdf))
                    {
                        DornenoFSO.CopyFile(this.DestructionListPdf, idiClone.DestructionListPdf);
                    }

                    if (DornenoFSO.FileExists(this.OverviewItemsXml))
                    {
                        DornenoFSO.CopyFile(this.OverviewItemsXml, idiClone.OverviewItemsXml);
                    }
                    
                    if (DornenoFSO.FileExists(this.RetainListPdf))
                    {
                        DornenoFSO.CopyFile(this.RetainListPdf, idiClone.RetainListPdf);
                    }

                    if (DornenoFSO.FileExists(this.LayoutXml))
                    {
                        DornenoFSO.CopyFile(this.LayoutXml, idiClone.LayoutXml);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return idiClone;
        }

        public string Confirm()
        {
            // A clone with all files is made Confirmed, timestamped, renamed and committed, and
            // its items are then linked as SELECTED by ConfirmListItems; this list keeps its own
            // status. Progress of the clone is forwarded to this list's listeners. Returns the
            // clone's key, or empty on error.
            string sFieldValue = string.Empty;
            try
            {
                OGaltaNiaDestructionList idiConfirm = this.Clone(true);
                idiConfirm.ItemDataRow["NUM1"] = (int)GaltaNia.ListStatus.Confirmed;
                idiConfirm.ItemDataRow["ITEM_TIMESTAMP"] = DornenoGlobal.TimestampString();
                idiConfirm.ItemDataRow["TEXT1"] = GetConfirmListName();
                // The clone is stored before its items are linked to its key.
                idiConfirm.Commit();
                // Subscribed before ConfirmListItems, which is where the clone raises progress.
                idiConfirm.onDestructionListProgressChange += new GaltaNia.DestructionListProgressChange(OnCloneProgress);

                idiConfirm.ConfirmListItems();

                sFieldValue = idiConfirm.ItemKey;

                // Runs after the clone has its own copies; removes this list's PDF, XML and layout
                // files.
                this.RemoveDestructionListFiles();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sFieldValue;
            
        }

        private void OnCloneProgress(int iProgress, string sStatus)
        {
            this.onDestructionListProgressChange(iProgress, sStatus);
        }

        private string GetConfirmListName()
        {
            // Counts lists with NUM1 between 1 and 99 whose name starts with this name and appends
            // the count in brackets: two earlier confirmed List items give List [2]. No match
            // keeps the name.
            string sResult = string.Empty;

            try
            {
                string sItemName = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT1"]);


                string sQuery = "SELECT COUNT(ITEM_KEY) AS CONFIRM " +
                                "FROM ITEM WHERE IT_PARENT_KEY ='DESTRUCTIONLISTS' AND ITEMTYPE_KEY='DESTRUCTIONLIST' " +
                                "AND (NUM1 > 0 AND NUM1 < 100) AND TEXT1 LIKE " + Application.DataConn.SqlEncode(sItemName + "%");
                int iNumber = Application.DataConn.SqlFirstNum(sQuery, Index.IT_ArchiveFolders);
                sResult = sItemName;
                if (iNumber > 0)
                {
                    sResult += " [" + iNumber.ToString() + "]";
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sResult;
        }

        /// <summary>
        ///Approving the disposal list which allows executing it.
        /// </summary>
        /// <returns></returns>
        public bool Approve()
        {
            // Writes Authenticated and a fresh timestamp straight into the row rather than through
            // Status, then commits; returns false when the row has no NUM1 column or something
            // throws.
            bool bRetVal = false;

            try
            {
                if (CheckDataRow("NUM1"))
                {
                    ItemDataRow["NUM1"] = (int)GaltaNia.ListStatus.Authenticated;
                    ItemDataRow["ITEM_TIMESTAMP"] = DornenoGlobal.TimestampString();
                    Commit();
                    bRetVal = true;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return bRetVal;
        }

        /// <summary>
        /// Disposal list items are updates with a new status (selection or retain)
        /// </summary>
        /// <param name="sItemKeys">the itemkeys of the items how are selected or retained for destruction</param>
        /// <param name="sNewStatus">the status that applies for this selection of items</param>
        public void UpdateDestructionList(string sItemKeys, string sNewStatus)
        {
            // Moves a set of items to SELECTED (archived) or to another status (not archived) on
            // this list, one commit per item, then applies the same choice to the documents inside
            // them through ProcessLinkedDocument. Afterwards the saved filter is cleared and the
            // timestamp set. sNewStatus is compared case-insensitively with SELECTED and stored as
            // given.
            IGaltaNia igaltaNia = null;
            string sLastItemType = string.Empty;
            string[] arrayItemKeys = null;
            bool bSelected = false;
            string sHistoryMsg = string.Empty;
            // Cleared so items of an earlier call on this object are not processed again.
            lstSelectedFolders.Clear();
            lstDocumentsLinkedWithFolder.Clear();
            this.lstRetainedFolders.Clear();
            try
            {
                if (sItemKeys.Length > 0)
                {
                    bSelected = 0 == string.Compare(sNewStatus, "SELECTED", true);
                    if (bSelected)
                    {
                        sHistoryMsg = "<LinkedWithDisposalList>" + this.ListName + "</LinkedWithDisposalList>" +
                                                         "\r\n<ListKey>" + this.ItemKey + "</ListKey>";
                    }
                    else
                    {
                         sHistoryMsg = "<UnLinkedWithDisposalList>" + this.ListName + "</UnLinkedWithDisposalList>" +
                                                         "\r\n<ListKey>" + this.ItemKey + "</ListKey>";
                    }
                        
                    

                    // Keys are pipe-separated with optional outer pipes: |K1|K2| gives K1 and K2;
                    // empty parts are skipped.
                    arrayItemKeys = sItemKeys.Trim('|').Split('|');

                    if (arrayItemKeys.Length > 0)
                    {
                        foreach (string sTable in arrayItemKeys)
                        {
                            if (sTable.Length > 0)
                            {

                                string sItemType = this.Application.Item.GetItemType(sTable);
                                // As in ConfirmListItems, one handler object is reused while
                                // consecutive keys share a type.
                                if (0 != string.Compare(sItemType, sLastItemType, true))
                                {
                                    if ("ADDRESS|CONTACT|DOCUMENT|FOLDER".IndexOf(sItemType) == -1)
                                    {
                                        continue;
                                    }
                                    igaltaNia = this.Application.GetItemOfType(sItemType);
                                    sLastItemType = sItemType;
                                }

                                if (null != igaltaNia)
                                {
                                    igaltaNia.ItemKey = sTable;
                                    // Archive(bSelected) first, then UpdateRelType retypes the
                                    // existing relation to sNewStatus.
                                    igaltaNia.Archive(bSelected); //check in and out
                                    igaltaNia.UpdateRelType(this.ItemKey, sNewStatus, true); // and commit

                                    if (this.Application.Config.AuditEnabled(DornenoApp.App.AuditType.WorkOnAuditing))
                                    {
                                        this.Application.AuditRecord("ITEM", igaltaNia.ItemKey, DornenoApp.App.AuditType.WorkOnAuditing, "", Index.CN_ItemType, sHistoryMsg);
                                    }
                                    
                                    igaltaNia.Commit();

                                    if (bSelected)
                                    {
                                        this.lstSelectedFolders.Add(igaltaNia.ItemKey);
                                    }
                                    else
                                    {
                                        this.lstRetainedFolders.Add(igaltaNia.ItemKey);
                                    }
                                    string[] itemKeys = igaltaNia.GetRelItemKeys("DOCUMENT", "FOLDERDOC1", true);
                                    if (null != itemKeys && itemKeys.Length > 0)
                                    {
                                        foreach (string itemKey in itemKeys)
                                        {
                                            if (!this.lstDocumentsLinkedWithFolder.Contains(itemKey))
                                            {
                                                this.lstDocumentsLinkedWithFolder.Add(itemKey);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (bSelected)
                        {
                            //process documents that are won't be linked with the list
                            this.ProcessLinkedDocument(true, this.lstSelectedFolders, false);
                        }
                        else
                        {
                            //process documents that are linked with a retained folder
                            this.ProcessLinkedDocument(false, this.lstRetainedFolders, false);
                        }
                    }
                    this.UpdateDestructionListFilter();
                    this.SetTimestamp();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// clear session filter.
        /// </summary>
        private void UpdateDestructionListFilter()
        {
            try
            {
                // Deletes the current user's stored filter fields and values kept under this
                // list's key.
                this.Application.User.DeleteAppStatus(this.ItemKey, 0, "ASPNET_FILTERFIELDS", "");
                this.Application.User.DeleteAppStatus(this.ItemKey, 0, "ASPNET_FILTERVALUES", "");
            }
            catch (Exception e) { Trace.WriteLine(e); }
        }

        /// <summary>
        /// Export a certified Disposal list for later execution
        /// </summary>
        /// <returns></returns>
        public int PerformExport()
        {
            // Returns -1 when the list is not authenticated and 1 otherwise; exceptions are only
            // traced.
            if (!this.IsListAuthenticated())
            {
                return -1;
            }

            string sExportPath = DornenoGlobal.AssemblePath(this.ExportPath, this.ItemKey + ".xml");

            // Loads without field values so each row carries the ITEMTYPE that ExportData passes
            // on when resolving items.
            FillTableFromXml(this.OverviewItemsXml,false);

            string sRecordStatus;
            bool bIsHomogenous = this.IsHomogenous(out sRecordStatus);

            try
            {
                // All SELECTED exports every row; all RETAINED exports nothing; a mix exports rows
                // filtered by the DISPOSE keys with the RETAIN keys excluded.
                if (bIsHomogenous)
                {
                    if (string.Compare(sRecordStatus, "SELECTED") == 0)
                    {
                        //Export the selected items
                        this.ExportList(sExportPath, null, null);
                    }
                }
                else
                {
                    string sSqlSelectRetained = string.Format("SELECT CHILD_KEY AS ITEM_KEY FROM ITEMREL WHERE PARENT_KEY = {0} AND RELTYPE_KEY = {1}",
                                               this.Application.DataConn.SqlEncode(this.ItemKey),
                                               "'RETAINED'");
                    string sSqlSelectSelected = string.Format("SELECT CHILD_KEY AS ITEM_KEY FROM ITEMREL WHERE PARENT_KEY = {0} AND RELTYPE_KEY = {1}",
                                               this.Application.DataConn.SqlEncode(this.ItemKey),
                                               "'SELECTED'");
                    DataSet ds = new DataSet();
                    Application.DataConn.SqlQuery(sSqlSelectRetained, ds, "RETAIN", Index.RL_Parent);
                    Application.DataConn.SqlQuery(sSqlSelectSelected, ds, "DISPOSE", Index.RL_Parent);
                    if (ds.Tables.Count > 0)
                    {
                        //Export the selected items
                        this.ExportList(sExportPath, ds.Tables["DISPOSE"], ds.Tables["RETAIN"]);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }

            return 1;
        }

        private void ExportList(string sExportPath, DataTable dtFilterKeys, DataTable dtOtherKeys)
        {
            // Walks m_dtXml from row 0 at level 0 with rows included by default, collecting into
            // an ITEMS element of a new document.
            int iCountRow = 0;
            XmlDocument xdDestructionList = new XmlDocument();
            XmlNode xnItems = xdDestructionList.CreateNode(XmlNodeType.Element, "ITEMS", "");

            ExportData(this.m_dtXml, 0, ref iCountRow, ref dtFilterKeys, ref dtOtherKeys, true, ref xnItems);
            xdDestructionList.AppendChild(xnItems);

        }

        /// <summary>
        /// Recursive function that put Disposal list items related from top to bottom in a xnOutputData xml. 
        /// </summary>
        /// <param name="dtData">Table that contains Disposal list content</param>
        /// <param name="iLevel"> Level of the items that are processed</param>
        /// <param name="iRow">Rows index of dtData</param>
        /// <param name="dtFilterKeys">Table that contains keys of items that must be exported.</param>
        /// <param name="dtOtherKeys">Table that contains keys of items that may be not exported.</param>
        /// <param name="bParentIncluded">True if the parent item is exported otherwise false</param>
        /// <param name="xnOutput">Xml output data.</param>
        /// <returns>true id no error occured during export data otherwise false</returns>
        private bool ExportData(DataTable dtData, int iLevel, ref int iRow, ref DataTable dtFilterKeys, ref DataTable dtOtherKeys, bool bParentIncluded, ref XmlNode xnOutput)
        {
            // Applies the same include rules as DataTableToPdf to rows at iLevel and resolves each
            // included item by key and type. Rows deeper than iLevel are passed over in this same
            // loop, and iRow ends at the last row visited.
            int iCol = 0;
            bool bRetVal = false;
            try
            {
                iCol = iRow;
                for (; iCol < dtData.Rows.Count; iCol++)
                {
                    int iDataLevel = DornenoGlobal.ConvertNullToInt32(dtData.Rows[iCol]["LEVEL"]);

                    if (iDataLevel < iLevel)
                    {
                        break;
                    }

                    bool bIncludeItem = false;

                    #region set include state from full selection
                    if (dtFilterKeys != null && iDataLevel == iLevel)
                    {
                        string sItemKey = DornenoGlobal.ConvertNullAndTrim(dtData.Rows[iCol]["ITEM_KEY"]);
                        if (dtFilterKeys.Select("ITEM_KEY = " + Application.DataConn.SqlEncode(sItemKey)).Length > 0)
                        {
                            bIncludeItem = true;
                        }
                        else if (dtOtherKeys.Select("ITEM_KEY = " + Application.DataConn.SqlEncode(sItemKey)).Length > 0)
                        {
                            bIncludeItem = false;
                        }
                        else
                        {
                            bIncludeItem = bParentIncluded;

                        }
                    }
                    else
                    {
                        bIncludeItem = true;
                    }
                    #endregion

                    // Only rows at this level are resolved.
                    if (bIncludeItem && iDataLevel <= iLevel)
                    {
                        IGaltaNia idi = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(
                                              DornenoGlobal.ConvertNullAndTrim(dtData.Rows[iCol]["ITEM_KEY"])
                                            , Application
                                            , DornenoGlobal.ConvertNullAndTrim(dtData.Rows[iCol]["ITEMTYPE"]));
                       
                    }
                }
                iRow = iCol - 1;
            }
            catch
            {
                Trace.WriteLine(string.Format("Exception while exporting Disposal list {0}", this.ListName));
                bRetVal = false;
            }
            return bRetVal;
        }

        public int PerformDestruction()
        {
            // Returns -1 when the list is not authenticated, otherwise 0; exceptions are only
            // traced.
            if (!this.IsListAuthenticated())
            {
                return -1;
            }

            int iReturnCode = 0;
            try
            {
                // Written to the row now and saved by the Commit at the end.
                DestructionDate = DateTime.Now;
                lstSelectedFolders.Clear();
                lstDocumentsLinkedWithFolder.Clear();

                string sMessage = Application.LoadString("PROCESSING_DISPOSAL");

                // Only SELECTED relations; RETAINED items stay untouched.
                DataTable dt = this.GetLinkedItems(SELECTED);

                if (null != dt)
                {
                    string sLastItemType = string.Empty;
                    IGaltaNia igaltaNia = null;
                    int iCount = 0;
                    int iNumberOfRows = dt.Rows.Count;
                    foreach (DataRow dr in dt.Rows)
                    {
                        iCount++;

                        // Percent of rows handled, computed as in ConfirmListItems.
                        onDestructionListProgressChange(iCount * FIELD_MINWIDTH / iNumberOfRows, string.Format(sMessage, iCount, iNumberOfRows));

                        string itemKey = DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]);
                        string sItemType = DornenoGlobal.ConvertNullAndTrim(dr["ITEMTYPE"]);
                        
                        // A case-sensitive compare here; a new handler is fetched at each type
                        // change.
                        if (0 != string.Compare(sItemType, sLastItemType))
                        {
                            igaltaNia = this.Application.GetItemOfType(sItemType);
                            sLastItemType = sItemType;
                        }
                        igaltaNia.ItemKey = itemKey;
                        // Only items still archived are collected: folders as the destruction set,
                        // documents for the document pass.
                        if (igaltaNia.IsArchived)
                        {
                            if (0 == string.Compare(sItemType, "FOLDER", true))
                            {
                                this.lstSelectedFolders.Add(igaltaNia.ItemKey);
                            }
                            else if (0 == string.Compare(sItemType, "DOCUMENT", true))
                            {
                                this.lstDocumentsLinkedWithFolder.Add(igaltaNia.ItemKey);
                            }
                        }
                    }
                    //process documents that are of type folder
                    //they will also destroyed if ALL linked folders are removed
                    this.ProcessLinkedDocument(false, this.lstSelectedFolders, true);
                }

                // Set after the destruction pass; the list item is then registered in the
                // _NOT_CATEGORIZED admin container and everything is committed together.
                Status = GaltaNia.ListStatus.Destroied;

                IGaltaNiaAdminContainer iac = GaltaNia.GaltaNia.GetIGaltaNiaFromKey("_NOT_CATEGORIZED", this.Application, "ADMINCONTAINER") as IGaltaNiaAdminContainer;
                iac.AddNonItemToContainer(ItemKey, "ITEM");
                Commit();
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return iReturnCode;
        }

        #region delete

        /// <summary>
        /// Cancel runs first so linked items are unlinked and unarchived before the list item
        /// itself is deleted.
        /// </summary>
        public override void DeleteItem()
        {
            Cancel();
            base.DeleteItem();
        }

        [Obsolete("DeleteItem with a string parameter is obsolete, use the overload with a DateTime parameter instead")]
        public override void DeleteItem(string sTimeStamp)
        {
            // Same order as the parameterless overload.
            Cancel();
            base.DeleteItem(sTimeStamp);
        }
        /// <summary>
        /// Cancel a Destruction list
        ///     all linked items are unlinked
        ///     selected items are no longer archived
        /// </summary>
        public void Cancel()
        {
            // Handles every SELECTED and RETAINED relation: unlinks it, clears the archive flag of
            // SELECTED items and commits them, and audits each item when auditing is on.
            DataTable dtRecords = this.GetLinkedItems(ALL);
            if (null != dtRecords)
            {
                string sLastItemType = string.Empty;
                IGaltaNia idi = null;
                foreach (DataRow dr in dtRecords.Rows)
                {
                    string sItemKey = DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]);
                    string sReltype = DornenoGlobal.ConvertNullAndTrim(dr["RELTYPE_KEY"]); 
                    string sItemType = DornenoGlobal.ConvertNullAndTrim(dr["ITEMTYPE"]);

                    UnlinkItemByKey(sItemKey, sReltype, false);

                    if (0 == string.Compare(sReltype, "SELECTED"))
                    {
                        // Only SELECTED items were archived by this list, so only they are
                        // unarchived; the handler is reused while the type stays the same.
                        if (0 != string.Compare(sItemType, sLastItemType))
                        {
                            idi = this.Application.GetItemOfType(sItemType);
                            sLastItemType = sItemType;
                        }
                        idi.ItemKey = sItemKey;
                        idi.Archive(false); //checkin
                        idi.Commit();
                    }
                    
                    // Audit the change.
                    if (this.Application.Config.AuditEnabled(DornenoApp.App.AuditType.WorkOnAuditing))
                    {
                        this.Application.AuditRecord("ITEM", sItemKey, DornenoApp.App.AuditType.WorkOnAuditing, "", Index.CN_ItemType,
                                                     "<DisposalListCanceled>" + this.ListName + "</DisposalListCanceled>" +
                                                     "\r\n<ListKey>" + this.ItemKey + "</ListKey>");
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Builds the ITEMREL query for this list: SELECTED (1) and RETAINED (2) pick one relation
        /// type, ALL (0) and any other value pick both. Result columns are ITEM_KEY, RELTYPE_KEY
        /// and ITEMTYPE. Returns null when the query throws or yields no table.
        /// </summary>
        private DataTable GetLinkedItems(int iSelectionType)
        {
            string sSelectionType = string.Empty;
            DataTable dtOutput = null;

            string sITEMCHILDSQL = "SELECT CHILD_KEY AS ITEM_KEY, RELTYPE_KEY, CHILD_TYPE AS ITEMTYPE " +
                                   "FROM ITEMREL WHERE PARENT_KEY = {0} AND RELTYPE_KEY {1}";

            string sKey = Application.DataConn.SqlEncode(this.ItemKey);

            switch (iSelectionType)
            {
                case RETAINED:
                    sSelectionType = "= 'RETAINED'";
                    break;
                case SELECTED:
                    sSelectionType = "= 'SELECTED'";
                    break;
                default:
                    sSelectionType = "IN ('SELECTED', 'RETAINED')";
                    break;
            }

            string sSQL = string.Format(sITEMCHILDSQL, sKey, sSelectionType);

            DataSet ds = new DataSet();
            try
            {
                this.Application.DataConn.SqlQuery(sSQL, ds, "ITEMREL", Index.RL_Parent);
                if (ds.Tables.Count > 0)
                {
                    dtOutput = ds.Tables[0];
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return dtOutput;
        }

        /// <summary>
        /// Resets a cached item to its original situation, so that it can be retrieved again.
        /// This method resets all properties of this item, so that the next time a call is made to GaltaNia functions
        /// the idecosapp is retrieved from database again.
        /// </summary>
        public override void Reset()
        {
            // Each cache goes back to its not-loaded marker so the getters read the row again;
            // clearing the static sUserName affects all instances.
            m_sName = null;
            m_sSelectionType = null;
            m_lsStatus = Dorneno.GaltaNia.ListStatus.NotProcessed;
            m_lsApprovalMethod = Dorneno.GaltaNia.ApprovalMethod.Nothing;
            m_sApprovalNames = null;
            m_dtDestruction = DateTime.MinValue;
            m_Report = null;
            m_sDestructionListRoot = null;
            m_xdLayout = null;
            m_dtXml = null;
            sUserName = string.Empty;
            base.Reset();
        }

        /// <summary>
        /// Link scan items that represents the signature of the person how has approved a disposal list.
        /// </summary>
        /// <param name="sScanKeys">itemkeys of scan items</param>
        public void LinkScans(string sScanKeys)
        {
            // Stores the given scans as one blob related to this list and makes it the approval:
            // an existing DESTRUCTIONLISTTIFF blob is reused, otherwise a new BLOB is created
            // under this list. Each scan is extracted to the temp TIFF, stored, and the temp file
            // deleted. ApprovedBy then holds a reference built from the blob key, which
            // IsListAuthenticated accepts as non-empty.
            try
            {
                if (sScanKeys.Length > 0)
                {
                    IGaltaNiaBlob idiExp = DornenoObjectManager.InstantiatePluggableObject(typeof(IGaltaNiaBlob)) as IGaltaNiaBlob;
                    idiExp.Application = this.Application;

                    string[] itemKeys = base.GetRelItemKeys("BLOB", "DESTRUCTIONLISTTIFF", true);
                    if (null != itemKeys && itemKeys.Length > 0)
                    {
                        idiExp.ItemKey = itemKeys[0];
                    }
                    else
                    {
                        idiExp.NewItem(this.ItemKey, "BLOB");
                    }

                    // Scan keys are pipe-separated; empty parts are skipped.
                    foreach (string sKey in sScanKeys.Split('|'))
                    {

                        if (sKey.Length > 0)
                        {
                            GaltaNia.GaltaNiaScan dis = new GaltaNia.GaltaNiaScan(sKey, this.Application);
                            dis.ExtractTiff(DestructionListTiff);
                            idiExp.StoreScan(DestructionListTiff, "DESTRUCTIONLIST");
                            
                            DornenoFSO.DeleteFile(DestructionListTiff);
                        }

                    }
                    ApprovedBy = "dorneno://I=" + idiExp.ItemKey;
                    ApproveMethod = GaltaNia.ApprovalMethod.DigitalSignature;
                    Commit();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// Current approvals are removed from destrucion list
        /// </summary>
        /// <returns></returns>
        public bool ResetApprovals()
        {
            bool bRetVal = false;
            try
            {
                if (this.ApproveMethod == GaltaNia.ApprovalMethod.DigitalSignature)
                {
                    //scans are only removed, not destroyed
                    //scans might be used as evidence after the action
                    string[] aItemKeys = base.GetRelItemKeys("BLOB", "DESTRUCTIONLISTTIFF", true);
                    foreach (string sKey in aItemKeys)
                    {
                        if (sKey.Length > 0)
                        {
                            UnlinkItemByKey(sKey, "DESTRUCTIONLISTTIFF", false);
                        }
                    }
                }
                // NotApproved rather than Nothing, so the ApproveMethod getter does not treat it
                // as not loaded and re-read the row.
                ApproveMethod = GaltaNia.ApprovalMethod.NotApproved;
                ApprovedBy = string.Empty;
                Commit();
                bRetVal = true;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return bRetVal;        
        }

        public int ProcessDigitalSignatures(string[] sSigners)
        {
            // Adds each non-empty signer name through AuthenticateList with the Approved method;
            // the result is that of the last signer, or -1 when none was given.
            int iRetVal = -1;
            try
            {
                foreach (string sKey in sSigners)
                {
                    if (sKey.Length > 0)
                    {
                        iRetVal = this.AuthenticateList(sKey, GaltaNia.ApprovalMethod.Approved);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return iRetVal;
        }

        /// <summary>
        /// Remove all the files made for the list. 
        /// </summary>
        private void RemoveDestructionListFiles()
        {
            try
            {
                // The XML and layout paths are derived from the PDF path: root/K.pdf gives
                // root/K.xml and root/K-layout.xml. The retain PDF and the export folder are not
                // touched.
                DornenoFso.DeleteFile(DestructionListPdf);
                DornenoFso.DeleteFile(DestructionListPdf.Replace(".pdf", ".xml"));
                DornenoFso.DeleteFile(DestructionListPdf.Replace(".pdf", "-layout.xml"));
            }
            catch(Exception e)
            {
                Trace.WriteLine(e);
            }
        }
        
    }
}
