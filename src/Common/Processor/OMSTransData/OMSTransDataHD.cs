/*
 * Handles the hold source types HoldAdd and HoldSub under transaction type HD when building OMS
 * transfer records.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;

namespace SCM.WMS7.Service.Common.Processor.OMSTransData
{
    public class OMSTransDataHD : OMSTransDataBase
    {
        public OMSTransDataHD(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string TransType => SCM.WMS7.DTO.Enum.TransType.HD;

        protected override string[] NeedTransSourceType => new string[] { SourceTransType.HoldAdd, SourceTransType.HoldSub };

        protected override oms_trans_data GenerateDate(inv_trans data)
        {
            oms_trans_data result = base.GenerateDate(data);

            // The quantity the base record put in TRANS_QTY moves to HOLD_QTY, leaving the record
            // with a held amount and a transaction quantity of 0.
            result.HOLD_QTY = result.TRANS_QTY;
            result.TRANS_QTY = 0;

            return result;
        }
    }
}
