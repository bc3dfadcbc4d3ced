/*
 * Declares a fee calculator set up with a uomId and a sku, which computes a decimal fee from
 * quantity and price.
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
