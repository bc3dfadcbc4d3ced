using System.Collections.Generic;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.WHCopy.MultiWhCopy
{
    /// <summary>
    /// 复制
    /// </summary>
    public interface ICopy
    {
        /// <summary>
        /// 复制
        /// </summary>
        /// <returns></returns>
        List<SyncResult> Copy();

        /// <summary>
        /// 设置强制复制标识
        /// </summary>
        /// <param name="isForceCopy"></param>
        void SetIsForceCopy(bool isForceCopy);
    }
}
