/*
 * Disassembly processor: the base class records OMS transaction data only for the four listed
 * source types (the disassembly and RDisAssembly add/sub pairs), under the DA transaction type.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.OMSTransData
{
    /// <summary>
    /// 组装单拆解单交易数据
    /// </summary>
    public class OMSTransDataDA : OMSTransDataBase
    {
        public OMSTransDataDA(IWmsWorkContext unity) : base(unity)
        {
        }
        protected override string TransType
        {
            get
            {
                return SCM.WMS7.DTO.Enum.TransType.DA;
            }
        }

        /// <summary>
        /// IsTransSourceType compares against these by exact string equality.
        /// </summary>
        protected override string[] NeedTransSourceType => new string[] {
             SourceTransType.DisassemblySub,SourceTransType.DisassemblyAdd,
             SourceTransType.RDisAssemblySub,SourceTransType.RDisAssemblyAdd
        };

    }
}
