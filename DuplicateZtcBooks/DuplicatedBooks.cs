/*
 * Plain property holders for one group of duplicated books: the key to keep and the keys to
 * remove, held as one string in the first class and as a list plus a string map in the second.
 */
using System.Collections.Generic;


namespace DuplicateZtcBooks
{
    class DuplicatedBooks
    {
      public string Name { get; set; }
       public int DuplicatedCount { get; set; }
       public string BookKeyToKeep { get; set; }
       public string BookKeysToRemove { get; set; }
    }

    class DuplicatedBookKeys
    {
        public string BookKeyToKeep { get; set; }
        public List<string> BookKeyToRemove { get; set; }
        public Dictionary<string,string> dicKeysToRemoveFromMappingFiled { get; set; }
        public string CaseTypeVersionId { get; set; }
        /// <summary>
        /// Unlike the auto-properties, which start null, this public field starts as an empty
        /// string.
        /// </summary>
        public string sBookKeyToKeepForUndelete = string.Empty;
    }
}
