using System;
using System.Data;
using System.Xml;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.GaltaNia;
using Dorneno.DornenoDoc;

namespace Dorneno.GaltaNias
{
    /// <summary>
    /// Checks are part of the checklist functionality where we check if
    /// case-documents fullfill tasks.
    /// </summary>
    public class OGaltaNiaCheck : OGaltaNia, IGaltaNiaCheck
    {
        private DornenoString m_dsDescription = null;

        /// <summary>
        /// Property which stores a value if the check is automatical or manual.
        /// </summary>
        /// <value>'1' = automatisch, '0' = handmatig.</value>
        public bool IsAutomatic
        {
            // A check that does not exist reads as false and ignores writes.
            get { return Exists ? ConvertNullToBool(ItemDataRow["BOL1"]) : false; }
            set
            {
                if (Exists)
                {
                    ItemDataRow["BOL1"] = value ? "1" : "0";
                }
            }
        }

        /// <summary>
        /// Property which stores a value if the check is optional or essential.
        /// </summary>
        /// <value>'1' = optional, '0' = essential.</value>
        public bool IsOptional
        {
            get { return Exists ? ConvertNullToBool(ItemDataRow["BOL2"]) : false; }
            set
            {
                if (Exists)
                {
                    ItemDataRow["BOL2"] = (value ? "1" : "0");
                }
            }
        }

        /// <summary>
        /// Object property to determine the dorneno string belonging to this check.
        /// This will be initialized when the property is called, and only once.
        /// </summary>
        /// <returns>
        /// DornenoString object used to determine the description of this check.
        /// The StringKey property is not filled before the call of this property.
        /// </returns>
        private DornenoString CheckString
        {
            get
            {
                if (m_dsDescription == null)
                {
                    // An empty StringKey is passed on as it stands; SetDescription drops the cache
                    // after giving a new key so it is rebuilt.
                    m_dsDescription = new DornenoString(Application, StringKey);
                } return m_dsDescription;
            }
        }

        /// <summary>
        /// Object method to retrieve the description, also in this case we don't want to save the
        /// StringKey to the database after we requested the description.
        /// </summary>
        /// <returns>String value with the description.</returns>
        public string Description()
        {
            return Description(string.Empty);
        }

        /// <summary>
        /// Object method to retrieve the description in a specified language,
        /// also in this case we don't want to save the StringKey to the database
        /// after we requested the description.
        /// </summary>
        /// <param name="sLanguage">Language for the description.</param>
        /// <returns>String value with the description.</returns>
        public string Description(string sLanguage)
        {
            string sReturn = string.Empty;
            try
            {
                if (Exists && CheckString != null)
                {
                    // If no language is specified in string input,
                    // then use current users language!
                    if (sLanguage == null || sLanguage.Length == 0)
                    {
                        sLanguage = Application.User.Language;
                    }

                    // Retrieve description with STRING.ITEMLANGUAGE_KEY = sLanguage
                    sReturn = CheckString.ToString("SINGULAR", sLanguage);
                }
            }
            catch (Exception oE)
            {
                System.Diagnostics.Trace.WriteLine(oE);
            }
            return sReturn;
        }

        /// <summary>
        /// Set a description to this check.
        /// </summary>
        /// <param name="sValue">String value to use for the description.</param>
        /// <param name="sLanguage">The language of the input in sValue.</param>
        public void SetDescription(string sValue, string sLanguage)
        {
            try
            {
                sValue = ConvertNullAndTrim(sValue);
                if (sValue.Length > 0 && Exists && (CheckString != null))
                {
                    // The first description gives the check a new key, and the string record is
                    // created as new.
                    bool bIsNew = StringKey.Length == 0;
                    if (bIsNew)
                    {
                        StringKey = DornenoGetUID();
                        m_dsDescription = null;
                    }

                    // If no language is specified in string input,
                    // then use current users language!
                    if (sLanguage == null || sLanguage.Length == 0)
                    {
                        sLanguage = Application.User.Language;
                    }

                    // An empty or whitespace value is ignored, so a description can never be
                    // cleared through this method.
                    CheckString.SetValue("SINGULAR", sValue, sLanguage, bIsNew);
                }
            }
            catch (Exception oE)
            {
                System.Diagnostics.Trace.WriteLine(oE);
            }
        }

