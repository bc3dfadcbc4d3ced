/*
 * Pre-QC variant of the QC processor: it keeps all of QcProcessor's repair and flow handling and
 * only binds it to the ReceiptStep.PreQc step.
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
    public class PreQcProcessor : QcProcessor
    {
        public PreQcProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// Step picks which receipt process record Repair reads and rewrites.
        /// </summary>
        public override int Step => ReceiptStep.PreQc;
    }
}
