using Microsoft.Win32;
using System.Collections.Generic;

namespace RegistryScanner
{
    /// <summary>
    /// This is filled by SearchWindow. The lists have no setters, so callers add to them rather
    /// than replace them. IsOk needs a non-empty string, one data type and one hive.
    /// </summary>
    public class SearchOption
    {
        /// <summary>
        /// String to search
        /// </summary>
        public string StringToSearch { get; set; }

        /// <summary>
        /// What data to analyze while researching
        /// </summary>
        public List<DataType> WhatSearch { get; } = new List<DataType>(3);

        /// <summary>
        /// Dove cercare
        /// </summary>
        public List<RegistryHive> WhereSearch { get; } = new List<RegistryHive>(5);

        /// <summary>
        /// Exact match
        /// </summary>
        public bool ExactMatch { get; set; }

        /// <summary>
        /// Ctor, exact match defaults to false
        /// </summary>
        public SearchOption(string stringToSearch, bool exactMatch = false)
        {
            StringToSearch = stringToSearch;
            ExactMatch = exactMatch;
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public SearchOption(string stringToSearch, IEnumerable<DataType> whatSearch, IEnumerable<RegistryHive> whereSearch, bool exactMatch = false) : this(stringToSearch, exactMatch)
        {
            // Items are appended as given, so duplicates are kept.
            this.WhatSearch.AddRange(whatSearch);
            this.WhereSearch.AddRange(whereSearch);
        }

        /// <summary>
        /// Verify if search option contains all the required data
        /// </summary>
        public bool IsOk => !string.IsNullOrEmpty(StringToSearch) && WhatSearch.Count > 0 && WhereSearch.Count > 0;
    }
}
