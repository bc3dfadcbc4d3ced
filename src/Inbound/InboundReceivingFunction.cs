/*
 * Receives one loaded receipt line, or cancels the receiving recorded in one history row, by
 * handing every entity the caller already loaded to an InboundFunction resolved from the work
 * context. The class keeps one piece of state, the receipt options, which are set through a
 * separate call. Both operations are pass-throughs that add no checks, loading or saving of their
 * own.
 */
using Quantum.Framework.Util;
using SCM.Contract.Common.Util;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound.Processor.Helper;

namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// Receiving and cancel-receiving of one loaded line, through InboundFunction; the receipt options
    /// stay null until SetRecevingOptions is called.
    /// </summary>
    public class InboundReceivingFunction : IInboundReceivingFunction
    {
        /// <summary>
        /// Holds whatever reference was last passed to SetRecevingOptions; it is instance state, so
        /// one instance carries one set of options across both operations.
        /// </summary>
        private ReceiptOptions options;

        /// <summary>
        /// 设置单据处理选项参数
        /// </summary>
        public void SetRecevingOptions(ReceiptOptions options)
        {
            // A second call overwrites the first, and a null argument is stored as is.
            this.options = options;
        }

        /// <summary>
        /// 一般收货: the line is received by InboundFunction.ExecuteReceiving, which takes the same loaded entities.
        /// </summary>
        public void Receiving(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, receipt receiptmodel, receipt_detail detailmodel,
            receipt_detail_lot detaillotmodel, owner ownerModel, sku skumodel, sku_rule skuRuleModel, List<lot_template_detail> lottemplatedetailList,
            List<owner_alr_setting> owneraltsettingList, owner_work_setting owsmodel, sku_loc skuloc, ReceiptEditDTO RDto, SkuEditDTO skuDto,
            validation_in_rule validationinrulemodel, List<validation_in_rule_detail> validationinruledetail, List<validation_in_rule_o_filter> valudationRuleOfilter,
            List<validation_in_rule_sku_filter> valudationRuleSkufilter, WHConfigQueryDTO wh, InvKey receivingInfo = null, LotAttributeEditDTO lotAttributeInfo = null)
        {
            // InboundFunction is resolved anew from unity on every call and receives all arguments
            // in the same order; when receivingInfo or lotAttributeInfo are omitted, null is
            // forwarded for them. Nothing here commits _unitofWork.
            unity.Resolve<InboundFunction>().ExecuteReceiving(unity, _unitofWork, receiptmodel, detailmodel, detaillotmodel, ownerModel, skumodel, skuRuleModel,
                lottemplatedetailList, owneraltsettingList, owsmodel, skuloc, RDto, skuDto, validationinrulemodel, validationinruledetail, valudationRuleOfilter,
                valudationRuleSkufilter, wh, receivingInfo, lotAttributeInfo);
        }

        /// <summary>
        /// 取消收货 of one history row: InboundFunction.ExecuteCancelReceiving, which takes the same loaded entities.
        /// </summary>
        public void CancelReceiving(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, receipt_detail_history rdhmodel, List<putaway_task_detail> cancelTasks,
            receipt_detail detailmodel, receipt_detail_lot detailmodellot, List<putaway_detail> PutawayList, List<putaway_task_detail> PutawayTaskList,
            qc_detail qcdetailmodel, location locModel, owner_work_setting settingModel, List<receipt_process_list> receiptProcess,
            List<receipt_serial_detail_history> serialhislist, receipt_detail_lpn receiptdetaillpnmodel, WHConfigQueryDTO wh = null)
        {
            // Same pattern as Receiving: wh defaults to null and is forwarded unchanged, so the
            // callee sees null when the caller omits it.
            unity.Resolve<InboundFunction>().ExecuteCancelReceiving(unity, _unitofWork, rdhmodel, cancelTasks, detailmodel, detailmodellot, PutawayList,
                PutawayTaskList, qcdetailmodel, locModel, settingModel, receiptProcess, serialhislist, receiptdetaillpnmodel, wh);
        }
    }
}
