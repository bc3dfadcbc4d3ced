/*
 * Links the receipt source types ReceiptAdd and ReceiptSub to transaction type IN and keeps the
 * base record unchanged.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using System;

namespace SCM.WMS7.Service.Common.Processor.OMSTransData
{
    public class OMSTransDataIN : OMSTransDataBase
    {
        public OMSTransDataIN(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string TransType => SCM.WMS7.DTO.Enum.TransType.IN;

        protected override string[] NeedTransSourceType => new string[] { SourceTransType.ReceiptAdd, SourceTransType.ReceiptSub };
    }
}
