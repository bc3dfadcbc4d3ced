using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.LoadOrder.DetailBuilder
{
    /// <summary>Takes the load lines a load operation works on (implemented by LoadOrderServiceNew).</summary>
    public interface ILoadDetailBuilderProvide
    {
        void SetProcessData(List<load_order_detail> processData);
    }
}
