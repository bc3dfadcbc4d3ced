/*
 * Declares one parameterless method that returns a list of shipping_stockup_detail entities.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public interface IGenerateShippingStockupDetailDataProcess
    {
        List<shipping_stockup_detail> GetProcessData();
    }
}
