using System;
using System.Data;
using System.Diagnostics;

using Dorneno.DornenoDoc;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.GaltaNia;

namespace Dorneno.GaltaNias
{
    public class OGaltaNiaSelection : OGaltaNia, IGaltaNiaSelection
    {
        /// <summary>
        /// Contructor
        /// </summary>
        public OGaltaNiaSelection() : base()
        {
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sItemKey">Item key Key of the object</param>
        public OGaltaNiaSelection( string sItemKey ) : this( sItemKey, null )
        {
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sItemKey">Item key of the menu.</param>
        /// <param name="app">App The App environment.</param>
        public OGaltaNiaSelection( string sItemKey, App app ) : base( sItemKey, app )
        {
        }
        /// <summary>
        /// Start a new selection; calling this method will set ItemKey to the
        /// new selection.
        /// </summary>
        /// <param name="sItemType">Item type of items to select</param>
        /// <returns>Item key of selection</returns>
        public string StartSelection( string sItemType )
        {
            // Where is my selection
            if( sItemType != null && sItemType.Length > 0 )
            {
                // One selection per item type is kept under the user's selections container. It is
                // found by its plural display name plus item type, and created only when that
                // lookup returns an empty key. A null or empty sItemType returns an empty string
                // and leaves ItemKey unchanged.
                string userKey;
                GaltaNiaGeneral containerGeneral;
                string sTemp;
                
                // Logical selection name
                string sLogicalItemName = DornenoGlobal.FirstUpper( Application.GetDornenoStringFromTable( "ITEMTYPE", sItemType, "PLURAL" ) );
                
                // Get user key, add user book if neccesary
                userKey = Application.User.AddUserBook( "STR_M_SELECTIONS", "CONTAINER" );

                // Unique container
                containerGeneral = new GaltaNiaGeneral( userKey, Application );
                containerGeneral.SetItemFromParent( "CONTAINER" );

                // Read key of selection with name and itemtype
                sTemp = containerGeneral.ItemKeyInDataset( "TEXT1=" + Application.DataConn.SqlEncode( sLogicalItemName ) + " AND ITEMTYPE_KEY2=" + Application.DataConn.SqlEncode( sItemType ) );

                // Create a new selection
                if( sTemp.Length == 0 )
                {
                    // NewItem makes containerGeneral refer to the new record, so its ItemKey is
                    // the key of the created selection from here on.
                    containerGeneral.NewItem( userKey, "CONTAINER" );
                    
                    // Set first sub-type of selection
                    Application.DataConn.SqlExec( "UPDATE ITEM SET TEXT1=" + Application.DataConn.SqlEncode( sLogicalItemName ) + ", ITEMTYPE_KEY2=" + Application.DataConn.SqlEncode( sItemType ) + " WHERE ITEM_KEY=" + Application.DataConn.SqlEncode( containerGeneral.ItemKey ) );

                    sTemp = containerGeneral.ItemKey;
                }

                // Setting ItemKey points this object at the found or new selection, so every later
                // call works on that record.
                ItemKey = sTemp;
                m_sSelectionType = "";
                m_sSelRelType = "";
                return ItemKey;
            }

            // Empty
            return string.Empty;
        }
        
        /// <summary>
        /// Adds the item key to the selection; item will NOT be added in case of a double
        /// </summary>
        /// <param name="sItemKey">Key of the item to add</param>
        public void AddToSelection( string sItemKey )
        {
            // Duplicates are skipped: the item is linked only when no relation of this selection
            // type exists yet.
            if( Application.Item.ItemRelExists( ItemKey, sItemKey, "CONTAINER", SelectionType ) == false )
            {
                // The event flag is cleared only for the duration of this link and set back
                // afterwards.
                m_bRaiseEvent = false;
                
                LinkItemByKey( sItemKey, SelectionRelType, false, -1, false, SelectionType );
                
                m_bRaiseEvent = true;
            }
        }
        /// <summary>
        /// Unlink this item from parent
        /// </summary>
        /// <param name="sItemKey">Key of the item to remove</param>
        public void RemoveFromSelection( string sItemKey )
        {
            UnlinkItemByKey( sItemKey, SelectionRelType, false );
        }
        
        /// <summary>
        /// Remove the link from this selection to the item
        /// </summary>
        /// <param name="sItemKeyToUnlink">Item key to unlink</param>
        /// <param name="sRelType">Type of relation</param>
        /// <param name="bWasParent">Was this a parent type of link?</param>
        public override void UnlinkItemByKey( string sItemKeyToUnlink, string sRelType, bool bWasParent )
        {
            // sRelType and bWasParent are not used. Every row from this selection to the item with
            // the current selection type is removed physically, including rows already marked
            // deleted.
            string sql;

            // Delete link to item
            sql = "DELETE FROM ITEMREL WHERE PARENT_KEY=" + Application.DataConn.SqlEncode( ItemKey ) + " AND CHILD_TYPE=" + Application.DataConn.SqlEncode( SelectionType ) + " AND CHILD_KEY = " + Application.DataConn.SqlEncode( sItemKeyToUnlink );
            Application.DataConn.SqlExec( sql, Index.ITEMREL_PARENT_KEY );
        }
        
        /// <summary>
        /// Clear the selection
        /// </summary>
        public void ClearSelection()
        {
            // This removes all links of the current selection type physically. The selection
            // record itself stays.
            string sql;

            // Delete link from selection to items
            sql = "DELETE FROM ITEMREL WHERE PARENT_KEY=" + Application.DataConn.SqlEncode( ItemKey ) + " AND CHILD_TYPE=" + Application.DataConn.SqlEncode( SelectionType );
            Application.DataConn.SqlExec( sql, Index.ITEMREL_PARENT_KEY );
        }
        
        /// <summary>
        /// Get ItemKeys as DataSet
        /// </summary>
        public DataSet SelectedKeys
        {
            get
            {
                string sql;
                // The result has one table, "ITEMREL", with a single CHILD_KEY column in SEQUENCE
                // order. Links marked deleted are left out, and an empty selection gives a table
                // with no rows.
                DataSet dsTemp = new DataSet( "ITEMREL" );

                sql = "SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY=" + Application.DataConn.SqlEncode( ItemKey ) + " AND CHILD_TYPE=" + Application.DataConn.SqlEncode( SelectionType ) + " AND ITEMREL_DELETED IS NULL ORDER BY SEQUENCE";
                sql = Application.DataConn.AddIndexHint( sql , Index.ITEMREL_PARENT_KEY );
                Application.DataConn.SqlQuery( sql, dsTemp, "ITEMREL" );

                return dsTemp;
            }
        }
        
        /// <summary>
        /// Get the ItemKeys of this selection as a string, separated
        /// by the pipe symbol |
        /// </summary>
        public string SelectedKeysAsString
        {
            get
            {
                // Any failure while reading the keys is swallowed and yields an empty string,
                // which callers treat as an empty selection.
                string sTemp = string.Empty;
                try
                {
                    // Resulted keys
                    DataSet dsKeys = this.SelectedKeys;
                    DornenoStringList sl = new DornenoStringList( true, false, '|' );

                    // Is empty?
                    if( dsKeys != null && dsKeys.Tables[0] != null && dsKeys.Tables[0].Rows.Count > 0 )
                    {
                        // Get value
                        foreach( DataRow dr in dsKeys.Tables[0].Rows )
                        {
                            sl.AddStringToList( DornenoGlobal.ConvertNullAndTrim( dr[0] ) );
                        }
                    }

                    // Resulting string
                    sTemp = sl.ToString();
                }
                catch
                {
                    // Empty
                }

                return sTemp;
            }
        }
        /// <summary>
        /// Gets or sets the current selection type
        /// </summary>
        public string SelectionType
        {
            // The type is read once from ITEMTYPE_KEY2 of the selection record and cached. An
            // empty result is not cached, so it is queried again on each access.
            get
            {
                // Cache value of selection type
                if( m_sSelectionType.Length == 0 )
                {
                    string sql;

                    // Read SelectionType from selection
                    sql = "SELECT ITEMTYPE_KEY2 FROM ITEM WHERE ITEM_KEY=" + Application.DataConn.SqlEncode( ItemKey );
                    m_sSelectionType = Application.DataConn.SqlFirstString( sql );
                }

                return m_sSelectionType;
            }
            set
            {
                // The cache and the stored record are updated together.
                string sql;

                // Set new selection type
                m_sSelectionType = value;

                // Update selection record
                sql = "UPDATE ITEM SET ITEMTYPE_KEY2=" + Application.DataConn.SqlEncode( m_sSelectionType ) + " WHERE ITEM_KEY=" + Application.DataConn.SqlEncode( ItemKey );
                Application.DataConn.SqlExec( sql );
            }
        }
        
        /// <summary>
        /// Get the total number of items to link, for special treatment of a contact in an address
        /// </summary>
        public int TotalItemsToLink
        {
            get
            {
                // The value stays -1 when the selection is empty or when any step throws; the
                // exception is only written to the trace.
                int iTotalItems = -1;

                try
                {
                    if( SelectedKeysAsString.Length > 0 )
                    {
                        string sKeys;

                        switch( SelectionType )
                        {
                            // Special case is an address where the contact person can also be selected
                            case "ADDRESS":
                            {
                                // Is selection a contact?
                                string sKey;
                                // Only the first selected key decides whether the whole address
                                // selection is treated as contacts.
                                sKey = DornenoGlobal.ConvertNullAndTrim( SelectedKeys.Tables[0].Rows[0]["CHILD_KEY"] );
                                if( string.Compare( Application.Item.GetItemType( sKey ), "TABLECON" ) == 0 )
                                {
                                    string sql;

                                    // Get key(s) of selection
                                    sKeys = SelectedKeysAsString;
                                    // Several keys become an IN list with each key encoded, for
                                    // example "K1|K2" gives " IN (K1,K2)". A single key becomes an
                                    // "=" comparison.
                                    if( sKeys.IndexOf( '|' ) >= 0 )
                                    {
                                        sKeys = " IN (" + string.Join( ",", Array.ConvertAll( sKeys.Split( '|' ), k => Application.DataConn.SqlEncode( k ) ) ) + ")";
                                    }
                                    else
                                    {
                                        sKeys = "=" + Application.DataConn.SqlEncode( sKeys );
                                    }
                                    
                                    // Count the number of items in an address, address includes organisation
                                    // and contact person (only one)
                                    sql = "SELECT COUNT(PARENT_KEY) FROM ITEMREL WHERE CHILD_KEY " + sKeys +
                                        " AND PARENT_TYPE IN ('ADDRESS','CONTACT')" + 
                                        " AND RELTYPE_KEY IN ('ADDRESSMAIL1', 'CONTACTMAIL2') AND ITEMREL_DELETED IS NULL";
                                    iTotalItems = Application.DataConn.SqlFirstNum( sql, Index.ITEMREL_CHILD_KEY );
                                }
                                else
                                {
                                    // A non-contact first key counts one per selected row.
                                    iTotalItems = SelectedKeys.Tables[0].Rows.Count;
                                }

                            }
                            break;
                            
                            // Normal actions for all other cases
                            default:
                            {
                                iTotalItems = SelectedKeys.Tables[0].Rows.Count;
                            }
                            break;
                        }
                    }

                }
                catch( Exception e )
                {
                    Trace.WriteLine( e );
                }

                return iTotalItems;
            }
        }
        
        /// <summary>
        /// Gets the relationship type for linking items into this selection
        /// </summary>
        public string SelectionRelType
        {
            get
            {
                // The relation type is resolved once and cached. Unlisted selection types fall
                // back to the CONTAINER relation type configured for that item type.
                if( m_sSelRelType.Length == 0 )
                {
                    switch( SelectionType )
                    {
                        case "ACTION":
                            m_sSelRelType = "BACTION";
                            break;
                        case "ADDRESS":
                            m_sSelRelType = "BADDRESS";
                            break;
                        case "CONTACT":
                            m_sSelRelType = "BCONTACT";
                            break;
                        case "CONTAINER":
                            m_sSelRelType = "FILEOFFILE";
                            break;
                        case "DOCUMENT":
                            m_sSelRelType = "BDOCUMENT";
                            break;
                        case "FOLDER":
                            m_sSelRelType = "BFOLDER";
                            break;
                        case "TABLECON":
                            m_sSelRelType = "BTABLECON";
                            break;
                        case "USRINFO":
                            m_sSelRelType = "USRINFO";
                            break;
                        case "CATCHWORD":
                            m_sSelRelType = "BCATCHWORD";
                            break;
                        case "ACTIVITY":
                            m_sSelRelType = "BSACTIVITY";
                            break;
                        case "TABS":
                            m_sSelRelType = "BTABS";
                            break;
                        default:
                            m_sSelRelType = Application.Item.GetRelType( "CONTAINER", SelectionType );
                            break;
                    }
                }

                return m_sSelRelType;
            }
        }

        // Member variables
        private string m_sSelRelType = "";
        private string m_sSelectionType = "";
    }
}
