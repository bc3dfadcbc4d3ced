/*
 * Takes no input, so the implementer alone supplies the shipping_pick_detail list it returns.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 构造出货拣货【用于处理应用服务中的处理流程，构造操作数据】
    /// </summary>
    public interface IGenerateShippingPickDataProcess
    {
        List<shipping_pick_detail> GetProcessData();
    }
}
