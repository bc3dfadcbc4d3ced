using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 资产管理服务
    /// </summary>
    public interface IAssetsManagerService
    {
        /// <summary>
        /// 批量保存月台信息
        /// </summary>
        /// <param name="gridPortList"></param>
        /// <returns></returns>
        List<SyncResult> BatchProcessDataGridPort(List<GridPortEditDTO> gridPortList);

    }
}
