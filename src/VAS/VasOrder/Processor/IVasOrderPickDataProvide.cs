/*
 * Hands the VAS pick step the list of VAS pick details it will process.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    /// <summary>
    /// VAS-拣货-数据提供者
    /// </summary>
    public interface IVasOrderPickDataProvide
    {
        void SetProcessData(List<vas_pick_detail> picks);
    }
}
