/*
 * Links the move source types MoveAdd and MoveSub to transaction type MV and keeps the base record
 * unchanged.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using System;

namespace SCM.WMS7.Service.Common.Processor.OMSTransData
{
    public class OMSTransDataMV : OMSTransDataBase
    {
        public OMSTransDataMV(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string TransType => SCM.WMS7.DTO.Enum.TransType.MV;

        protected override string[] NeedTransSourceType => new string[] { SourceTransType.MoveAdd, SourceTransType.MoveSub };
    }
}
