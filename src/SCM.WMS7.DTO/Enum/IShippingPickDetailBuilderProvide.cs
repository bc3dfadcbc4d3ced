/*
 * A contract for a provider that receives a list of shipping_pick_detail records through
 * SetProcessData.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum
{
    public interface IShippingPickDetailBuilderProvide
    {
        void SetProcessData(List<shipping_pick_detail> processData);
    }
}
