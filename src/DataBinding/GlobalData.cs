using System.Collections.Generic;
using SyvaRa.DataObjects;

namespace SyvaRa.DataBinding
{
    /// <summary>
    /// Holds one shared record list for the whole app; it stays null until SetAllRecords is called.
    /// </summary>
    public static class GlobalData
    {
        public static List<RecordType> AllRecords { get; private set; }

        /// <summary>
        /// Stores the passed in records
        /// </summary>
        /// <param name="newAllRecords">records to be stored</param>
        public static void SetAllRecords(List<RecordType> newAllRecords)
        {
            // The list is stored by reference, so later changes by the caller show up here.
            AllRecords = newAllRecords;
        }
    }
}
