/*
 * Records the entered results of one quality-check line, rewrites its history and pushes the
 * outcome into inventory or the receipt. ExecuteQcInputAndConfirm loads the stored qc_detail and
 * its qc header and rejects a missing or closed header. It then rebuilds the line's
 * qc_detail_history rows from the differences between the entered and stored quantities, and
 * updates the detail. When the header is marked received, each history row drives an inventory
 * transfer. Otherwise, under setting SYS-10003 and a matched QC rule, damaged quantity is rejected
 * or split onto a new receipt line.
 */
using Quantum.Framework;
using Quantum.Framework.Basic;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Logic;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {
        /// <summary>
        /// Every outcome, failure included, comes back as SyncResult entries rather than an
        /// exception. The ref detailhislist gives the caller the history rows built here. It is
        /// replaced only after both header checks pass, so the two early returns leave the caller's
        /// list untouched.
        /// </summary>
        public List<SyncResult> ExecuteQcInputAndConfirm(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, qc_detail item, WHConfigQueryDTO wh, string damagereason, string remark, ref List<qc_detail_history> detailhislist, UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap = null)
        {
            // Success and each failure path add exactly one entry, so the returned list always has
            // a single SyncResult.
            var resultList = new List<SyncResult>();
            // The lock check runs before any repository is resolved or any row is read.
            CheckPrecQcLock(item.QC_ID, unity);

            var qcRep = unity.Resolve<CrudRepository<qc>>();
            var detailRep = unity.Resolve<CrudRepository<qc_detail>>();
            var detailhisRep = unity.Resolve<CrudRepository<qc_detail_history>>();
            var rdhisRep = unity.Resolve<CrudRepository<receipt_detail_history>>();
            var imUtil = unity.Resolve<InboundCommonMethod>();
            var tranUtil = unity.Resolve<SCM.WMS7.Service.Common.InvTransRecord>();
            var ownerRep = unity.Resolve<CrudRepository<owner>>();
            var skuRep = unity.Resolve<CrudRepository<sku>>();
            var skurRep = unity.Resolve<CrudRepository<sku_rule>>();
            var qcruledetailRep = unity.Resolve<CrudRepository<qc_rule_detail>>();
            var ownersettingRep = unity.Resolve<CrudRepository<owner_work_setting>>();
            var sysSettingRep = unity.Resolve<CrudRepository<sys_setting>>();
            var receiptDetailRep = unity.Resolve<CrudRepository<receipt_detail>>();
            var receiptDetailLotRep = unity.Resolve<CrudRepository<receipt_detail_lot>>();
            // The same user is stamped as CONFIRM_BY on every history row. QC_BY asks UserContext
            // again for each row.
            var userInfo = UserContext.GetLoginUser();
            try
            {
                // If no detail line matches, detailModel is null and the next line throws. The
                // catch block then reports that as an N result.
                var detailModel = detailRep.GetByID(item.QC_ID, item.LINE_ID);
                var qcModel = qcRep.GetByID(detailModel.QC_ID);
                //判断质检单是否存在
                if (qcModel == null)
                {
                    resultList.Add(new SyncResult
                    {
                        WH_ID = item.WH_ID,
                        DATA_ID = item.QC_ID,
                        DATA_LINE_ID = item.LINE_ID + "",
                        IS_OK = "N",
                        ERROR_MSG = string.Format(C.R("Inbound_000141"), item.QC_ID)
                    });
                    return resultList;
                }
                #region 校验码标相关相关
                // QC_FLOW_SC is upper-cased, so "preqc" and "PreQc" both select the pre-QC step.
                // Any other flow value leaves stepID at 0 and skips the receipt-status check.
                int stepID = 0;
                if (qcModel.QC_FLOW_SC.ToUpper() == "PREQC")
                {
                    stepID = ReceiptStep.PreQc;
                }
                else if (qcModel.QC_FLOW_SC.ToUpper() == "QC")
                {
                    stepID = ReceiptStep.Qc;
                }
                if (stepID != 0)
                {
                    CheckReceiptStatus(unity, qcModel.RECEIPT_ID, stepID);
                }
                #endregion

                #region 校验关闭状态
                // A closed header is refused after the receipt-status check. Nothing has been
                // deleted or changed yet at this point.
                if (qcModel.QC_STATUS_SC.Equals(CommonStatus.Closed))
                {
                    resultList.Add(new SyncResult
                    {
                        WH_ID = item.WH_ID,
                        DATA_ID = item.QC_ID,
                        DATA_LINE_ID = item.LINE_ID + "",
                        IS_OK = "N",
                        ERROR_MSG = string.Format(C.R("Inbound_000142"), item.QC_ID)
                    });
                    return resultList;
                }

                #endregion

                #region 删除创建的历史记录

                // Existing history for this QC_ID and line is deleted before new rows are built. A
                // re-entry therefore replaces the earlier history instead of adding to it. When a
                // wrap is given, its ExecuteBeforeSql is handed to the delete.
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "QC_DETAIL_HISTORY",
                    new List<string> { "QC_ID", "QC_LINE_ID" },
                    new List<string> { detailModel.QC_ID, detailModel.LINE_ID.ToString() },
                    _unitofWorkWrap?.ExecuteBeforeSql);

                #endregion

                // Rows are added here in a fixed order: damage, then good, then skipped. Each kind
                // appears only when its entered amount grew against the stored detail.
                detailhislist = new List<qc_detail_history>();

                #region 破损质检信息-占用不下降-减少混合不减少
                // The entered DAMAGE_QTY is compared with the value still stored on detailModel.
                // The stored value is overwritten only further down, so this gives the amount
                // newly reported.
                if (CommonMethod.GetDecReduce(item.DAMAGE_QTY, detailModel.DAMAGE_QTY) > 0)
                {
                    //创建质检历史记录
                    var detailhisModel = new qc_detail_history();
                    // Each row starts as a copy of the incoming item. The TO_ location, lot, LPN
                    // and case then default to the FROM values until the received branch
                    // overwrites them.
                    detailhisModel = WmsAutoMapper.Mapper.Map<qc_detail, qc_detail_history>(item);
                    detailhisModel.GUID = Guid.NewGuid().ToString("N");
                    detailhisModel.TO_CASE_ID = detailhisModel.CASE_ID;
                    detailhisModel.TO_KEY_LOT = detailhisModel.KEY_LOT;
                    detailhisModel.TO_LOC = detailhisModel.LOC;
                    detailhisModel.TO_LOT = detailhisModel.LOT;
                    detailhisModel.TO_LPN_ID = detailhisModel.LPN_ID;
                    detailhisModel.IS_SKIP_QC = "N";
                    detailhisModel.QC_BY = UserContext.GetLoginUser().UserID;
                    detailhisModel.QC_DATE = DateTime.Now;
                    detailhisModel.QC_RESULT_SC = "DAMAGE";
                    // The reduction is scaled by PACK_QTY to get the history quantity. For
                    // example, a reduction of 3 with PACK_QTY 12 records a QC_QTY of 36.
                    detailhisModel.QC_QTY = Convert.ToDecimal(CommonMethod.GetDecReduce(item.DAMAGE_QTY, detailModel.DAMAGE_QTY)) * item.PACK_QTY;
                    detailhisModel.DAMAGE_REASON_SC = damagereason;
                    detailhisModel.STATUS_SC = QcStatus.Complete;
                    detailhisModel.CONFIRM_BY = userInfo.UserID;
                    detailhisModel.CONFIRM_DATE = DateTime.Now;
                    detailhisModel.PACK_ID = detailModel.PACK_ID;
                    detailhisModel.PACK_QTY = detailModel.PACK_QTY;
                    detailhisModel.REMARK = remark;
                    // Nulls are normalised, audit fields are filled and quantities are checked
                    // before the row joins the list.
                    CommonMethod.ConvertNULL(detailhisModel, true);
                    AutoFillModelData(detailhisModel);
                    CommonMethod.CheckQty(detailhisModel);
                    detailhislist.Add(detailhisModel);
                }
                #endregion

                #region 良品质检信息-占用不下降-减少混合不减少
                // Good rows are built like damage rows with result OK, but they carry no damage
                // reason or remark.
                if (CommonMethod.GetDecReduce(item.GOOD_QTY, detailModel.GOOD_QTY) > 0)
                {
                    var detailhisModel = new qc_detail_history();
                    detailhisModel = WmsAutoMapper.Mapper.Map<qc_detail, qc_detail_history>(item);
                    detailhisModel.GUID = Guid.NewGuid().ToString("N");
                    detailhisModel.TO_CASE_ID = detailhisModel.CASE_ID;
                    detailhisModel.TO_KEY_LOT = detailhisModel.KEY_LOT;
                    detailhisModel.TO_LOC = detailhisModel.LOC;
                    detailhisModel.TO_LOT = detailhisModel.LOT;
                    detailhisModel.TO_LPN_ID = detailhisModel.LPN_ID;
                    detailhisModel.IS_SKIP_QC = "N";
                    detailhisModel.QC_BY = UserContext.GetLoginUser().UserID;
                    detailhisModel.QC_DATE = DateTime.Now;
                    detailhisModel.QC_RESULT_SC = "OK";
                    detailhisModel.QC_QTY = Convert.ToDecimal(CommonMethod.GetDecReduce(item.GOOD_QTY, detailModel.GOOD_QTY)) * item.PACK_QTY;
                    detailhisModel.STATUS_SC = QcStatus.Complete;
                    detailhisModel.CONFIRM_BY = userInfo.UserID;
                    detailhisModel.CONFIRM_DATE = DateTime.Now;
                    detailhisModel.PACK_ID = detailModel.PACK_ID;
                    detailhisModel.PACK_QTY = detailModel.PACK_QTY;
                    CommonMethod.ConvertNULL(detailhisModel, true);
                    AutoFillModelData(detailhisModel);
                    CommonMethod.CheckQty(detailhisModel);
                    detailhislist.Add(detailhisModel);
                }
                #endregion

                #region 免检质检信息-占用不下降
                // The skip comparison runs between two fields of the incoming item, not against
                // the stored detail.
                if (CommonMethod.GetDecReduce(item.QC_SKIP_QTY, item.QCD_SKIP_QTY) > 0)
                {
                    var detailhisModel = new qc_detail_history();
                    detailhisModel = WmsAutoMapper.Mapper.Map<qc_detail, qc_detail_history>(item);
                    detailhisModel.GUID = Guid.NewGuid().ToString("N");
                    detailhisModel.TO_CASE_ID = detailhisModel.CASE_ID;
                    detailhisModel.TO_KEY_LOT = detailhisModel.KEY_LOT;
                    detailhisModel.TO_LOC = detailhisModel.LOC;
                    detailhisModel.TO_LOT = detailhisModel.LOT;
                    detailhisModel.TO_LPN_ID = detailhisModel.LPN_ID;
                    detailhisModel.IS_SKIP_QC = "Y";
                    detailhisModel.QC_BY = UserContext.GetLoginUser().UserID;
                    detailhisModel.QC_DATE = DateTime.Now;
                    detailhisModel.QC_RESULT_SC = "OK";
                    // Unlike the damage and good rows, the skipped quantity is taken as is,
                    // without multiplying by PACK_QTY.
                    detailhisModel.QC_QTY = (item.QC_SKIP_QTY - item.QCD_SKIP_QTY);
                    detailhisModel.STATUS_SC = QcStatus.Complete;
                    detailhisModel.CONFIRM_BY = userInfo.UserID;
                    detailhisModel.CONFIRM_DATE = DateTime.Now;
                    detailhisModel.PACK_ID = detailModel.PACK_ID;
                    detailhisModel.PACK_QTY = detailModel.PACK_QTY;
                    CommonMethod.ConvertNULL(detailhisModel, true);
                    AutoFillModelData(detailhisModel);
                    CommonMethod.CheckQty(detailhisModel);
                    detailhislist.Add(detailhisModel);

                    // This sets QCD_SKIP_QTY to QC_SKIP_QTY, so a repeated call with the same
                    // input builds no new skipped row.
                    item.QCD_SKIP_QTY = item.QCD_SKIP_QTY + (item.QC_SKIP_QTY - item.QCD_SKIP_QTY);
                }
                #endregion

                // The stored detail takes the entered good and damage counts only after the
                // comparisons above have used the old values.
                detailModel.GOOD_QTY = item.GOOD_QTY;
                detailModel.DAMAGE_QTY = item.DAMAGE_QTY;

                // QCD_QTY is in the same scaled units as the history rows. For example, good 4
                // plus damage 1 with PACK_QTY 12 gives 60.
                detailModel.QCD_QTY = (Convert.ToDecimal(detailModel.GOOD_QTY) + Convert.ToDecimal(detailModel.DAMAGE_QTY)) * item.PACK_QTY;

                //判断是否提交过质检信息;  如果没有提交，更新一次对应的质检数量为实际提交质检数量
                if (detailModel.QCD_QTY == 0)
                {
                    // With nothing entered, the checked quantity falls back to the item's QC_QTY.
                    detailModel.QCD_QTY = item.QC_QTY;
                }
                if (detailModel.GOOD_QTY == 0 && detailModel.DAMAGE_QTY == 0)
                {
                    // A line with neither good nor damage quantity is treated as entirely good,
                    // using QC_QTY.
                    detailModel.GOOD_QTY = item.QC_QTY;
                }
                detailModel.QCD_SKIP_QTY = item.QCD_SKIP_QTY;
                // Both branches produce the same number as QCD_SKIP_QTY, so GOOD_SKIP_QTY ends up
                // equal to it.
                detailModel.GOOD_SKIP_QTY = (detailModel.QC_QTY == detailModel.QCD_SKIP_QTY) ? detailModel.QC_QTY : detailModel.QCD_SKIP_QTY;
                // The status is computed from detailModel after every quantity above is set.
                // Moving this call earlier would base the status on the old counts.
                detailModel.QC_STATUS_SC = imUtil.GetQcDetailStatus(item.QC_ID, item.LINE_ID, unity, detailModel);

                // The update of the detail runs before any receipt or inventory work. A failure
                // further down is only reported through the catch block.
                detailRep.Update(detailModel);

                #region 回写相应的值 到入库单中  判断是否需要破损生成质检单或者入库单
                var skuModel = skuRep.GetByID(item.SKU_OWNER_ID, item.SKU_ID);

                #region "如果是收货过的（说明库存已经收货），要把本次质检的信息回写到对应的入库单中去，按此次质检的数量生成出对应的可上架库存"

                //获取对应 当前客户 或者 所有客户 的配置 "是否质检后更新规则"
                var tempCache = "";
                // The owner-specific SYS-10003 value wins. The global setting, looked up with a
                // null owner, is used only when the owner has none. If neither exists, tempCache
                // stays empty, and the not-received branch below cannot run.
                var tempSetting = CacheMethod.GetSetting("SYS-10003", item.OWNER_ID, unity);
                if (tempSetting == null)
                {
                    var tempGlobalSetting = CacheMethod.GetSetting("SYS-10003", null, unity);
                    if (tempGlobalSetting != null)
                    {
                        tempCache = tempGlobalSetting.VALUE;
                    }
                }
                else
                {
                    tempCache = tempSetting.VALUE;
                }
                // Stock already received is moved in inventory, one transfer per history row. This
                // branch does not consult SYS-10003.
                if (qcModel.IS_RECEIVED.Equals("Y")) //允许收货
                {
                    foreach (var item2 in detailhislist)
                    {
                        if (!string.IsNullOrEmpty(detailModel.RECEIVED_ID))
                        {
                            // Rows are processed only when the detail names a receipt history
                            // record and that record exists. Otherwise the rows keep their copied
                            // TO_ values and no inventory is moved.
                            var rdhisModel = rdhisRep.GetByID(detailModel.RECEIVED_ID);
                            if (rdhisModel != null)
                            {
                                // The record's SKU_PROPERTY takes the row's result, DAMAGE or OK,
                                // before GetCheckLotAndKeyLot reads the record. The TO_LOT and
                                // TO_KEY_LOT therefore come from the updated record.
                                rdhisModel.SKU_PROPERTY = string.IsNullOrEmpty(item2.QC_RESULT_SC) ? "OK" : item2.QC_RESULT_SC;
                                var lot_attribute = CommonMethod.GetCheckLotAndKeyLot(rdhisModel, TransType.TR, "", wh);
                                item2.TO_LOC = detailModel.LOC;
                                // An empty LPN or case on the detail is stored as "N/A" on the
                                // target side.
                                item2.TO_LPN_ID = (string.IsNullOrEmpty(detailModel.LPN_ID) || detailModel.LPN_ID == "") ? "N/A" : detailModel.LPN_ID;
                                item2.TO_CASE_ID = (string.IsNullOrEmpty(detailModel.CASE_ID) || detailModel.CASE_ID == "") ? "N/A" : detailModel.CASE_ID;
                                item2.TO_LOT = lot_attribute.LOT;
                                item2.TO_KEY_LOT = lot_attribute.KEY_LOT;
                                AutoFillModelData(item2);
                                CommonMethod.CheckQty(item2);
                                // The inventory transaction is written first, carrying the row's
                                // SKU_PROPERTY. Then the inventory procedure transfers the row's
                                // QC_QTY, using the wrap's ExecuteSql when one is supplied.
                                tranUtil.InsertQcInvTrans(unity, _unitofWork, detailModel, item2, new lot_attribute() { SKU_PROPERTY = rdhisModel.SKU_PROPERTY }, 0, _unitofWorkWrap);
                                tranUtil.ExecuteSpInventory(_unitofWork, item2, "qc_detail_history", "Y", InvOperationType.Transfer, CommonMethod.GetDecValue(item2.QC_QTY),
                                    updateSql: _unitofWorkWrap?.ExecuteSql);
                            }
                        }
                    }
                }
                else if (detailModel.QC_STATUS_SC.Equals(QcStatus.Complete) && qcModel.IS_RECEIVED.Equals("N") && !string.IsNullOrEmpty(tempCache) && tempCache == "Y")  //不允许收货
                {
                    // This branch needs three things together: a completed detail, a header not
                    // marked received, and SYS-10003 set to Y.
                    var skuruleModel = skurRep.GetByID(item.OWNER_ID, item.SKU_ID);
                    var rdModelList = receiptDetailRep.GetByQuery(q => q.RECEIPT_ID == detailModel.RECEIPT_ID);

                    // The receipt line is matched by RECEIPT_LINE_ID inside the whole receipt's
                    // lines. The full list is kept to find the highest LINE_ID if a split is
                    // needed.
                    var rdModel = rdModelList.FirstOrDefault(f => f.LINE_ID == detailModel.RECEIPT_LINE_ID);
                    var rdlotModel = receiptDetailLotRep.GetByID(detailModel.RECEIPT_ID, detailModel.RECEIPT_LINE_ID);
                    // A rule on sku_rule for this owner and SKU takes precedence. The owner's own
                    // QC_RULE_ID is read only when the SKU has none.
                    string qcRule = string.Empty;
                    //匹配质检规则-skurule)
                    if (skuruleModel != null && !string.IsNullOrEmpty(skuruleModel.QC_RULE_ID))
                    {
                        qcRule = skuruleModel.QC_RULE_ID;
                    }
                    if (string.IsNullOrEmpty(qcRule))
                    {
                        //匹配质检规则-owner)
                        var ownerModel = ownerRep.GetByID(item.OWNER_ID);
                        if (ownerModel != null && !string.IsNullOrEmpty(ownerModel.QC_RULE_ID))
                        {
                            qcRule = ownerModel.QC_RULE_ID;
                        }
                    }

                    if (!string.IsNullOrEmpty(qcRule))
                    {
                        // Without a rule, or with a rule that has no detail rows, the receipt line
                        // and its lot stay unchanged.
                        var qcruledetailList = CacheMethod.GetQcRuleDetails(qcRule, unity);
                        if (qcruledetailList.Any())
                        {
                            // Only the first rule detail row is used.
                            var rule = qcruledetailList.FirstOrDefault();
                            // With reject-damage on, the damaged quantity becomes REJECTED_QTY
                            // with the given reason. The lot stays OK and EXPECTED_QTY is left as
                            // it was.
                            if (!string.IsNullOrEmpty(rule.IS_REJECT_DAMAGE) && rule.IS_REJECT_DAMAGE.Equals("Y"))
                            {
                                rdModel.REJECTED_QTY = detailModel.DAMAGE_QTY;
                                rdModel.DAMAGE_REASON_SC = damagereason;
                                rdlotModel.SKU_PROPERTY = "OK";
                            }
                            else
                            {
                                //收货 = 通过 + 免检
                                rdModel.EXPECTED_QTY = detailModel.GOOD_QTY + detailModel.QCD_SKIP_QTY;
                                rdlotModel.SKU_PROPERTY = "OK";
                                // Otherwise the expected quantity becomes good plus skipped, and
                                // damage is handled by the cases below.
                                if (CommonMethod.GetDecValue(detailModel.DAMAGE_QTY) > 0)
                                {
                                    // An expected quantity of zero means the whole line failed.
                                    // The line keeps QC_QTY and is marked DAMAGE in place instead
                                    // of being split.
                                    if (rdModel.EXPECTED_QTY == 0)
                                    {
                                        //要么是质检的时候就全部是破损的，要么是虚拟的
                                        rdModel.EXPECTED_QTY = item.QC_QTY;
                                        rdlotModel.SKU_PROPERTY = "DAMAGE";
                                    }
                                    else
                                    {
                                        var newline = rdModelList.Max(m => m.LINE_ID) + 1;
                                        if (_unitofWorkWrap != null)
                                        {
                                            newline += _unitofWorkWrap.GetByQuery<receipt_detail>(x => x.RECEIPT_ID == detailModel.RECEIPT_ID).Count;
                                        }
                                        var newrdModel = new receipt_detail();
                                        #region 添加收货单
                                        // The new line copies the original and differs only in
                                        // LINE_ID and EXPECTED_QTY, which holds the damaged
                                        // quantity. Its lot copy is marked DAMAGE.
                                        newrdModel = CommonMethod.MapData(rdModel, newrdModel, null, "");
                                        newrdModel.RECEIPT_ID = rdModel.RECEIPT_ID;
                                        newrdModel.LINE_ID = newline;
                                        newrdModel.EXPECTED_QTY = detailModel.DAMAGE_QTY;
                                        #endregion

                                        var newrdlotModel = new receipt_detail_lot();
                                        #region 添加收货批次单
                                        newrdlotModel = CommonMethod.MapData(rdlotModel, newrdlotModel, null, "");
                                        newrdlotModel.RECEIPT_ID = rdModel.RECEIPT_ID;
                                        newrdlotModel.LINE_ID = newrdModel.LINE_ID;
                                        newrdlotModel.SKU_PROPERTY = "DAMAGE";
                                        #endregion

                                        // New rows go to the wrap when one is supplied and
                                        // straight to the repositories otherwise.
                                        if (_unitofWorkWrap != null)
                                        {
                                            _unitofWorkWrap.Insert(newrdModel);
                                            _unitofWorkWrap.Insert(newrdlotModel);
                                        }
                                        else
                                        {
                                            receiptDetailRep.Insert(newrdModel);
                                            receiptDetailLotRep.Insert(newrdlotModel);
                                        }
                                    }
                                }
                            }
                            // The original line and lot are updated through the repositories in
                            // every case that reaches here, with or without a wrap.
                            receiptDetailRep.Update(rdModel);
                            receiptDetailLotRep.Update(rdlotModel);
                        }
                    }
                }

                #endregion

                #endregion

                //创建质检历史记录
                if (_unitofWorkWrap != null)
                {
                    // The history rows are queued through the wrap or added to the context. This
                    // method does not save them; committing is left to whoever owns the unit of
                    // work.
                    _unitofWorkWrap.Insert(detailhislist);
                }
                else
                {
                    _unitofWork.DataContext.qc_detail_history.AddRange(detailhislist);
                }

                // The success result uses the QC_ID read from the stored detail. The failure
                // results use the one from the incoming item.
                resultList.Add(new SyncResult
                {
                    WH_ID = item.WH_ID,
                    DATA_ID = detailModel.QC_ID,
                    DATA_LINE_ID = item.LINE_ID + "",
                    IS_OK = "Y",
                    ERROR_MSG = ""
                });
            }
            catch (Exception ex)
            {
                // Any exception after the lock check is turned into an N result carrying the QC
                // id, line and exception message. It is not rethrown. Work done before the
                // failure, such as the history delete or queued rows, is not undone here.
                resultList.Add(new SyncResult
                {
                    WH_ID = item.WH_ID,
                    DATA_ID = item.QC_ID,
                    DATA_LINE_ID = item.LINE_ID + "",
                    IS_OK = "N",
                    ERROR_MSG = string.Format("{0},{1}," + C.R("ShippingOrderStatusUpdateProcessor_Executor_000006") + ":{2}", item.QC_ID, item.LINE_ID.ToString(), ex.Message)
                });
                // Returning inside the catch ends the call, so the success path's final return is
                // never reached after a failure.
                return resultList;
            }
            return resultList;
        }
    }
}