        /// <summary>
        /// Retrieve the Xml condition data from the checks xml property.
        /// This cannot be run in a using statement due to the fact that
        /// the return value is the Xmlnode which will be garbage collected
        /// due to the end of the scope in the using() if it's used.
        /// </summary>
        /// <returns>
        /// XmlNode with the check conditions or null
        /// if conditions are not available.
        /// </returns>
        private XmlNode GetConditionNodeFromXmlData()
        {
            XmlNode xnCheckCondition = null;
            try
            {
                string sXmlData = XmlData;
                if (sXmlData.Length > 0)
                {
                    var xmlDocument = new XmlDocument();
                    xmlDocument.LoadXml(sXmlData);

                    // Only the first child decides the format: text such as CDATA holds the
                    // condition XML as a string, while an element is the condition node itself.
                    if (xmlDocument.DocumentElement.ChildNodes[0].NodeType == XmlNodeType.Text)
                    {
                        // This check is made because the XMLData contains the check condition data between
                        // CDATA ==  <Dorneno 20> <CheckConditionArray>Node data</CheckConditionArray></Dorneno 20>

                        // Recreate the dorneno section and request the correct xml node
                        var xmlDocument2 = new XmlDocument();
                        xmlDocument2.LoadXml(xmlDocument.DocumentElement.InnerText);
                        // The root of the parsed inner document is returned, unlike the element
                        // branch, which returns the first child of the root.
                        xnCheckCondition = xmlDocument2.ChildNodes[0];
                    }
                    else if (xmlDocument.DocumentElement.ChildNodes[0].NodeType == XmlNodeType.Element)
                    {
                        // This means the data is not between CDATA tags
                        // so just return the <Dorneno 20> node.
                        xnCheckCondition = xmlDocument.DocumentElement.ChildNodes[0];
                    }
                }
            }
            catch(Exception oE)
            {
                System.Diagnostics.Trace.WriteLine(oE);
            }
            return xnCheckCondition;
        }

        /// <summary>
        /// This method retrieves the condition data from the
        /// Xmldata and returns it through a datatable.
        /// </summary>
        /// <returns>DataTable with the check conditions.</returns>
        public DataTable GetConditionsAsDataTable()
        {
            DataTable dtReturn = CreateEmptyTable();

            try
            {
                XmlNode xnCheckCondition = GetConditionNodeFromXmlData();
                if (xnCheckCondition != null)
                {
                    // examples of expected data:
                    // <condition isMathMacro = "1" />
                    // <condition profilekey = "" />
                    // <condition expression = "ZKN07 = &quot;&quot;" />
                    // <condition expression = "ZKN07" operator = "=" value = "test" />
                    // <condition expression = "" operator = "<>" value = "" />
                    // <condition expression = "" operator = "is null" value = "" />
                    // <condition expression = "" operator = "is not null" value = "" />

                    DataRow drNew = null;
                    string sCompositeOperator = string.Empty;
                    // The composite attribute defaults to AND and is copied onto every row.
                    sCompositeOperator = Dorneno.DornenoDoc.DornenoGlobal.GetAttributeValueFromNode(xnCheckCondition, "composite", "AND");
                    foreach (XmlNode xmlnodeChild in xnCheckCondition.ChildNodes)
                    {
                        drNew = dtReturn.NewRow();

                        // read all element attributes from the node
                        foreach(XmlNode xmlnodeAttribute in xmlnodeChild.ChildNodes)
                        {
                            // Child element names must match column names exactly; an unknown name
                            // throws, and because of the outer catch the table is then returned
                            // with only the rows added so far.
                            drNew[xmlnodeAttribute.Name] = DornenoGlobal.XmlDecode(DornenoGlobal.ConvertNullAndTrim(xmlnodeAttribute.InnerText));
                        }

                        // read the special (not element but attributes) values from the node
                        drNew["ISMATHMACRO"] = ConvertNullToBool(
                            Dorneno.DornenoDoc.DornenoGlobal.GetAttributeValueFromNode(xmlnodeChild, "ismathmacro", "0"));

                        drNew["PROFILEKEY"] = Dorneno.DornenoDoc.DornenoGlobal.GetAttributeValueFromNode(
                            xmlnodeChild, "profilekey", string.Empty);

                        drNew["COMPOSITE"] = sCompositeOperator;
                        
                        dtReturn.Rows.Add(drNew);
                    }
                    
                    // Fix the empty column value at the last row.
                    if (dtReturn.Rows.Count > 1)
                    {
                        // The last row has no following condition to join, so its composite is
                        // cleared. A single row keeps its composite.
                        dtReturn.Rows[dtReturn.Rows.Count - 1]["COMPOSITE"] = string.Empty;
                    }
                }
                // Rows are accepted so that callers see them as unchanged.
                dtReturn.AcceptChanges();
            }
            catch(Exception oE)
            {
                System.Diagnostics.Trace.WriteLine(oE);
            }
            return dtReturn;
        }

