/*
 * Supplies the plain QC flow to the base SKU-lot QC service. Flow returns QcFlow.Qc, which the
 * base constructor uses to resolve the QC process service. CreateQc builds QC detail lines only
 * for cached receipt rows not yet marked IS_GENERATE_QC "Y".
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Interface;
using SCM.WMS7.Service.Inbound.Qc;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.SkuLotQc
{
    /// <summary>
    /// sku批次入库服务
    /// </summary>
    public partial class SkuLotQcProcessService : SkuLotQcBaseProcessService
    {
        public  SkuLotQcProcessService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }
        /// <summary>
        ///  业务流程
        /// </summary>
        public override string Flow { get { return QcFlow.Qc; } }
        /// <summary>
        /// 创建质检单
        /// </summary>
        protected override void CreateQc()
        {
            //未生成质检单的收货数据，进行生成质检明细单
            var rdhs = _receiptRelatedData.GetRDHs(x => x.IS_GENERATE_QC != "Y");
            if (rdhs.IsEmpty())
                return;
            // Relies on SetReceiptId in the base class having already registered the receipt in
            // the cache; when every row is already marked, nothing is created.
            _receiptQcAppService.CreateRecivedQcDetails(_receiptRelatedData.OrderId, rdhs);
        }
    }
}
