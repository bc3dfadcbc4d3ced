/*
 * Receiving and cancel-receiving contract whose two main calls take the work context, a shared
 * unit of work, and every related entity and rule list as arguments. SetRecevingOptions supplies a
 * ReceiptOptions object apart from those calls.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inbound
{
    public interface IInboundReceivingFunction
    {
        void SetRecevingOptions(ReceiptOptions options);

        /// <summary>
        /// The caller passes the receipt, detail, lot, owner, sku, rule, settings and validation
        /// records together with the unit of work. receivingInfo and lotAttributeInfo default to
        /// null, so callers may omit them.
        /// </summary>
        void Receiving(
            IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> _unitofWork,
            receipt receiptmodel,
            receipt_detail detailmodel,
            receipt_detail_lot detaillotmodel,
            owner ownerModel,
            sku skumodel,
            sku_rule skuRuleModel,
            List<lot_template_detail> lottemplatedetailList,
            List<owner_alr_setting> owneraltsettingList,
            owner_work_setting owsmodel,
            sku_loc skuloc,
            ReceiptEditDTO RDto,
            SkuEditDTO skuDto,
            validation_in_rule validationinrulemodel,
            List<validation_in_rule_detail> validationinruledetail,
            List<validation_in_rule_o_filter> valudationRuleOfilter,
            List<validation_in_rule_sku_filter> valudationRuleSkufilter,
            WHConfigQueryDTO wh,
            InvKey receivingInfo = null,
            LotAttributeEditDTO lotAttributeInfo = null);

        /// <summary>
        /// Takes a receipt_detail_history row along with putaway, task, QC, location, setting,
        /// process, serial and LPN data; wh defaults to null.
        /// </summary>
        void CancelReceiving(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork,
            receipt_detail_history rdhmodel,
            List<putaway_task_detail> cancelTasks,
            receipt_detail detailmodel,
            receipt_detail_lot detailmodellot,
            List<putaway_detail> PutawayList,
            List<putaway_task_detail> PutawayTaskList,
            qc_detail qcdetailmodel,
            location locModel,
            owner_work_setting settingModel,
            List<receipt_process_list> receiptProcess,
            List<receipt_serial_detail_history> serialhislist,
            receipt_detail_lpn receiptdetaillpnmodel,
            WHConfigQueryDTO wh = null);  

    }
}
