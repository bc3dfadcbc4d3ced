/*
 * Inventory adjustment processor: only inventory transactions with the AdjAdd source type are
 * turned into OMS transaction records by the base class, under the AJ transaction type.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.OMSTransData
{
    /// <summary>
    /// 库存变更（调整）
    /// </summary>
    public class OMSTransDataAJ : OMSTransDataBase
    {
        public OMSTransDataAJ(IWmsWorkContext unity) : base(unity)
        {
        }
        protected override string TransType
        {
            get
            {
                return SCM.WMS7.DTO.Enum.TransType.AJ;
            }
        }

        protected override string[] NeedTransSourceType => new string[] {
            SourceTransType.AdjAdd
        };

    }
}
