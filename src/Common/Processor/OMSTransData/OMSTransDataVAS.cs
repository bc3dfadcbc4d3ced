/*
 * Links the value-added service source types VASAdd and VASSub to transaction type VAS. The lot is
 * adjusted after the base record is built.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;

namespace SCM.WMS7.Service.Common.Processor.OMSTransData
{
    public class OMSTransDataVAS : OMSTransDataBase
    {
        public OMSTransDataVAS(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string TransType => SCM.WMS7.DTO.Enum.TransType.VAS;

        protected override string[] NeedTransSourceType => new string[] { SourceTransType.VASAdd, SourceTransType.VASSub };

        protected override oms_trans_data GenerateDate(inv_trans data)
        {
            oms_trans_data result = base.GenerateDate(data);

            //来源事务类型为【VASAdd】时取TO_LOT.
            if (data.SOURCE_TRANS_TYPE == SourceTransType.VASAdd)
            {
                // VASSub keeps the lot that the base record set.
                result.LOT = data.TO_LOT;
            }

            return result;
        }
    }
}
