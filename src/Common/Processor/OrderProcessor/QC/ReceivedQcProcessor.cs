/*
 * Receipt QC variant: all repair and flow behaviour comes from QcProcessor, bound to
 * ReceiptStep.Qc, which selects the process record it repairs.
 */
using Dapper;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib.Data;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inspection;
using SCM.WMS7.Service.Platform;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor.QC
{
    /// <summary>
    /// 收货QC业务处理
    /// </summary>
    public class ReceivedQcProcessor : QcProcessor
    {
        public ReceivedQcProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// This value alone distinguishes it from the other QC processors.
        /// </summary>
        public override int Step => ReceiptStep.Qc;
    }
}
