/*
 * Links both transfer families, TransferAdd/Sub and OTransferAdd/Sub, to transaction type TR.
 * After the base record is built, the lot is adjusted so that incoming transfers report the
 * destination lot.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;

namespace SCM.WMS7.Service.Common.Processor.OMSTransData
{
    public class OMSTransDataTR : OMSTransDataBase
    {
        public OMSTransDataTR(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string TransType => SCM.WMS7.DTO.Enum.TransType.TR;

        protected override string[] NeedTransSourceType => new string[] { SourceTransType.OTransferAdd, SourceTransType.OTransferSub, SourceTransType.TransferAdd, SourceTransType.TransferSub };

        protected override oms_trans_data GenerateDate(inv_trans data)
        {
            oms_trans_data result = base.GenerateDate(data);

            //来源事务类型为【TransferAdd，OTransferAdd】时取TO_LOT.
            if (data.SOURCE_TRANS_TYPE == SourceTransType.OTransferAdd || data.SOURCE_TRANS_TYPE == SourceTransType.TransferAdd)
            {
                // The Sub types keep the lot that the base record set.
                result.LOT = data.TO_LOT;
            }

            return result;
        }
    }
}
