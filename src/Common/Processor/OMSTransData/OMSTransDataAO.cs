/*
 * Assembly processor: only inventory transactions with the AssemblyAdd or AssemblySub source type
 * are turned into OMS transaction records by the base class, under the AO transaction type.
 */
using Quantum.Framework;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Model.Models;
using System;
namespace SCM.WMS7.Service.Common.Processor.OMSTransData
{
    /// <summary>
    /// 组装
    /// </summary>
    public class OMSTransDataAO : OMSTransDataBase
    {
        public OMSTransDataAO(IWmsWorkContext unity) : base(unity)
        {
        }
        protected override string TransType => SCM.WMS7.DTO.Enum.TransType.AO;

        protected override string[] NeedTransSourceType => new string[] {
            SCM.WMS7.DTO.Enum.SourceTransType.AssemblyAdd,SCM.WMS7.DTO.Enum.SourceTransType.AssemblySub
        };
    }
}
