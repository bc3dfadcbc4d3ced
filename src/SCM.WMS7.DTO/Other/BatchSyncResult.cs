/*
 * Counts the items that succeeded and lists a SyncResult for each failure.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class BatchSyncResult
    {
        public List<SyncResult> FAILED_LIST { get; set; }
        public int SUCCEED_COUNT { get; set; }
    }
}
