/*
 * Adjusts receipts and shipping orders and looks up stock-up rules. UpdateReceiptDetailQty only
 * works on receipts marked FromOms. It can lower the expected quantity on receipt lines, then
 * rebuilds the header totals from every line. When lines become received, it completes process
 * steps and pushes status to a background sync. CancelShippingDetail closes shipping order lines
 * that have nothing picked or shipped, then resets the order's process steps.
 * SearchStockupRuleDetail returns the stock-up rule bound to an SKU and owner. The two updating
 * methods resolve their unit of work and repositories from unity, change the loaded entities, and
 * call Commit once at the end.
 */
using Autofac;
using Nest;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.Model.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Edit.LE;
using SCM.WMS7.DTO.Edit.ShippingDocumentMananger;
using SCM.WMS7.DTO.Edit.StockCheck;
using SCM.WMS7.DTO.Edit.Swagger;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ModelCommon;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.AutoDispatch;
using SCM.WMS7.DTO.Query.CheckData;
using SCM.WMS7.DTO.Query.DataInterface;
using SCM.WMS7.DTO.Query.LE;
using SCM.WMS7.DTO.Query.RePacking;
using SCM.WMS7.DTO.Query.ShippingDocmanager;
using SCM.WMS7.DTO.Query.WMS_SHARE;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Command;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
        /// <summary>
        /// Returns an empty string on success, or an accumulated localized message. It never raises
        /// a line's expected quantity and never adds or removes lines.
        /// </summary>
        public string UpdateReceiptDetailQty(string inboundId, List<receipt_detail> details)
        {
            string errMsg = string.Empty;
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();

            UnitOfWork<scmwmsContext> uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            CrudRepository<receipt> receiptRepo = unity.Resolve<CrudRepository<receipt>>();
            CrudRepository<receipt_detail> receiptDetailRepo = unity.Resolve<CrudRepository<receipt_detail>>();
            CrudRepository<receipt_process_list> receiptProcListRepo = unity.Resolve<CrudRepository<receipt_process_list>>();
            var _incommonmethod = unity.Resolve<InboundCommonMethod>();

            // Only FromOms receipts that are neither Cancelled nor Closed qualify. Otherwise the
            // formatted message is returned before any field is changed.
            receipt receiptmodel = receiptRepo.Get(x => x.INBOUND_ID == inboundId && x.RECEIPT_FROM_SC == "FromOms" && x.RECEIPT_STATUS_SC != CommonStatus.Cancelled && x.RECEIPT_STATUS_SC != CommonStatus.Closed, false);

            if (receiptmodel == null)
            {
                errMsg += string.Format(C.R("CustomsDeclaration_000337"), inboundId);
                return errMsg;
            }

          
            // All lines of the receipt are loaded, not only those in details, because the header
            // totals below are rebuilt from every line.
            List<receipt_detail> receiptdetaillist = receiptDetailRepo.GetByQuery(d => d.RECEIPT_ID == receiptmodel.RECEIPT_ID);

            if (receiptdetaillist.Count==0)
            {
                errMsg += string.Format(C.R("CustomsDeclaration_000342"), inboundId);
                return errMsg;
            }
                               
            bool IsReceived = false;
            // Header totals are zeroed here and summed again after the loop. A return inside the
            // loop exits before Commit is called.
            receiptmodel.TOTAL_EXPECTED_QTY = 0;
         
            receiptmodel.TOTAL_AMOUNT = 0;
           
            receiptmodel.TOTAL_GROSS_WGT = 0;
          
            receiptmodel.TOTAL_NET_WGT = 0;
           
            receiptmodel.TOTAL_VOLUME = 0;

            foreach (var argDetail in details)
            {
                // A zero or negative quantity is refused at once. So is a line id that does not
                // belong to this receipt.
                if (argDetail.EXPECTED_QTY <= 0 )            
                {
                    errMsg += string.Format(C.R("CustomsDeclaration_000343"), inboundId); 
                    return errMsg;
                }
                receipt_detail item = receiptdetaillist.FirstOrDefault(x=>x.INBOUND_LINE_ID== argDetail.INBOUND_LINE_ID);                                                                                              
                if (item == null)
                {
                    errMsg += string.Format(C.R("CustomsDeclaration_000344"), inboundId); 
                    return errMsg;
                }
                          
                // The accepted range runs from RECEIVED_QTY up to the current EXPECTED_QTY:
                // expected 10 with 6 received allows 6 through 10. A value outside that range ends
                // the loop with break, not return. Lines already changed are still totaled and
                // committed, and the message is returned with them.
                if (argDetail.EXPECTED_QTY < item.RECEIVED_QTY)
                {
                    errMsg += string.Format(C.R("CustomsDeclaration_000345"), inboundId); 
                    break;
                }
                if (argDetail.EXPECTED_QTY > item.EXPECTED_QTY)
                {
                    errMsg += string.Format(C.R("CustomsDeclaration_000346"), inboundId);  
                    break;
                }                                               
                // Line totals are recomputed from the unit figures only when the quantity actually
                // changes. For example, lowering 10 to 8 at UNIT_PRICE 2.5 gives TOTAL_AMOUNT 20.
                if (item.EXPECTED_QTY != argDetail.EXPECTED_QTY)
                {
                    item.EXPECTED_QTY = argDetail.EXPECTED_QTY; //修改预期量
                    item.TOTAL_AMOUNT = item.EXPECTED_QTY * item.UNIT_PRICE;
                    item.TOTAL_GROSS_WGT = item.EXPECTED_QTY * item.GROSS_WGT;
                    item.TOTAL_NET_WGT = item.EXPECTED_QTY * item.NET_WGT;
                    item.TOTAL_VOLUME = item.EXPECTED_QTY * item.VOLUME;

                    item.UPDATED_DATE = DateTime.Now;
                    item.UPDATED_BY = user.UserID;
                    // When the new expectation equals what has already been received, the line
                    // becomes Received. IsReceived then starts the sync even if other lines are
                    // still open.
                    if (item.EXPECTED_QTY== item.RECEIVED_QTY)
                    {
                        item.RECEIPT_STATUS_SC = ReceiptStatus.Received;
                        IsReceived = true;
                    }
                }              
            }

            // Untouched lines are summed too, so the header covers the whole receipt.
            foreach (receipt_detail d in receiptdetaillist)
            {
                //明细数量或者金额有变动       
                receiptmodel.TOTAL_EXPECTED_QTY = receiptmodel.TOTAL_EXPECTED_QTY + d.EXPECTED_QTY;          
                receiptmodel.TOTAL_AMOUNT = receiptmodel.TOTAL_AMOUNT + d.TOTAL_AMOUNT;                               
                receiptmodel.TOTAL_GROSS_WGT = receiptmodel.TOTAL_GROSS_WGT + d.TOTAL_GROSS_WGT;                         
                receiptmodel.TOTAL_NET_WGT = receiptmodel.TOTAL_NET_WGT + d.TOTAL_NET_WGT;
                receiptmodel.TOTAL_VOLUME = receiptmodel.TOTAL_VOLUME + d.TOTAL_VOLUME;
            }

            receiptmodel.UPDATED_DATE = DateTime.Now;
            receiptmodel.UPDATED_BY = user.UserID;

            // Only when every line is Received does the header become Received. An operation
            // record is then written, and the step whose EXECUTE_RPSTEP_SC matches the new header
            // status is completed.
            if (receiptdetaillist.All(x => x.RECEIPT_STATUS_SC == ReceiptStatus.Received))
            {
                receiptmodel.RECEIPT_STATUS_SC = ReceiptStatus.Received;
                _incommonmethod.ReceiptOperation(receiptmodel.RECEIPT_ID, C.R("成功"), C.R("入库订单"), C.R("收货完成") + " " + C.R("入库订单明细"), unity, uow);
                var steps = receiptProcListRepo.GetByQuery(d => d.RECEIPT_ID == receiptmodel.RECEIPT_ID);
                var stepmodel = steps.Where(d => d.EXECUTE_RPSTEP_SC == receiptmodel.RECEIPT_STATUS_SC).FirstOrDefault();
                SetReceiptProcess(unity, receiptmodel.RECEIPT_ID, stepmodel, steps, user.UserID);

                IsReceived = true;
            }

           // Commit runs before the background sync is started.
           uow.Commit(true);
            if (IsReceived == true)
            {
                string UserSessionID = UserContext.GetUserSessionID();
                TaskContextWithWh task = new TaskContextWithWh(unity);

                // Inside the task, SetTaskContext is called before SyncUpdateOMSStatus, which gets
                // the header and all its lines.
                ScopedTask TK = new ScopedTask(() =>
                {
                    task.SetTaskContext();
                    _incommonmethod.SyncUpdateOMSStatus(unity, receiptmodel, receiptdetaillist, null, true);
                });
                TK.Start();
            }

            return errMsg;                                                               
        }

        /// <summary>
        /// Completes the receipt's process step (as BaseInfoService.SetReceiptProcess) and refreshes the
        /// header's operation flow; the caller commits.
        /// </summary>
        private void SetReceiptProcess(IWmsWorkContext unity1, string receiptId, receipt_process_list receipt_process_listmodel, List<receipt_process_list> receiptProcessList, string userId)
        {
            // The begin, end and update dates all receive the same moment.
            var receiptrepository = unity1.Resolve<CrudRepository<receipt_process>>();
            receipt_process_listmodel.PROCESS_STATUS = ProcessStatus.Complete;
            receipt_process_listmodel.EXECUTE_B_DATE = receipt_process_listmodel.EXECUTE_E_DATE = receipt_process_listmodel.UPDATED_DATE = DateTime.Now;
            receipt_process_listmodel.UPDATED_BY = userId;
            var receipt = receiptrepository.GetByID(receiptId);
            if (receipt != null)
            {
                // The step passed in is an element of receiptProcessList, so its Complete status
                // is already part of the list this flow is computed from.
                receipt.RECEIPT_OPERATION_FLOW = Common.CommonMethod.GetOperationFlowStatus(receiptId, receipt.RECEIPT_OPERATION_FLOW, receiptProcessList, "IN");
                receiptrepository.Update(receipt);
            }
        }

        /// <summary>
        /// 取消发货单数量
        /// </summary>       
        public void CancelShippingDetail(string OUTBOUND_ID, List<shipping_order_detail> details)
        { 
            // A BusinessException on any line leaves the method before Commit is reached.
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();

            UnitOfWork<scmwmsContext> uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            CrudRepositoryBase repo = unity.Resolve<CrudRepositoryBase>();
          
            shipping_order shippingmodel= repo.Get<shipping_order>(x=>x.OUTBOUND_ID== OUTBOUND_ID);

            if (shippingmodel == null) throw new BusinessException(C.R(OUTBOUND_ID + ",未匹配到需要关闭的入库单"));
          
            var detailtemps = shippingmodel.shipping_order_detail;

            foreach (var item in details)
            {

                // Each incoming OUTBOUND_LINE_ID is matched against the order's LINE_ID.
                var detail = detailtemps.FirstOrDefault(a => a.LINE_ID == item.OUTBOUND_LINE_ID);

                if (detail == null)
                { throw new BusinessException(C.R(string.Format("OMS明细行号{0}未匹配到明细", item.OUTBOUND_LINE_ID))); }

                // Lines that are already Cancelled or Closed are skipped without error, so a
                // repeated request passes.
                if (detail .ORDER_STATUS_SC != CommonStatus.Cancelled && detail.ORDER_STATUS_SC != CommonStatus.Closed)
                {

                    if (detail.ORDER_STATUS_SC == OrderStatus.Shipped)
                    {
                        throw new BusinessException(C.R(string.Format("OMS明细行号{0},外部行号{1}已发货，不允许关闭", item.OUTBOUND_LINE_ID,detail.EXTERNAL_LINE_ID)));
                    }

                    if (detail.PICKED_QTY > 0)
                    {
                        throw new BusinessException(C.R(string.Format("OMS明细行号{0},外部行号{1}拣货量大于0，不允许关闭", item.OUTBOUND_LINE_ID, detail.EXTERNAL_LINE_ID)));                        
                    }

                    // The requested quantity must equal ordered minus shipped, with nulls counted
                    // as zero. For example, ORDER_QTY 10 with SHIPPED_QTY null needs a request of
                    // exactly 10.
                    if (item.ORDER_QTY != (detail.ORDER_QTY.GetValueOrDefault() - detail.SHIPPED_QTY.GetValueOrDefault()))
                    {
                        throw new BusinessException(C.R(string.Format("OMS明细行号{0},外部行号{1}关闭数量不等于未发货量，不允许关闭", item.OUTBOUND_LINE_ID, detail.EXTERNAL_LINE_ID))); ;
                    }                                        

                    detail.ORDER_STATUS_SC = CommonStatus.Closed;
                    detail.UPDATED_BY = user.UserID;
                    detail.UPDATED_DATE = DateTime.Now;
                    // The stock-up rows for this order and line are deleted along with closing the
                    // line.
                    repo.Delete<shipping_stockup_detail>(q => q.SHIPPING_ORDER_ID == shippingmodel.SHIPPING_ORDER_ID && q.ORDER_LINE_ID ==(detail.LINE_ID));
                }
            }

            //更改订单状态
            if (shippingmodel.shipping_order_detail.All(a => a.ORDER_STATUS_SC == CommonStatus.Closed))
            {
                // Reached only when every line is Closed. A Cancelled line fails that test, so an
                // order with one keeps its header status.
                shippingmodel.ORDER_STATUS_SC = CommonStatus.Closed;
                shippingmodel.UPDATED_DATE = DateTime.Now;
                shippingmodel.UPDATED_BY = user.UserID;               
            }

            List<shipping_process_list> steps = repo.GetByQuery<shipping_process_list>(d => d.ORDER_ID == shippingmodel.SHIPPING_ORDER_ID);
             

            foreach (var itemstp in steps)
            {
                // Steps that match the header's status, or that are New, are marked Complete.
                // Every other step is reset to New, so the list follows whatever status the header
                // holds now.
                if ((itemstp.EXECUTE_OPSTEP_SC == shippingmodel.ORDER_STATUS_SC) || itemstp.EXECUTE_OPSTEP_SC == CommonStatus.New)
                {
                    //根据订单状态，关闭订单处理步骤节点
                    itemstp.PROCESS_STATUS = ProcessStatus.Complete;
                }
                else
                {
                    itemstp.PROCESS_STATUS = ProcessStatus.New;
                }

                itemstp.EXECUTE_B_DATE = itemstp.EXECUTE_E_DATE = itemstp.UPDATED_DATE = DateTime.Now;
                itemstp.UPDATED_BY = user.UserID;
            }

            // The shipping process row is keyed by SHIPPING_ORDER_ID. Its flow is recomputed as
            // type OT from the steps updated above.
            shipping_process reciptprocmodel = repo.GetByID<shipping_process>(shippingmodel.SHIPPING_ORDER_ID);
            if (reciptprocmodel != null)
            {
                //根据订单整体进度判断
                reciptprocmodel.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(receiptId, reciptprocmodel.ORDER_OPERATION_FLOW, steps, "OT");
                repo.Update<shipping_process>(reciptprocmodel);
            }

            uow.Commit(true);
        }

        /// <summary>
        /// 查找SKU上架和货补规则
        /// </summary>
        public Tuple<StockupRuleEditDTO, List<StockupRuleDetailQueryDTO>> SearchStockupRuleDetail(string skuId, string ownId)
        {    
            // A null or empty SKU or owner id is refused before any query runs.
            if (string.IsNullOrEmpty(skuId)) { throw new BusinessException(C.R("CustomsDeclaration_000286"));}

            if (string.IsNullOrEmpty(ownId)) { throw new BusinessException(C.R("CustomsDeclaration_000348"));}

            //查询和SKU绑定的上架和货补规则头
            var skurule = this.repo.Get<sku_rule>(o => o.SKU_ID == skuId && o.OWNER_ID == ownId);
            if (skurule == null) { throw new BusinessException(C.R("CustomsDeclaration_000349"));}

            // A missing sku_rule and a missing or inactive stockup_rule raise the same message
            // key, so a caller cannot tell them apart.
            var query = this.repo.Get<stockup_rule>(o => o.IS_ACTIVE == "Y" && o.STOCKUP_RULE_ID == skurule.STOCKUP_RULE_ID);
            if (query == null) { throw new BusinessException(C.R("CustomsDeclaration_000349"));}
            StockupRuleEditDTO stockupRule = SCM.WMS7.DTO.AutoMapper.Map<stockup_rule, StockupRuleEditDTO>(query, true);

            //查询上架和货补规则明细
            var ls = repo.GetQueryableByQuery<stockup_rule_detail>(o => o.STOCKUP_RULE_ID == query.STOCKUP_RULE_ID).ToList();
            var list = SCM.WMS7.DTO.AutoMapper.Map<List<stockup_rule_detail>, List<StockupRuleDetailQueryDTO>>(ls, true);

            return new Tuple<StockupRuleEditDTO, List<StockupRuleDetailQueryDTO>>(stockupRule, list);
        }

    }
}