        ///<summary>
        /// This function creates a table with the following columns:
        /// SEQUENCE, ITEM_KEY, NAME, EXPRESSION, OPERATOR, VALUE, COMPOSITE, ISMATHMACRO and PROFILEKEY.
        /// This datatable can only be used in in/output without a DataSet object (<see cref="DataSet"/>).
        /// Because this table is not completely Designer generated.
        /// </summary>
        /// <returns>Empty DataTable</returns>
        public DataTable CreateEmptyTable()
        {
            DataTable dtReturn = new DataTable("CONDITION");
            try
            {
                // Add Autonumber Column AutoIncrement = seed 1 step 1
                DataColumn dcSequenceNr = new DataColumn("SEQUENCE", Type.GetType("System.Int32"));
                dcSequenceNr.AllowDBNull = false;
                dcSequenceNr.AutoIncrementSeed = 1;
                dcSequenceNr.AutoIncrementStep = 1;
                dcSequenceNr.AutoIncrement = true;
                dcSequenceNr.Unique = true;
                dtReturn.Columns.Add(dcSequenceNr);

                // ITEM_KEY is a computed column, for example "CHECKCOND1" for sequence 1.
                dtReturn.Columns.Add("ITEM_KEY", typeof(string), "'CHECKCOND' + SEQUENCE");
                dtReturn.Columns.Add("NAME", typeof(string));
                dtReturn.Columns.Add("EXPRESSION", typeof(string));
                dtReturn.Columns.Add("OPERATOR", typeof(string));
                dtReturn.Columns.Add("VALUE", typeof(string));
                dtReturn.Columns.Add("COMPOSITE", typeof(string));
                dtReturn.Columns.Add("ISMATHMACRO", typeof(bool)).DefaultValue = false;
                dtReturn.Columns.Add("PROFILEKEY", typeof(string)).DefaultValue = string.Empty;
            }
            catch(Exception oE)
            {
                System.Diagnostics.Trace.WriteLine(oE);
            }
            return dtReturn;
        }

        /// <summary>
        /// Override for commit so some additional actions can occur.
        /// </summary>
        public override void Commit()
        {
            base.Commit();
            // The base commit runs first so the relation sequence matches the committed
            // IT_SEQUENCE.
            UpdateItemRelSequence();
        }

        /// <summary>
        /// Temporary fix, database table should be redone!!! (TFS21600).
        /// </summary>
        private void UpdateItemRelSequence()
        {
            try
            {
                int iSequence = ConvertNullToInt32(ItemDataRow["IT_SEQUENCE"]);
                string sql = "UPDATE ITEMREL SET SEQUENCE = " + iSequence.ToString() + " WHERE PARENT_KEY = " + Application.DataConn.SqlEncode(ParentItem) +
                    " AND CHILD_TYPE = 'CHECK' AND CHILD_KEY = " + Application.DataConn.SqlEncode(ItemKey) + " AND RELTYPE_KEY = 'CHECKLISTCHECK' AND ITEMREL_DELETED IS NULL";
                Application.DataConn.SqlExec(sql, Index.ITEMREL_DIM_NR);
            }
            catch(Exception oE)
            {
                System.Diagnostics.Trace.WriteLine(oE);
            }
        }

