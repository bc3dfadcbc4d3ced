/*
 * Links the shipping source types ShippingAdd and ShippingSub to transaction type OT and keeps the
 * base record unchanged.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using System;

namespace SCM.WMS7.Service.Common.Processor.OMSTransData
{
    public class OMSTransDataOT : OMSTransDataBase
    {
        public OMSTransDataOT(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string TransType => SCM.WMS7.DTO.Enum.TransType.OT;

        protected override string[] NeedTransSourceType => new string[] { SourceTransType.ShippingAdd, SourceTransType.ShippingSub };
    }
}
