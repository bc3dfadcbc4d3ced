/*
 * Subclass of CalculateFeeProcess whose ConvertUom returns the quantity unchanged, so the base fee
 * calculation uses the raw quantity.
 */
using Quantum.Framework;
using SCM.Contract.Cloud.ISvrQuery;
using SCM.WMS7.Model.DBModel;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration.TALDEVAN.Fee.CalculateFee
{
    /// <summary>
    /// 基础计费
    /// 装卸费
    /// </summary>
    public class CalculateFeeByTProcess : CalculateFeeProcess
    {
        protected override decimal ConvertUom(decimal qty)
        {
            return qty;
        }
    }
}
