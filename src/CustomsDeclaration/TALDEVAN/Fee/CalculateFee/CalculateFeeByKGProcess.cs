/*
 * Subclass of CalculateFeeProcess whose ConvertUom passes the quantity and a fixed rate of 1000 to
 * CommonMethod.GetDecDivide before the base fee calculation.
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
    public class CalculateFeeByKGProcess : CalculateFeeProcess
    {
        protected override decimal ConvertUom(decimal qty)
        {
            int ouom_std_rate = 1000;

            return CommonMethod.GetDecDivide(qty, ouom_std_rate);
        }
    }
}
