/*
 * Init takes the info object and SetOptions takes a nested options type. Process takes no
 * arguments and returns a SyncResult list.
 */
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    ///  该服务用于保存明细后的更新集合量服务
    /// </summary>
    public interface IProcessAfterSaveDetail
    {
        void Init(ProcessAfterSaveDetailInfo processAfterSaveDetailInfo);

        void SetOptions(ProcessAfterSaveDetail.ProcessAfterSaveDetailOptions options);

        List<SyncResult> Process();
    }
}
