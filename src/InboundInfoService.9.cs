/*
 * Confirms a single quality-check history record. It rejects a missing or closed QC header and an
 * item already marked complete. It then marks the record complete and recomputes the parent detail
 * line's status from its sibling records. If the QC header is already received, it moves inventory
 * to the lot that matches the QC result and updates the receipt history. If not, and damage rules
 * apply, it adjusts the receipt detail lines. Finally it saves the detail and history, logs a
 * posting event and commits the unit of work, which is also committed once per receipt history row
 * inside the received path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Transactions;

using AutoMapper;
using Dapper;

using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

using SCM.Contract.WMS7;
using SCM.Contract.Common;
using SCM.Contract.AutoWork;

using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Display;
using SCM.WMS7.DTO.Client;
using SCM.WMS7.DTO.Condition;


using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Config;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IService.IInboundInfoService
    {
        /// <summary>
        /// Works against the passed work context; isOneKeyQc forces the receipt lot back to OK near
        /// the end, after either branch has run.
        /// </summary>
        private void SaveQcConfirmInfo(DTO_LOGIN_USER_INFO user, qc_detail_history item, IWmsWorkContext unity, bool isOneKeyQc = false)
        {

            //定义局部变量,用于解决  Error defined in closure, compiled as static method in method
            qc_detail_history detailHistoryModel = null;
            qc_detail detailModel = null;

            // Repositories, helper services and the unit of work all come from the same context,
            // so the final Commit at 305 saves the changes queued through them.
            var qcRepository = unity.Resolve<CrudRepository<qc>>();
            var qcDetailRespository = unity.Resolve<CrudRepository<qc_detail>>();
            var qcDetailHistoryRepository = unity.Resolve<CrudRepository<qc_detail_history>>();
            var receiptDetailRepository = unity.Resolve<CrudRepository<receipt_detail>>();
            var receiptDetailLotRepository = unity.Resolve<CrudRepository<receipt_detail_lot>>();
            var receiptDetailHistoryRepository = unity.Resolve<CrudRepository<receipt_detail_history>>();
            var repository = unity.Resolve<CrudRepositoryBase>();
            var skuRepository = unity.Resolve<CrudRepository<sku>>();
            var ownerRepository = unity.Resolve<CrudRepository<owner>>();
            var skuRuleRepository = unity.Resolve<CrudRepository<sku_rule>>();
            var qcRuleDetailRepository = unity.Resolve<CrudRepository<qc_rule_detail>>();
            var ownerWorkSettingRepository = unity.Resolve<CrudRepository<owner_work_setting>>();
            var sysSettingRepository = unity.Resolve<CrudRepository<sys_setting>>();
            var locationRepository = unity.Resolve<CrudRepository<location>>();
            var lotAttributeRepository = unity.Resolve<CrudRepository<lot_attribute>>();
            var lotKeyAttributeRepository = unity.Resolve<CrudRepository<lot_key_attribute>>();
            var lotTemplateDetailRepository = unity.Resolve<CrudRepository<lot_template_detail>>();
            var invTransRepository = unity.Resolve<CrudRepository<inv_trans>>();

            //质检确认
            var inboundFun = unity.Resolve<InboundFunction>();
            var inboundCommonMethod = unity.Resolve<InboundCommonMethod>();

            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var invTransService = unity.Resolve<InvTransRecord>();

            var baseMessageService = unity.Resolve<MessageTool>();
            // The event code is registered here so that SaveStandardPostEventLog at 303 can write
            // under it.
            baseMessageService.RegisterStandardPostEventCode(StandardPostEventCode.QC_DETAIL_HISTORY_CONFIRM);


            detailHistoryModel = null;
            // Assigns a class-level field rather than a local, so the instance resolved from this
            // context stays on the service after the call.
            cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();

            //详情行
            detailModel = qcDetailRespository.GetByID(item.QC_ID, item.QC_LINE_ID);
            // The header is read through the detail's QC_ID, so the detail lookup from item must
            // succeed first.
            var qcModel = qcRepository.GetByID(detailModel.QC_ID);

            if (qcModel == null)
            {
                throw new BusinessException(C.R("InboundInfoService_000261"));
            }
            if (qcModel.QC_STATUS_SC.Equals(CommonStatus.Closed))
            {
                throw new BusinessException(C.R("InboundInfoService_000262"));
            }
            // PDA的质检完成代表这一个批次完成了，不允许重复质检
            if (item.STATUS_SC == QcStatus.Complete)
            {
                throw new BusinessException(C.R("已质检完成，不允许重复质检"));
            }

            // Reloads the stored history row by GUID; the completion fields set here are persisted
            // only at 298 and committed at 305.
            detailHistoryModel = qcDetailHistoryRepository.GetByID(item.GUID);
            detailHistoryModel.STATUS_SC = QcStatus.Complete;
            detailHistoryModel.CONFIRM_BY = user.UserID;
            detailHistoryModel.CONFIRM_DATE = DateTime.Now;
            //行质检合格数 = 良品数 + 跳过数
            detailModel.GOOD_SKIP_QTY = detailModel.QCD_SKIP_QTY;

            //更新质检明细状态
            var qcDetailHistoryLists = repository.GetByQuery<qc_detail_history>(q => q.QC_ID == detailModel.QC_ID && q.QC_LINE_ID == detailModel.LINE_ID && q.GUID != detailHistoryModel.GUID);
            detailModel.QC_STATUS_SC = GetQcDetailStatus(detailModel, qcDetailHistoryLists);


            skuRepository.GetByID(item.SKU_OWNER_ID, item.SKU_ID);

            // SYS-10003 is read for the owner first and then with a null owner as the default; it
            // stays empty when neither exists, and only the value "Y" enables the damage branch.
            var ownerWorkSettingConfigurationStepMark = string.Empty;
            var ownerWorkSetting = CacheMethod.GetSetting("SYS-10003", item.OWNER_ID, unity);
            if (ownerWorkSetting == null)
            {
                var defaultWorkSetting = CacheMethod.GetSetting("SYS-10003", null, unity);
                if (defaultWorkSetting != null)
                {
                    ownerWorkSettingConfigurationStepMark = defaultWorkSetting.VALUE;
                }
            }
            else
            {
                ownerWorkSettingConfigurationStepMark = ownerWorkSetting.VALUE;
            }

            // Loads every line of the receipt, not just the matching one, so that a new line
            // number can be taken from the maximum at 271.
            var receiptDetails = receiptDetailRepository.GetByQuery(q => q.RECEIPT_ID == detailModel.RECEIPT_ID, true);
            var receiptDetail = receiptDetails.FirstOrDefault(m => m.LINE_ID == detailModel.RECEIPT_LINE_ID);
            var receiptDetailLot = receiptDetailLotRepository.GetByID(detailModel.RECEIPT_ID, detailModel.RECEIPT_LINE_ID);

            if (qcModel.IS_RECEIVED.Equals("Y"))
            {
                var rdhGuid = detailModel.RECEIVED_ID;
                // In the PtQc flow RECEIVED_ID is looked up as a putaway task detail GUID, and its
                // FROM_GUID becomes the receipt history key; if no such row exists the original
                // RECEIVED_ID is kept.
                if (qcModel.QC_FLOW_SC == QcFlow.PtQc)
                {
                    var putawayTaskDetailList = repository.GetQueryableByQuery<putaway_task_detail>(n => n.GUID == detailModel.RECEIVED_ID, false);
                    if (putawayTaskDetailList != null && putawayTaskDetailList.Any())
                    {
                        rdhGuid = putawayTaskDetailList.Select(n => n.FROM_GUID).FirstOrDefault();
                    }
                }
                var receiptDetailHistoryList = receiptDetailHistoryRepository.GetByQuery(q => q.RECEIPT_ID == detailModel.RECEIPT_ID && q.GUID == rdhGuid, true).ToList();
                foreach (var receiptDetailHistoryItem in receiptDetailHistoryList)
                {
                    // SKU_PROPERTY is set to the QC result (OK when the result is empty) only so
                    // the lot lookup below resolves the target lot; the original value is restored
                    // at 217.
                    var beforeSkuProperty = receiptDetailHistoryItem.SKU_PROPERTY;

                    receiptDetailHistoryItem.SKU_PROPERTY = string.IsNullOrEmpty(detailHistoryModel.QC_RESULT_SC) ? ReceiptDetailSkuProperty.OK : detailHistoryModel.QC_RESULT_SC;
                    // A null result leaves lot and key lot as empty strings, which then become
                    // TO_LOT and TO_KEY_LOT.
                    var lot_Attribute = CommonMethod.GetCheckLotAndKeyLot(receiptDetailHistoryItem, TransType.TR, "", null, unity, true, false, true, null);
                    var lot = string.Empty;
                    var keyLot = string.Empty;
                    if (lot_Attribute != null) { lot = lot_Attribute.LOT; keyLot = lot_Attribute.KEY_LOT; }

                    detailHistoryModel.TO_LOC = item.LOC;
                    // Empty LPN or case ids are stored as "N/A" rather than left empty.
                    detailHistoryModel.TO_LPN_ID = string.IsNullOrEmpty(item.LPN_ID) ? "N/A" : item.LPN_ID;
                    detailHistoryModel.TO_CASE_ID = string.IsNullOrEmpty(item.CASE_ID) ? "N/A" : item.CASE_ID;
                    detailHistoryModel.TO_LOT = lot;
                    detailHistoryModel.TO_KEY_LOT = keyLot;
                    detailHistoryModel.VIRD_GUID = receiptDetailHistoryItem.VIRD_GUID;

                    detailHistoryModel.UPDATED_BY = user.UserID;
                    detailHistoryModel.UPDATED_DATE = DateTime.Now;

                    this.AutoFillModelData(detailHistoryModel);

                    //Add Inventory history
                    invTransService.InsertQcInvTrans(unity, uow, detailModel, detailHistoryModel, new lot_attribute() { SKU_PROPERTY = receiptDetailHistoryItem.SKU_PROPERTY });
                    //冲销收货质检状态
                    inboundFun.PutawayConfirmUpdateQcReverse(unity, uow, null, new List<qc_detail_history>() { detailHistoryModel });
                    // Commits the inventory record and QC reversal before the inventory transfer
                    // below runs, once for each receipt history row.
                    uow.Commit();

                    // With SYS-10205 on, a transfer happens only when the lot or key lot actually
                    // changes, and QC_QTY is spread across inventory rows of the old lot; with it
                    // off, one transfer of item.QC_QTY uses this history record's own location.
                    if (CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10205"))//转移序列号/批次号功能开关
                    {
                        if (detailHistoryModel.LOT != detailHistoryModel.TO_LOT || detailHistoryModel.KEY_LOT != detailHistoryModel.TO_KEY_LOT)
                        {
                            var invQty = detailHistoryModel.QC_QTY;
                            // Matches only on LOT and KEY_LOT, so rows in any location, LPN or
                            // case can be drawn from, in the order the query returns them.
                            var vInvList = unity.Resolve<CrudRepository<vinv_lot_loc_lpn_case>>().GetByQuery(x => x.LOT == detailHistoryModel.LOT && x.KEY_LOT == detailHistoryModel.KEY_LOT);
                            foreach (var detail in vInvList)
                            {
                                // Stops once the whole QC quantity has been allocated, leaving any
                                // remaining rows untouched.
                                if (invQty == 0)
                                {
                                    break;
                                }
                                // From and to location, LPN and case are copied from the inventory
                                // row, so each transfer changes only the lot and key lot.
                                qc_detail_history history = new qc_detail_history
                                {
                                    UPDATED_BY = detailHistoryModel.UPDATED_BY,
                                    WH_ID = detailHistoryModel.WH_ID,
                                    OWNER_ID = detailHistoryModel.OWNER_ID,
                                    SKU_OWNER_ID = detailHistoryModel.SKU_OWNER_ID,
                                    SKU_ID = detailHistoryModel.SKU_ID,
                                    LOT = detailHistoryModel.LOT,
                                    KEY_LOT = detailHistoryModel.KEY_LOT,
                                    LOC = detail.LOC,
                                    LPN_ID = detail.LPN_ID,
                                    CASE_ID = detail.CASE_ID,
                                    TO_LOT = detailHistoryModel.TO_LOT,
                                    TO_KEY_LOT = detailHistoryModel.TO_KEY_LOT,
                                    TO_LOC = detail.LOC,
                                    TO_LPN_ID = detail.LPN_ID,
                                    TO_CASE_ID = detail.CASE_ID,
                                };
                                // Takes the smaller of the remaining quantity and the row
                                // quantity: with QC_QTY 10 and rows of 6 and 8, the first transfer
                                // is 6 and the second 4, after which invQty is 0.
                                var curQty = invQty >= detail.INV_QTY ? detail.INV_QTY : invQty;
                                //执行序列号批次号转移
                                invTransService.ExecuteSpInventory(uow, history, DBTableName.QC_DETAIL_HISTORY,
                                    DBTableIdentity.Y, InvOperationType.Transfer, curQty.GetDecValue());
                                invQty = invQty - curQty;
                            }
                        }
                    }
                    else
                    {
                        //执行序列号批次号转移
                        invTransService.ExecuteSpInventory(uow, detailHistoryModel, DBTableName.QC_DETAIL_HISTORY,
                        DBTableIdentity.Y, InvOperationType.Transfer, item.QC_QTY.GetDecValue());
                    }
                    // The receipt history row gets its original property back before UpdateRDH is
                    // called with it.
                    receiptDetailHistoryItem.SKU_PROPERTY = beforeSkuProperty;
                    //可以收货
                    UpdateRDH(unity, qcModel, detailHistoryModel, receiptDetailHistoryItem);
                }
            }
            else if ((!string.IsNullOrEmpty(ownerWorkSettingConfigurationStepMark)) && ownerWorkSettingConfigurationStepMark == "Y" && string.Equals(item.QC_RESULT_SC, ReceiptDetailSkuProperty.DAMAGE))
            {

                // Reached only when the header is not received, SYS-10003 is "Y" and the item's QC
                // result is DAMAGE; the QC rule id comes from the SKU rule first and then from the
                // owner.
                var skuModel = skuRuleRepository.GetByID(item.OWNER_ID, item.SKU_ID);
                var qcRuleId = string.Empty;
                if (skuModel != null && !string.IsNullOrEmpty(skuModel.QC_RULE_ID))
                {
                    qcRuleId = skuModel.QC_RULE_ID;
                }
                if (string.IsNullOrEmpty(qcRuleId))
                {
                    var ownerModel = ownerRepository.GetByID(item.OWNER_ID);
                    if (ownerModel != null && !string.IsNullOrEmpty(ownerModel.QC_RULE_ID))
                    {
                        qcRuleId = ownerModel.QC_RULE_ID;
                    }
                }
                if (!string.IsNullOrEmpty(qcRuleId))
                {
                    // Only the first rule detail is used; without a rule id or any rule details,
                    // no receipt line changes in this branch.
                    var qcRules = CacheMethod.GetQcRuleDetails(qcRuleId, unity);
                    if (qcRules.Any())
                    {
                        var qcRule = qcRules.FirstOrDefault();
                        //是否自动引用作业Reject到ASN明细行
                        if (!string.IsNullOrEmpty(qcRule.IS_REJECT_DAMAGE) && qcRule.IS_REJECT_DAMAGE.Equals("Y"))
                        {
                            // With automatic reject, the QC quantity is added to the rejected
                            // quantity and the lot stays OK; expected quantity is not touched.
                            receiptDetail.REJECTED_QTY = receiptDetail.REJECTED_QTY + item.QC_QTY;
                            receiptDetail.DAMAGE_REASON_SC = item.DAMAGE_REASON_SC;
                            receiptDetailLot.SKU_PROPERTY = ReceiptDetailSkuProperty.OK;
                        }
                        else
                        {
                            //数量的变化: Receipt_Detail的ExPected_Qty 应该和边缘箱无关，只和QC_Qty相关
                            receiptDetail.EXPECTED_QTY = detailModel.GOOD_QTY + detailModel.QCD_SKIP_QTY;
                            // The lot is set to OK first; it is switched to DAMAGE only when the
                            // line has damage quantity.
                            receiptDetailLot.SKU_PROPERTY = ReceiptDetailSkuProperty.OK;
                            //处理收货明细行
                            if (detailModel.DAMAGE_QTY.GetDecValue() > 0)
                            {
                                // If good plus skip is zero, the existing line is turned into the
                                // damaged line: for example, GOOD 0 and SKIP 0 give EXPECTED 0, so
                                // EXPECTED becomes QC_QTY and the lot becomes DAMAGE.
                                if (receiptDetail.EXPECTED_QTY == 0)
                                {
                                    receiptDetail.EXPECTED_QTY = item.QC_QTY;
                                    receiptDetailLot.SKU_PROPERTY = ReceiptDetailSkuProperty.DAMAGE;
                                }
                                else
                                {
                                    //新增一个收货明细行
                                    var receiptDetailNew = new receipt_detail();
                                    // The new line and lot start as copies of the current ones;
                                    // only the receipt id, line id, expected quantity and property
                                    // are overridden.
                                    receiptDetailNew = CommonMethod.MapData<receipt_detail, receipt_detail>(receiptDetail, receiptDetailNew);
                                    receiptDetailNew.RECEIPT_ID = receiptDetail.RECEIPT_ID;
                                    receiptDetailNew.LINE_ID = receiptDetails.Max(m => m.LINE_ID) + 1;
                                    receiptDetailNew.EXPECTED_QTY = item.QC_QTY;
                                    var rdl = new receipt_detail_lot();
                                    rdl = CommonMethod.MapData<receipt_detail_lot, receipt_detail_lot>(receiptDetailLot, rdl);
                                    rdl.RECEIPT_ID = receiptDetail.RECEIPT_ID;
                                    rdl.LINE_ID = receiptDetailNew.LINE_ID;
                                    //将属性质改成Damage
                                    rdl.SKU_PROPERTY = ReceiptDetailSkuProperty.DAMAGE;
                                    receiptDetailRepository.Insert(receiptDetailNew);
                                    receiptDetailLotRepository.Insert(rdl);
                                }
                            }
                        }
                        // The existing line and lot are updated in both the reject and non-reject
                        // paths, whenever a rule detail was found.
                        receiptDetailRepository.Update(receiptDetail);
                        receiptDetailLotRepository.Update(receiptDetailLot);
                    }
                }
            }

            //一键质检时修改为合格状态
            if (isOneKeyQc)
            {
                // Runs after either branch, so a one-key QC overrides a DAMAGE property set above.
                receiptDetailLot.SKU_PROPERTY = ReceiptDetailSkuProperty.OK;
                receiptDetailLotRepository.Update(receiptDetailLot);
            }

            // Quantities of the history and detail are checked before each update is queued.
            CommonMethod.CheckQty(detailHistoryModel);
            qcDetailHistoryRepository.Update(detailHistoryModel);
            CommonMethod.CheckQty(detailModel);
            qcDetailRespository.Update(detailModel);
            // Called after the detail update is queued, with the header id and the changed detail.
            ProcessQcGoodCount(detailModel.QC_ID, detailModel);
            //记录消息
            baseMessageService.SaveStandardPostEventLog(Mapper.Map<qc_detail_history, QcDetailHistoryEditDTO>(detailHistoryModel), detailModel.QC_ID, detailModel.QC_ID);

            // Persists the history, detail and any receipt line changes queued since the last
            // commit.
            uow.Commit();
        }


        /// <summary>
        /// Returns Processing unless the finished quantity reaches the expected one; when other
        /// records exist, all of them must also be complete before the quantities are compared.
        /// </summary>
        private int GetQcDetailStatus(qc_detail detail, List<qc_detail_history> qcDetailHistoryLists)
        {
            var qcDetailStatus = QcStatus.Processing;
            if (qcDetailHistoryLists.Any())
            {
                if (qcDetailHistoryLists.All(s => s.STATUS_SC == QcStatus.Complete))
                {
                    // For example, QCD_QTY 8 and QCD_SKIP_QTY 2 against EXPECTED_QTY 10 give
                    // Complete, while 7 plus 2 stays Processing.
                    var doneQty = detail.QCD_QTY + detail.QCD_SKIP_QTY;
                    var expectedQty = detail.EXPECTED_QTY;
                    if (doneQty >= expectedQty)
                    {
                        qcDetailStatus = QcStatus.Complete;
                    }
                    else
                    {
                        qcDetailStatus = QcStatus.Processing;
                    }
                }
            }
            else if (!qcDetailHistoryLists.Any())
            {
                // With no other records the quantities alone decide, using the same comparison as
                // above.
                var doneQty = detail.QCD_QTY + detail.QCD_SKIP_QTY;
                var expectedQty = detail.EXPECTED_QTY;
                if (doneQty >= expectedQty)
                {
                    qcDetailStatus = QcStatus.Complete;
                }
                else
                {
                    qcDetailStatus = QcStatus.Processing;
                }
            }

            return qcDetailStatus;
        }

    }
}
