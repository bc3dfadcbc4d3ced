/*
 * Runs one-key quality control (QC) for batches of qc_detail rows, grouped by QC_ID.
 * CreateQcResultAndConfirmNew locks the QC orders and batch-loads their headers and detail
 * histories into a CacheReceiptRelatedData instance. It then drives each unfinished QC through
 * QcProcessService entry and confirmation, writes UDF and remark fields back to the details, and
 * for an "OK" result passes merged inventory rows to CreateAndOneClickConfirmNew.
 * CreateMoveAndConfirm takes a lock under the same "OneKeyQc" name and QC ids, then works inside a
 * ReadCommitted transaction. It hands matching "CHECK" inventory to CreateAndOneClickConfirm and
 * returns an error message, or an empty string on success.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Generate;
using SCM.WMS7.Service.Inbound.Asn;
using SCM.WMS7.Service.Inbound.Qc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;



namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class BRINEZOService:AppServiceBase
    {

        /// <summary>
        /// Applies one result (qcResult plus an optional remark and concession) to every detail
        /// passed in, with each QC_ID handled as one order.
        /// </summary>
        private void CreateQcResultAndConfirmNew(
            List<qc_detail> qcDetails,
            string qcType,
            string qcResult = "",
            string qcRemark = "",
            bool isConcession = false,
            string concessionReason = ""
            )
        {
            // One cache instance is reused for all groups; the Set* calls inside the loop
            // overwrite it before each QC is processed.
            QcProcessService qcService = unity.Resolve<QcProcessService>();
            CacheReceiptRelatedData relatedData = unity.Resolve<CacheReceiptRelatedData>();

            // Each group is one QC order, and its key is used both as the lock key and as the
            // filter for loaded headers and histories.
            var details = qcDetails.GroupBy(g => g.QC_ID);

            var list = details.Select(x => new OrderDetailAction()
            {
                OrderId = x.Key
            }).ToList();


            //加锁
            using (var qcLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("OneKeyQc", list))
            {
                // The lock is scoped to the current warehouse and taken before any data is loaded,
                // so reads happen only while these QC orders are held.
                qcLockManager.SetWhId(SCM.WMS7.Service.Common.CommonMethod.GetWhGid(unity));
                qcLockManager.SetExpireTime(expireTime: 600000);//10分钟
                qcLockManager.Lock();




                var qcs = new List<qc>();
                var qcdhs = new List<qc_detail_history>();

                // Loads headers and histories for all QC ids in one call; the results land in the
                // qcs and qcdhs lists created just above.
                relatedData.QcFill(details.Select(s => s.Key).ToList(), true, qcs, null, qcdhs);


                foreach (var item in details)
                {
                    // The receipt is taken from the group's first detail, so all details of one QC
                    // are expected to share a RECEIPT_ID.
                    var rid = item.First().RECEIPT_ID;
                    relatedData.Register(rid);

                    var tempDetail = item.ToList();


                    var qc = qcs.FirstOrDefault(f => f.QC_ID == item.Key);

                    relatedData.SetQcData(qc);
                    relatedData.SetQcDetails(tempDetail);
                    relatedData.SetQcDetailHistorys(qcdhs.Where(w => w.QC_ID == item.Key).ToList());

                    qcService.SetRelatedData(relatedData);

                    // Init must follow SetRelatedData, because the service reads its order from
                    // the cache set here.
                    qcService.Init(qc);

                    // QCs already complete are skipped entirely, with no write-back and no
                    // inventory.
                    if (qcService.Order.QC_STATUS_SC != QcStatus.Complete)
                    {

                        List<QcInputDetailHistoryDTO> tempList = item.Select(s =>
                        {

                            QcInputDetailHistoryDTO temp = new QcInputDetailHistoryDTO();
                            temp.Extend(s);
                            temp.QC_RESULT_SC = qcResult;

                            // Example: QC_QTY 10 and QCD_QTY 3 give GOOD_QTY 7 and DAMAGE_QTY 0
                            // when the result is "OK". Any other result gives GOOD_QTY 0 and
                            // DAMAGE_QTY 7.
                            temp.GOOD_QTY = temp.QC_RESULT_SC == "OK" ? temp.QC_QTY - temp.QCD_QTY : 0;
                            temp.DAMAGE_QTY = temp.QC_RESULT_SC != "OK" ? temp.QC_QTY - temp.QCD_QTY : 0;


                            // A remark is written only for a non-OK result or a concession; an
                            // ordinary OK leaves QCD_REMARK as copied from the detail.
                            if (qcResult != "OK" || isConcession)
                            {
                                temp.QCD_REMARK = qcRemark;
                            }

                            if (isConcession)
                            {
                                temp.CONCESSION_REASON = concessionReason;
                            }

                            return temp;


                        }).ToList();

                        Quantum.FrameWorkCore.Log.LogEx.LogInfo($"本次质检明细：{JsonConvert.SerializeObject(tempList)}");

                        // These calls run in sequence: the entry is built from tempList,
                        // confirmation is set up on CanQcDetails, and MainQcConfirm then consumes
                        // the QcHistoryDatas produced by the entry.
                        qcService.SetCanQcDetail(tempDetail);
                        qcService.MainManualEntryQcInfo(tempList);
                        qcService.SetNotCheckConfirmStatus();
                        qcService.SetConfirmDetails(qcService.CanQcDetails);
                        qcService.SetQcCompulsoryCompletion();
                        qcService.SetIsUpdateOrderStaus();
                        qcService.MainQcConfirm(qcService.QcHistoryDatas.Map<List<qc_detail_history>, List<QcDetailHistoryEditDTO>>());


                        /*回写质检结果.。.。。。。。。。。。。。。。。。。。。。。*/

                        var tempKeys = typeof(qc_detail).GetProperties()
                            .Select(s => s.Name)
                            .Where(w => w.StartsWith("QCD_UDF") || w== nameof(qc_detail.QCD_REMARK))
                            .ToList();

                        var qc_detailEntity = new qc_detail();
                        // The values come from the group's first detail only, and the same values
                        // are written to every LINE_ID of this QC.
                        qc_detailEntity.Extend(item.First(), includeFields: tempKeys.ToArray(), prefix: null, isNullSet: false);
                        UnitOfWorkWrap.BatchUpdate<qc_detail>(new QueryModel
                        {
                            Items = new List<ConditionItem> {
                            new ConditionItem{ Field =nameof(qc.QC_ID), Method = QueryMethod.Equal,Value= relatedData.GetQc().QC_ID },
                            new ConditionItem{ Field =nameof(qc_detail.LINE_ID), Method = QueryMethod.InList,Value=item.Select(s=>s.LINE_ID).ToArray()}},
                        }, qc_detailEntity);


                        //创建库存
                        if (qcResult == "OK")
                        {
                            // Each history row becomes an inventory row at its TO_ lot, location,
                            // LPN and case, with the QC result as SKU_PROPERTY.
                            var invs = qcService.QcHistoryDatas
                                .Select(s =>
                                {
                                    var inv = new vinventory();
                                    inv.Extend(s);
                                    inv.LOT = s.TO_LOT;
                                    inv.KEY_LOT = s.TO_KEY_LOT;
                                    inv.LOC = s.TO_LOC;
                                    inv.LPN_ID = s.TO_LPN_ID;
                                    inv.CASE_ID = s.TO_CASE_ID;
                                    inv.SKU_PROPERTY = s.QC_RESULT_SC;
                                    inv.INV_QTY = s.QC_QTY.Value;
                                    return inv;
                                })
                                .GroupBy(g =>
                                {
                                    // Rows with equal inventory key fields are merged. Example:
                                    // two histories with the same key and quantities 4 and 6
                                    // become one row with INV_QTY 10 and AVAILABLE_QTY 10.
                                    return SCM.WMS7.Service.Common.CommonMethod.GenerateUniqueKey(g, ModelMutilKeyFields.InvKeyFields);
                                })
                                .Select(s =>
                                {
                                    var inv = s.First();
                                    inv.INV_QTY = s.Sum(b => b.INV_QTY);
                                    inv.AVAILABLE_QTY = inv.INV_QTY;
                                    return inv;
                                })
                                .ToList();

                            CreateAndOneClickConfirmNew(invs, qcType, qcResult, item.ToList());
                        }

                    }

                }

            }

        }



        /// <summary>
        /// Returns an empty string on success, or the exception message after rolling back.
        /// </summary>
        private string CreateMoveAndConfirm(List<qc> qcList, List<qc_detail> qcDetails, string qcType, string qcResult = "")
        {
            var qcService = unity.Resolve<Inbound.Qc.InboundQcService>();
            var msg = string.Empty;

            // Fresh headers are read from the repository by QC id; they are the ones later marked
            // in QC_UDF1.
            var qcIds = qcDetails.Select(c => c.QC_ID).Distinct().ToList(); ;
            var recIds = qcList.Select(c => c.RECEIPT_ID).Distinct().ToList();
            var qcArr = repo.GetByIDs<qc>(x => x.QC_ID, qcIds);

            var qcGroup = qcDetails.GroupBy(c => c.QC_ID).ToList();

            var list = qcGroup.Select(x => new OrderDetailAction()
            {
                OrderId = x.Key
            }).ToList();

            //加锁
            using (var qcLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("OneKeyQc", list))
            {
                qcLockManager.SetWhId(SCM.WMS7.Service.Common.CommonMethod.GetWhGid(unity));
                qcLockManager.SetExpireTime(expireTime: 600000);//10分钟
                qcLockManager.Lock();

                //事务开启
                var transaction = unitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    foreach (var itemDetail in qcGroup)
                    {
                        // _qc comes from the repository and supplies RECEIPT_ID, while qc comes
                        // from the caller's list; a group is processed only when the caller's list
                        // contains its QC.
                        var _qc = qcArr.FirstOrDefault(c => c.QC_ID == itemDetail.Key);

                        var qcItemDetails = qcDetails.Where(c => c.QC_ID == itemDetail.Key).ToList();

                        var qc = qcList.FirstOrDefault(c => c.QC_ID == itemDetail.Key);

                        if (qc != null)
                        {
                            List<string> skuIds = qcItemDetails.Select(c => c.SKU_ID).Distinct().ToList();
                            List<string> exLots = qcItemDetails.Select(c => c.EXTERNAL_LOT).Distinct().ToList();
                            // Selects positive-quantity inventory still in "CHECK" status that
                            // matches this QC's SKUs, external lots and receipt.
                            List<vinventory> recDetails = repo.GetByQuery<vinventory>(c => c.INV_QTY > 0 && skuIds.Contains(c.SKU_ID) && c.SKU_PROPERTY == "CHECK" && exLots.Contains(c.EXTERNAL_LOT) && c.RECEIPT_ID == _qc.RECEIPT_ID);

                            // A QC with no matching inventory is skipped, but its header is still
                            // marked below.
                            if (recDetails.Count != 0)
                            {
                                CreateAndOneClickConfirm(qc, recDetails, qcType, qcResult, qcItemDetails);
                            }
                        }
                    }

                    // Every loaded header gets the same fixed marker in QC_UDF1, saved by the
                    // commit that follows.
                    qcArr.ForEach(c => { c.QC_UDF1 = "实验室检完成"; });


                    // The unit of work is flushed first so its pending changes become part of the
                    // open transaction, which is then committed.
                    unitOfWork.Commit();
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        // The message is kept before cleanup so it is returned even if the reset
                        // or rollback throws.
                        msg = ex.Message;
                        //回滚攒存中的数据到最初状态
                        unitOfWork.Reset();

                        transaction.Rollback();
                    }
                    catch (Exception ulistock)
                    {
                        // A failure during rollback is only logged; the original error message is
                        // still returned.
                        Quantum.FrameWorkCore.Log.LogEx.LogDebug(ulistock.Message);
                    }
                }
                finally
                {
                    // The transaction is disposed whether the method committed, rolled back, or
                    // failed during rollback.
                    transaction.Dispose();
                }
            }

            // The lock has already been released when the using block ended, before this return.
            return msg;
        }

    }
}
