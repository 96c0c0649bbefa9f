using System;

using Dorneno.GaltaNia;
using Dorneno.DornenoDoc;

namespace Dorneno.GaltaNias
{
    /// <summary>
    /// Part of Connect implementation for book document type
    /// </summary>
    internal class OGaltaNiaBookData : OGaltaNia, IGaltaNiaBookData
    {
        private IGaltaNiaContainer m_dicBookContainer = null;

        /// <summary>
        /// CTor.
        /// </summary>
        public OGaltaNiaBookData()
            : base()
        {
        }

        /// <summary>
        /// CTor.
        /// </summary>
        public OGaltaNiaBookData(string sItemKey)
            : this(sItemKey, null)
        {
        }

        /// <summary>
        /// CTor.
        /// </summary>
        public OGaltaNiaBookData(string sItemKey, Dorneno.DornenoApp.App app)
            : base(sItemKey, app)
        {
        }

        /// <summary>
        /// Create new item with the indicated parent
        /// and item type.
        /// </summary>
        /// <returns>True if item creation succeeded</returns>
        public override bool NewItem(string sParentKey, string sItemType)
        {
            bool bReturn = false;
            try
            {
                // A failed base.NewItem or an exception makes this method
                // return false.
                if (!base.NewItem(sParentKey, sItemType))
                {
                    return bReturn;
                }
                if (MetaDataContainerItem != null)
                {
                    // The link is made only when a container was assigned before the call, or is
                    // found through an existing relation.
                    LinkItemByKey(MetaDataContainerItem.ItemKey, "CONTBOOKDATA", true);
                }
                bReturn = true;
            }
            catch (Exception oE)
            {
                System.Diagnostics.Trace.WriteLine(oE);
            }
            return bReturn;
        }

        /// <summary>
        /// Bookdata can have parentcontainer of type
        /// container (with or without header document).
        /// </summary>
        public IGaltaNiaContainer MetaDataContainerItem
        {
            set
            {
                m_dicBookContainer = value;
            }
            get
            {
                try
                {
                    if (m_dicBookContainer == null)
                    {
                        // The lookup runs on each read until a container is found, because a
                        // failed lookup leaves the field null.
                        string sContainerKey = Application.Item.GetRelParentKey(this.ItemKey, "CONTAINER", "CONTBOOKDATA");
                        if (sContainerKey.Length > 0)
                        {
                            m_dicBookContainer = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sContainerKey, Application, "CONTAINER") as IGaltaNiaContainer;
                        }
                    }
                }
                catch (Exception oE)
                {
                    System.Diagnostics.Trace.WriteLine(oE);
                }
                return m_dicBookContainer;
            }
        }
    }
}
