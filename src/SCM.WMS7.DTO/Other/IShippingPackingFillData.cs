using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public interface IShippingPackingFillData
    {
        void Fill(object allPackingIds, List<shipping_packing> newListshipping_packing, List<shipping_packing_detail> newListshipping_packing_detail, List<shipping_packing_detail_list> arg3 = default);
        void SetDetailFilter(object cARTON_NOcartonNo);
    }
}
