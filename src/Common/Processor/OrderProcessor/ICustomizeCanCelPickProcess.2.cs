/*
 * Hook for custom handling of shipping pick details when picking is cancelled.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor
{
    /// <summary>
    /// 自定义取消拣出的处理接口
    /// </summary>
    public interface ICustomizeCanCelPickProcess
    {
        void Execute(List<shipping_pick_detail> data);
    }
}
