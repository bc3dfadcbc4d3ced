using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 资产服务
    /// </summary>
    public interface IAssetsManagerService
    {

        /// <summary>
        /// 根据格口ID检查格口是否已被占用 
        /// </summary>
        /// <param name="gridPortList"></param>
        /// <returns></returns>
        List<SyncResult> BatchProcessDataGridPort(List<GridPortEditDTO> gridPortList);
    }
}
