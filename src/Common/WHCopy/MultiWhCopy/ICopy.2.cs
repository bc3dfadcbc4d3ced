/*
 * Copy contract: Copy returns SyncResult entries, and SetIsForceCopy sets a force flag.
 */
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.WHCopy.MultiWhCopy
{
    public interface ICopy
    {
        List<SyncResult> Copy();

        /// <summary>
        /// 强制复制
        /// </summary>
        void SetIsForceCopy(bool isForceCopy);
    }
}
