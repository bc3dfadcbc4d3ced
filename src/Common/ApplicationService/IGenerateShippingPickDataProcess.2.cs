using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 组织拣货数据过程
    /// </summary>
    public interface IGenerateShippingPickDataProcess
    {
        /// <summary>
        /// 组织拣货数据创建数据
        /// </summary>
        /// <returns></returns>
        List<shipping_pick_detail> GetProcessData();
    }
}
