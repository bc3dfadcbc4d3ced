using SCM.WMS7.DTO.CustomsDeclaration.Inventory;
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 保存详情后的处理
    /// </summary>
    public interface IProcessAfterSaveDetail
    {
        /// <summary>
        /// 初始化
        /// <exception cref="CustomException"></exception>
        /// </summary>
        void Init(ProcessAfterSaveDetailInfo processAfterSaveDetailInfo);

        /// <summary>
        /// 设置执行处理选项
        /// </summary>
        void SetOptions(ProcessAfterSaveDetail.ProcessAfterSaveDetailOptions options);

        /// <summary>
        /// 执行
        /// <exception cref="CustomException">在此方法中可能存在库存操作不合法异常</exception>
        /// </summary>
        List<SyncResult> Process();
    }
}
