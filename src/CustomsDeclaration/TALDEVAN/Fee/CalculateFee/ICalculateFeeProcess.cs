/*
 * Computes a fee from quantity and price, with unit of measure and SKU set through separate
 * setters.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.CustomsDeclaration.TALDEVAN.Fee.CalculateFee
{
    public interface ICalculateFeeProcess
    {
        void SetUomId(string uomId);
        void SetSku(sku sku);
        decimal CalculateFee(decimal qty, decimal price);
    }
}
