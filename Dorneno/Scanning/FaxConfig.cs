/*
 * Keeps fax input settings as strings in one name-value collection under fixed keys, with getters
 * that return a default when a key is missing. Each property's setter writes the key that its
 * getter reads.
 */
using System.Collections.Specialized;

namespace Dorneno.Scanning
{
    public class FaxConfig
    {
        /// <summary>
        /// Fully qualified path name for input.
        /// </summary>
        public virtual string InputPath
        {
            get { return GetWatcherVar("INPUT", string.Empty); }
            set { SetWatcherVar("INPUT", value); }
        }

        /// <summary>
        /// Fax name.
        /// </summary>
        public virtual string FaxName
        {
            get { return GetWatcherVar("FAXNAME", string.Empty); }
            set { SetWatcherVar("FAXNAME", value); }
        }

        /// <summary>
        /// User name.
        /// </summary>
        public virtual string UserName
        {
            get { return GetWatcherVar("USER", string.Empty); }
            set { SetWatcherVar("USER", value); }
        }

        /// <summary>
        /// The indexer setter replaces any earlier value for a key, so each key holds a single
        /// value.
        /// </summary>
        private NameValueCollection m_nvProperties = new NameValueCollection();

        private void SetWatcherVar(string sVariable, string sValue)
        {
            m_nvProperties[sVariable] = sValue;
        }

        private string GetWatcherVar(string sVariable, string sDefault)
        {
            string sValue = m_nvProperties[sVariable];
            // A key never set, or set to null, yields the default, so an unset InputPath reads as
            // an empty string.
            if (sValue == null)
                sValue = sDefault;
            return sValue;
        }

        private int GetWatcherVar(string sVariable, int iDefault)
        {
            int iValue;
            // A missing key parses back to the default; text such as "abc" fails parsing and also
            // yields the default.
            if (!int.TryParse(GetWatcherVar(sVariable, iDefault.ToString()), out iValue))
                iValue = iDefault;
            return iValue;
        }

        private bool GetWatcherVar(string sVariable, bool bDefault)
        {
            // Only the exact text "1" counts as true; "true" reads as false.
            return GetWatcherVar(sVariable, bDefault ? "1" : "0") == "1";
        }
    }
}