        /// <summary>
        /// Method builds a macro string from the check condition data.
        /// </summary>
        /// <returns>String with macro.</returns>
        internal string GetParsedMacro()
        {
            string sMacro = string.Empty;
            try
            {
                XmlNode xnCheckCondition = GetConditionNodeFromXmlData();
                if (xnCheckCondition != null && xnCheckCondition.ChildNodes.Count > 0)
                {
                    string sComposite = Dorneno.DornenoDoc.DornenoGlobal.GetAttributeValueFromNode(xnCheckCondition, "composite", "AND");
                    // An empty composite attribute is replaced by AND, which
                    // GetConditionsAsDataTable does not do.
                    if (sComposite.Length == 0)
                    {
                        sComposite = "AND";
                    }

                    // examples of data inside condition node :
                    // <condition isMathMacro = "1" />
                    // <condition profilekey = "" />
                    // <condition expression = "&quot;{ZCH01}&quot; = &quot;&quot;" />
                    // <condition expression = "{ZCH01}" operator = "=" value = "test" />
                    // <condition expression = "" operator = "&lt;&gt;" value = "" />
                    // <condition expression = "" operator = "is null" value = "" />
                    // <condition expression = "" operator = "is not null" value = "" />
                    // <condition expression = "ZCH01" operator = "like" value = "%casedossier A 2007%" />
                    // <condition expression = "{ZCH01}" operator = "like" value = "casedossier%}" />
                    string sExp = string.Empty;
                    string sOper = string.Empty;
                    string sValue = string.Empty;
                    string sLine = string.Empty;
                    foreach (XmlNode xn in xnCheckCondition.ChildNodes)
                    {
                        sExp = GetValueFromNode(xn, "expression");
                        // A leading "=" in the expression is removed.
                        if (sExp.StartsWith("="))
                        {
                            sExp = sExp.Substring(1);
                        }
                        sOper = GetValueFromNode(xn, "operator");
                        sValue = GetValueFromNode(xn, "value");
                        switch (sOper.ToUpper())
                        {
                            case "IS NULL":
                                sLine = sExp + " = NULL";
                                break;
                            case "IS NOT NULL":
                                sLine = sExp + " <> NULL";
                                break;
                            case "LIKE":
                                // A value that has no wildcard at either end gets a trailing one,
                                // for example "abc" becomes "abc%"; a value that already has one
                                // is left as it is.
                                if (!sValue.EndsWith("%") && !sValue.StartsWith("%"))
                                {
                                    sValue += "%";
                                }
                                sLine = "LIKE(" + sExp + ",\"" + sValue + "\")";
                                break;
                            default:
                                // The value is quoted as it stands; quotes inside the value are
                                // not escaped.
                                sLine = sExp + " " + sOper + " \"" + sValue + "\"";
                                break;
                        }

                        // if example is 
                        // "{ZKN07}" = "" and {ZKN09} = "X" 
                        // and {ZKN12} = "Fred"
                        // then the sMacro would now be
                        // (("{ZKN07}" = "" and {ZKN09} = "X") and {ZKN12} = "Fred")
                        // so we should sort that out.
                        // In the old data (checklist.xdata) the compositespan looked like this:
                        // }</Composite><Composite>AND()</Composite>{
                        // The {} signs indicated the opening or closing span.
                        // In the new datatable we don't have this any longer, so we can ignore that.
                        if (sMacro.Length > 0)
                        {
                            // The conditions nest from the left: A, B, C becomes AND(AND(A,B),C).
                            sMacro = sComposite + "(" + sMacro + "," + sLine + ")";
                        }
                        else
                        {
                            sMacro = sLine;
                        }
                    }
                }
            }
            catch (Exception oE)
            {
                System.Diagnostics.Trace.WriteLine(oE);
                // Any failure gives an empty macro rather than a partial one.
                sMacro = string.Empty;
            }
            return sMacro;
        }

        /// <summary>
        /// Gets the value from the xml node.
        /// </summary>
        /// <param name="xnParent">XmlNode with the child nodes.</param>
        /// <param name="sChildNode">String value of the child name.</param>
        private string GetValueFromNode(XmlNode xnParent, string sChildNode)
        {
            string sReturn = string.Empty;
            try
            {
                if (xnParent != null && sChildNode.Length > 0)
                {
                    // The name is used as an XPath for a child element, so attribute values are
                    // not read here.
                    XmlNode xnChild = xnParent.SelectSingleNode(sChildNode);
                    if (xnChild != null && xnChild.NodeType == XmlNodeType.Element)
                    {
                        sReturn = ConvertNullAndTrim(xnChild.InnerText);
                    }
                }
            }
            catch (Exception oE)
            {
                System.Diagnostics.Trace.WriteLine(oE);
            }
            return sReturn;
        }

        /// <summary>
        /// Override the base Reset functionality.
        /// Clean up some objects and resets them to null.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            // The cached description is dropped so it is rebuilt from the StringKey after the
            // reset.
            m_dsDescription = null;
        }
    }
}
