/*
 * Handles the quality-control side of inbound receiving. It applies owner-configured default
 * values to a new QC header and its detail, and works out how many units to sample from a QC rule.
 * It also recomputes a QC order's status and moves the receipt flow on, blocks work on a pre-QC
 * order whose receipt is already finished, and fills a QC history message with user names and
 * vendor data. Repositories and processors come from a work context, which is passed in, built
 * from warehouse settings, or taken from the _unity field. The status methods return error text
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Model;
using System.ServiceModel;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using System.Transactions;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Configuration;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {
        /// <summary>
        /// 创建四级质检单(如果未初始化则 不处理任何事情)
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="receiptModel"></param>
        /// <param name="qcModel"></param>
        /// <param name="qcDetailModel"></param>
        private void CreateQcSetDefaultRuleData(IWmsWorkContext unity, ReceiptEditDTO receiptModel, qc qcModel, qc_detail qcDetailModel)
        {
            // The header and detail processors are resolved separately, so default rules for the
            // QC header and for the QC detail are configured and applied independently.
            DataDefaultRuleQcProcessor dataDefaultRuleProcessor = unity.Resolve<DataDefaultRuleQcProcessor>();
            DataDefaultRuleQcDetailProcessor dataDefaultRuleDetailProcessor = unity.Resolve<DataDefaultRuleQcDetailProcessor>();
            CrudRepository<receipt_detail> rdcr = unity.Resolve<CrudRepository<receipt_detail>>();
            CacheOwnerInfo skuCacheInfo = unity.Resolve<CacheOwnerInfo>();

            // Init loads the owner's rules, and HasSetting decides whether anything runs. With no
            // rules, the header keeps the values it already has.
            dataDefaultRuleProcessor.Init(qcModel.OWNER_ID);
            if (dataDefaultRuleProcessor.HasSetting)
            {
                // All source data (receipt, then QC) is handed to the processor before
                // SetDataDefault writes defaults onto qcModel, so rules can read those values.
                dataDefaultRuleProcessor.SetReceiptData(receiptModel);
                dataDefaultRuleProcessor.SetQcData(qcModel);
                dataDefaultRuleProcessor.SetDataDefault<qc>(qcModel);
            }
            // Initialised with the detail's own OWNER_ID rather than the header's, so a detail can
            // pick up a different rule set.
            dataDefaultRuleDetailProcessor.Init(qcDetailModel.OWNER_ID);
            if (dataDefaultRuleDetailProcessor.HasSetting)
            {
                // The SKU must be registered in the cache before BuildDTO, so the built DTO
                // contains this owner and SKU pair.
                skuCacheInfo.RegisterSku(qcDetailModel.OWNER_ID, qcDetailModel.SKU_ID);
                dataDefaultRuleDetailProcessor.SetSkuData(skuCacheInfo.BuildDTO());
                dataDefaultRuleDetailProcessor.SetReceiptData(receiptModel);
                // The receipt line is found by receipt id plus receipt line id and mapped to an
                // edit DTO, giving detail rules access to receipt-line fields.
                var detailModel = rdcr.GetByID(qcDetailModel.RECEIPT_ID, qcDetailModel.RECEIPT_LINE_ID);
                dataDefaultRuleDetailProcessor.SetReceiptDetailData(SCM.WMS7.DTO.AutoMapper.BuilderDTO<ReceiptDetailEditDTO>(detailModel));
                dataDefaultRuleDetailProcessor.SetQcData(qcModel);
                dataDefaultRuleDetailProcessor.SetQcDetailData(qcDetailModel);
                // Defaults are applied last, after the SKU, receipt, receipt line, QC header and
                // QC detail data are all set.
                dataDefaultRuleDetailProcessor.SetDataDefault<qc_detail>(qcDetailModel);
            }
        }

        /// <summary>
        /// 计算质检数量(抽样)
        /// </summary>
        /// <param name="qrdmodel"></param>
        /// <param name="receivedqty"></param>
        /// <param name="isWeighted"></param>
        /// <returns></returns>
        public decimal GetQcQtyByQcRule(qc_rule_detail qrdmodel, decimal receivedqty, string isWeighted)
        {
            // A null rule yields 0, meaning nothing is sampled.
            decimal qty = 0;
            if (qrdmodel == null)
            {
                qty = 0;
            }
            else
            {
                // A positive fixed sample quantity takes priority and is capped at the received
                // quantity, e.g. sample 5 with 3 received gives 3.
                decimal sampleQty = SCM.WMS7.Service.Common.CommonMethod.GetDecValue(qrdmodel.SAMPLING_QTY);
                if (sampleQty > 0)
                {
                    qty = receivedqty >= sampleQty ? sampleQty : receivedqty;
                }
                // The percentage fallback runs when no fixed sample is set, and also when the
                // received quantity is 0, in which case it yields 0 again.
                if (qty == 0)
                {
                    // Example: 15 percent of 10 received gives 1.5. For non-weighted goods ("N")
                    // any fraction is rounded up to 2. Weighted goods keep 1.5.
                    qty = SCM.WMS7.Service.Common.CommonMethod.GetDecValue(qrdmodel.QC_PERCENTAGE) * (decimal)0.01 * receivedqty;
                    if ((SCM.WMS7.Service.Common.CommonMethod.GetDecValue(qrdmodel.QC_PERCENTAGE) * (decimal)0.01 * receivedqty) % 1 > 0 && isWeighted == "N")
                    {
                        qty = (int)(qty) + 1;
                    }
                }
                // The maximum cap is applied before the minimum floor, so a positive minimum wins,
                // even above the received quantity. For example, min 3 turns 2 into 3.
                if (SCM.WMS7.Service.Common.CommonMethod.GetDecValue(qrdmodel.MAX_QC_QTY) > 0)
                {
                    qty = qty > SCM.WMS7.Service.Common.CommonMethod.GetDecValue(qrdmodel.MAX_QC_QTY) ? SCM.WMS7.Service.Common.CommonMethod.GetDecValue(qrdmodel.MAX_QC_QTY) : qty;
                }
                if (SCM.WMS7.Service.Common.CommonMethod.GetDecValue(qrdmodel.MIN_QC_QTY) > 0)
                {
                    qty = qty < SCM.WMS7.Service.Common.CommonMethod.GetDecValue(qrdmodel.MIN_QC_QTY) ? SCM.WMS7.Service.Common.CommonMethod.GetDecValue(qrdmodel.MIN_QC_QTY) : qty;
                }
            }
            return qty;
        }
        /// <summary>
        ///  对质检单的质检状态进行 刷新  如果是前置质检的情况则判断 是否自动上架 自动过账
        /// </summary> 
        /// <param name="qcid"></param>
        public string UpdateQcStatus(string qcid, WHConfigQueryDTO wh = null, bool IsForward = false, bool isUpdateFlow = true)
        {
            // Errors are collected as text. An empty string means success, so callers must check
            // the return value rather than catch exceptions.
            string errorMsg = string.Empty;
            // wh is passed by reference to build the context, and the same wh is handed on to the
            // receipt-status update below.
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref wh);
            var qccr = unity.Resolve<CrudRepository<qc>>();
            var qcdcr = unity.Resolve<CrudRepository<qc_detail>>();
            var rdcr = unity.Resolve<CrudRepository<receipt>>();
            var rdhcr = unity.Resolve<CrudRepository<receipt_detail_history>>();
            InboundCommonMethod inbmethod = unity.Resolve<InboundCommonMethod>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var crf = unity.Resolve<CrudRepositoryBase>();
            try
            {
                var qcModel = qccr.GetByID(qcid);
                // The status is recomputed from the QC order's current state rather than being
                // supplied by the caller. The inspector and time are then stamped as the login
                // user and now.
                int qcStatus = inbmethod.GetQcStatus(qcid, unity);
                qcModel.QC_STATUS_SC = qcStatus;
                qcModel.QC_BY = UserContext.GetLoginUser().UserID;
                qcModel.QC_DATE = DateTime.Now;
                // Committed before the receipt update, so the new QC status stays saved even if
                // the receipt flow update fails and only adds an error message.
                uow.Commit();

                if (isUpdateFlow)
                {
                    // Any message returned by the receipt-status update is appended to the error
                    // text.
                    errorMsg += inbmethod.UpdateReceiptStatusAsync(qcModel.RECEIPT_ID, ReceiptStep.Qc, wh, IsForward);
                }
            }
            catch (Exception e)
            {
                errorMsg += e.Message;
            }
            return errorMsg;

        }

        /// <summary>
        /// Same refresh as UpdateQcStatus, but it uses the _unity field. It can also reopen the QC
        /// step of the receipt process when a completed QC order becomes incomplete again.
        /// </summary>
        public string UpdateQcStatusNew(string qcid, bool IsForward = false, bool isUpdateFlow = true)
        {
            string errorMsg = string.Empty;
            var qccr = _unity.Resolve<CrudRepository<qc>>();
            var qcdcr = _unity.Resolve<CrudRepository<qc_detail>>();
            var rdcr = _unity.Resolve<CrudRepository<receipt>>();
            var rdhcr = _unity.Resolve<CrudRepository<receipt_detail_history>>();
            var crf = _unity.Resolve<CrudRepositoryBase>();
            var inbmethod = _unity.Resolve<InboundCommonMethod>();
            var uow = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            try
            {
                var qcModel = qccr.GetByID(qcid);
                // The receipt is loaded up front because its RECEIPT_ID drives the flow update
                // below.
                var receiptmodel = rdcr.GetByID(qcModel.RECEIPT_ID);
                int qcStatus = inbmethod.GetQcStatus(qcid, _unity);
                // The previous status is captured before it is overwritten, so a step back from
                // Complete can be detected.
                int oldStatus = qcModel.QC_STATUS_SC;
                qcModel.QC_STATUS_SC = qcStatus;
                qcModel.QC_BY = UserContext.GetLoginUser().UserID;
                qcModel.QC_DATE = DateTime.Now;

                if (isUpdateFlow)
                {
                    //当oldstatus为完全质检 新状态是非完全质检 刷新流程节点状态为处理中
                    if (oldStatus == QcStatus.Complete && qcStatus != QcStatus.Complete)
                    {
                        // Finds the receipt's process row for the QC step. Only a row already
                        // marked Complete is reopened, as Processing with its end date cleared.
                        var receiptTask = crf.Get<receipt_process_list>(d => d.RECEIPT_ID == qcModel.RECEIPT_ID && d.EXECUTE_RPSTEP_SC == ReceiptStep.Qc, false);
                        if (receiptTask != null && receiptTask.PROCESS_STATUS == ProcessStatus.Complete)
                        {
                            receiptTask.PROCESS_STATUS = ProcessStatus.Processing;
                            receiptTask.EXECUTE_E_DATE = null;
                        }
                        // In this branch the QC changes and the reopened step are committed
                        // together. Otherwise this method does not commit before
                        // UpdateReceiptStatus, which receives the same _unity.
                        uow.Commit();
                    }

                    // The receipt status is updated with the login user, session id and the shared
                    // context, and its message is appended to the error text.
                    errorMsg += inbmethod.UpdateReceiptStatus(receiptmodel.RECEIPT_ID, ReceiptStep.Qc, IsForward, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), null, _unity, false);
                }
                else
                {
                    // With no flow update, only the QC header changes are committed.
                    uow.Commit();
                }



            }
            catch (Exception e)
            {
                errorMsg += e.Message;
            }
            return errorMsg;
        }

        /// <summary>
        /// Returns quietly unless a check fails. It throws BusinessException when the QC order is
        /// missing, or when it is a pre-QC order whose receipt is missing or already Received,
        /// Cancelled or Closed.
        /// </summary>
        public void CheckPrecQcLock(string qcid, IWmsWorkContext unity)
        {
            var qccr = unity.Resolve<CrudRepository<qc>>();
            var rcr = unity.Resolve<CrudRepository<receipt>>();
            var qcModel = qccr.GetByID(qcid);
            if (qcModel == null)
            {
                throw new BusinessException(string.Format(C.R("Inbound_000138"), qcid));
            }
            // The flow code is compared in upper case, so "preqc" and "PREQC" are treated alike.
            // Other flows are not checked against the receipt.
            if ("PREQC".Equals(qcModel.QC_FLOW_SC.ToUpper()))
            {
                var receiptmodel = rcr.GetByID(qcModel.RECEIPT_ID);
                if (receiptmodel == null)
                {
                    throw new BusinessException(string.Format(C.R("Inbound_000139"), qcid, qcModel.RECEIPT_ID));
                }
                if (receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.Received || receiptmodel.RECEIPT_STATUS_SC == CommonStatus.Cancelled || receiptmodel.RECEIPT_STATUS_SC == CommonStatus.Closed)
                {
                    // A localized status label is chosen per status so the exception states why
                    // the receipt is locked.
                    string statusTxt = string.Empty;
                    if (receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.Received)
                    {
                        statusTxt = C.R("Processor_DetailProcessor_000009");
                    }
                    else if (receiptmodel.RECEIPT_STATUS_SC == CommonStatus.Cancelled)
                    {
                        statusTxt = C.R("Processor_000071");
                    }
                    else if (receiptmodel.RECEIPT_STATUS_SC == CommonStatus.Closed)
                    {
                        statusTxt = C.R("Processor_BillingPayStatement_000003");
                    }
                    throw new BusinessException(string.Format(C.R("Inbound_000140"), qcid, qcModel.RECEIPT_ID, statusTxt));
                }
            }
        }

        /// <summary>
        /// Replaces the user ids on the message with user names from the role-management service,
        /// and copies the vendor from the receipt.
        /// </summary>
        public void FullMessageInfo(IWmsWorkContext unity, QcDetailHistoryEditDTO messageObj, string TTID)
        {
            // One page of 10 is enough because at most four distinct user ids are queried.
            SearchParameters searchParameters = new SearchParameters()
            {
                PageInfo = new PageInfo()
                {
                    CurrentPage = 1,
                    IsPaging = true,
                    PageSize = 10,
                    SortDirection = "",
                    SortField = "",
                    TotalCount = 0

                }
            };
            searchParameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "TTID",
                Method = QueryMethod.Equal,
                Value = TTID
            });
            // Up to four ids, which may repeat, are looked up in one call, scoped by TTID above.
            searchParameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "UserID",
                Method = QueryMethod.In,
                Value = new string[] { messageObj.QC_BY, messageObj.CREATED_BY, messageObj.CONFIRM_BY, messageObj.UPDATED_BY }
            });
            List<DTOQueryUserInfo> users = SCMRoleManageClinet.GetInstance().GetUsers(searchParameters);
            // Each field is replaced only when a matching user with a non-empty name is found.
            // Otherwise the id stays in place.
            DTOQueryUserInfo qid = users.FirstOrDefault(n => n.UserID.Equals(messageObj.QC_BY));
            if (qid != null && !string.IsNullOrEmpty(qid.UserName))
            {
                messageObj.QC_BY = qid.UserName;
            }

            DTOQueryUserInfo cid = users.FirstOrDefault(n => n.UserID.Equals(messageObj.CREATED_BY));
            if (cid != null && !string.IsNullOrEmpty(cid.UserName))
            {
                messageObj.CREATED_BY = cid.UserName;
            }

            DTOQueryUserInfo conid = users.FirstOrDefault(n => n.UserID.Equals(messageObj.CONFIRM_BY));
            if (conid != null && !string.IsNullOrEmpty(conid.UserName))
            {
                messageObj.CONFIRM_BY = conid.UserName;
            }

            DTOQueryUserInfo upid = users.FirstOrDefault(n => n.UserID.Equals(messageObj.UPDATED_BY));
            if (upid != null && !string.IsNullOrEmpty(upid.UserName))
            {
                messageObj.UPDATED_BY = upid.UserName;
            }

            // Vendor id and name are copied only when the receipt exists and the value is
            // non-empty, so existing message values are not blanked.
            var rcr = unity.Resolve<CrudRepository<receipt>>();
            var receiptModel = rcr.GetByID(messageObj.RECEIPT_ID);
            if (receiptModel != null)
            {
                if (!string.IsNullOrEmpty(receiptModel.VENDOR_ID))
                {
                    messageObj.VENDOR_ID = receiptModel.VENDOR_ID;
                }
                if (!string.IsNullOrEmpty(receiptModel.VENDOR_NAME))
                {
                    messageObj.VENDOR_NAME = receiptModel.VENDOR_NAME;
                }
            }
        }

    }
}
