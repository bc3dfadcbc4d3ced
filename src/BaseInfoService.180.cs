/*
 * Receiving confirmation of distribution (cross-dock) receipt lines, bulk closing of shipping
 * orders, and partial release of inventory holds. DistributeReceiving loads the matching receipt
 * detail rows and checks every requested entry against them. It then runs each entry in its own
 * database transaction: it posts the received quantity through the receiving processor and, when
 * required, confirms the linked distribution lines. The two close methods hand the order ids to
 * the outbound service. InvHoldFeekBack resolves the location and owner, then spreads the
 * requested release quantity over the open hold records, starting with the smallest.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.Dependency;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.SqlHelper;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.TextEx;
using Quantum.FrameWorkCore.WebAppEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Interface.Models;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.BusinessUtil;
using SCM.WMS7.Service.Common.CommandBus;
using SCM.WMS7.Service.Common.Extension;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.SkuPack;
using SCM.WMS7.Service.Common.SystemDock;
using SCM.WMS7.Service.Common.TableActionHistory;
using SCM.WMS7.Service.Common.TableAction;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using SCM.IXROVEL.DTO.Contract;
using Newtonsoft.Json;
using SCM.WMS7.Model.Models.ConvertModel;
using SunnyEx.Extensions;
using SCM.WMS7.Service.Common.UDFDispatch;
using SCM.WMS7.Service.Common.DTOExtenstion;
using SCM.WMS7.Service.Common.TQueryDTOExtenstion;
using SCM.WMS7.DTO.Config;
using SCM.WMS7.Database.Common;
using SCM.WMS7.Service.Common.DistributeOnlyFilterDetail;
using SCM.Contract.Cloud;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        public bool DistributeReceiving(List<DistributeOnlyDetailDTO> receiveds, bool partReceived, bool isConfirmOnlyBySkuSummary = false, DistributeOnlyFilterDetailManager filter = null)
        {
            // An empty or null request is a no-op that reports success without touching the
            // database.
            if (receiveds == null || receiveds.Count < 1)
            {
                return true;
            }

            Exception ex = null;

            #region 查询收货单明细

            List<int> queryReceviptStatus = new List<int> { ReceiptStatus.New, ReceiptStatus.PartArrival, ReceiptStatus.Arrival, ReceiptStatus.PartReceived, ReceiptStatus.Received };
            if (partReceived)
            {
                queryReceviptStatus.Add(ReceiptStatus.Received);
            }

            // The SKU filter takes only the first entry's SkuId, so all entries are expected to
            // share one SKU. Entries for any other SKU find no detail and fail the check below. In
            // SKU-summary mode the page size is widened to 999 because one receipt can hold
            // several lines for the SKU. Otherwise one row per entry is requested.
            List<ReceiptDetailQueryDTO> details = SearchReceiptDetail(new SearchParameters()
            {
                PageInfo = new PageInfo() { PageSize = isConfirmOnlyBySkuSummary ? 999 : receiveds.Count },
                QueryModel = new QueryModel()
                {
                    Items = new List<ConditionItem>()
                    {
                         new ConditionItem() { Field="RECEIPT_ID",Method=QueryMethod.In,Value=receiveds.Select(n=>n.ReceiptId).ToArray()},
                         new ConditionItem() {Field="SKU_ID",Value=receiveds.First().SkuId},
                         new ConditionItem() {Field="RECEIPT_STATUS_SC",Method=QueryMethod.In,Value=queryReceviptStatus},
                    },
                }
            }, false, true);

            #endregion


            // When a filter is supplied for full receiving, each receipt's details are narrowed
            // separately using the LotInfo of the first entry with that receipt id. First cannot
            // fail here because details were only loaded for receipt ids taken from the entries.
            if (!partReceived && filter != null)
            {
                var gopDetail = details.GroupBy(n => n.RECEIPT_ID);

                var repo = unity.Resolve<CrudRepositoryBase>();

                var newResults = new List<ReceiptDetailQueryDTO>();
                foreach (var item in gopDetail)
                {
                    newResults.AddRange(filter.Filter(repo, item.ToList(), receiveds.First(n => n.ReceiptId == item.Key).LotInfo));
                }

                details = newResults;
            }

            // All entries are validated before any transaction starts, so a missing receipt/SKU
            // pair aborts the whole call with nothing written.
            foreach (var received in receiveds)
            {
                if (details.FirstOrDefault(n => n.RECEIPT_ID == received.ReceiptId && n.SKU_ID == received.SkuId) == null)
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"{C.R("WebApiService_000025")}:{received.SkuId}");
                }

            }


            var receiptService = unity.Resolve<IReceiptService>();

            var procssor = unity.Resolve<ReceivingProcessor>();

            var distrService = unity.Resolve<DistributeService>();


            bool isCompleteReceiving = false;

            ReceivingParameter para = new ReceivingParameter()
            {
                ConvertPackQuantity = false,
                IsReceiptDateOverCurrentDate = true
            };

            // When SYS-10029 is "Y", full receiving also confirms the distribution lines once the
            // receipt lines reach Received status.
            var setting = Common.CacheMethod.GetSysSetting("SYS-10029", unity);

            var enabledSyncReceiptStatus = "Y".Equals(setting.VALUE);

            var repo2 = unity.Resolve<CrudRepositoryBase>();
            // ReloadAllDetails lets the receiving processor re-read every line of the receipt
            // after posting, through a separately resolved repository.
            ReceiptOptions options = new ReceiptOptions()
            {
                TrackDetail = true,
                ReloadAllDetails = order => repo2.GetByQuery<receipt_detail>(n => n.RECEIPT_ID == order.RECEIPT_ID, true)
            };

            ShippingOrderOptions options2 = new ShippingOrderOptions();


            // Each entry commits or rolls back on its own. A failure does not stop later entries,
            // so earlier successful entries stay committed even when the method finally throws.
            foreach (var received in receiveds)
            {
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        var detail = details.FirstOrDefault(n => n.RECEIPT_ID == received.ReceiptId && n.SKU_ID == received.SkuId);

                        // The tracked receipt_detail entity is located by receipt and line id from
                        // the queried detail, so the processor updates the same row that is later
                        // inspected for status.
                        var receiptDetail = receiptService.ReceiptDetailData.FirstOrDefault(n => n.RECEIPT_ID == detail.RECEIPT_ID && n.LINE_ID == detail.LINE_ID);


                        List<receipt_detail> oldConfirmOnly = null;

                        bool isSyncDetail = false;
                        if (!partReceived)
                        {
                            // Zero quantities are skipped. The continue leaves the using block,
                            // and the transaction is disposed without a commit.
                            if (received.ReceivedQty == 0)
                            {
                                continue;
                            }

                            List<ReceiptDetailHistoryEditDTO> r = new List<ReceiptDetailHistoryEditDTO>();
                            // Volume and weights are scaled by the expected quantity, not the
                            // received one. For example, VOLUME 0.5 with EXPECTED_QTY 20 gives 10,
                            // whatever ReceivedQty is.
                            r.Add(new ReceiptDetailHistoryEditDTO()
                            {
                                RECEIPT_ID = receiptDetail.RECEIPT_ID,
                                RECEIPT_LINE_ID = receiptDetail.LINE_ID,
                                OWNER_ID = receiptDetail.OWNER_ID,
                                SKU_ID = receiptDetail.SKU_ID,
                                SKU_NAME = receiptDetail.SKU_NAME,
                                RECEIVED_QTY = received.ReceivedQty,
                                EXPECTED_QTY = receiptDetail.EXPECTED_QTY ?? 0,
                                PACK_ID = receiptDetail.PACK_ID,
                                PACK_QTY = receiptDetail.PACK_QTY,
                                UOM_ID = receiptDetail.UOM_ID,
                                EA_UOM_ID = receiptDetail.EA_UOM_ID,

                                LPN_ID = received.LpnId,

                                LENGTH = receiptDetail.LENGTH,
                                WIDTH = receiptDetail.WIDTH,
                                HEIGHT = receiptDetail.HEIGHT,
                                VOLUME = receiptDetail.VOLUME * receiptDetail.EXPECTED_QTY.GetValueOrDefault(),
                                GROSS_WGT = receiptDetail.GROSS_WGT * receiptDetail.EXPECTED_QTY.GetValueOrDefault(),
                                NET_WGT = receiptDetail.NET_WGT * receiptDetail.EXPECTED_QTY.GetValueOrDefault(),
                            });


                            procssor.SetProcessData(receiptDetail, null, null,
                           true, false, false, false, false, false, false);
                            procssor.SetPara(true, para, "手工收货", received.LotInfo);
                            procssor.SetOptions(options);
                            procssor.Exceute(r);


                            #region 获取原始行信息
                            // In summary mode every line of the receipt with this SKU is checked,
                            // not just the posted one.
                            if (isConfirmOnlyBySkuSummary)
                            {
                                oldConfirmOnly = receiptService.ReceiptDetailData.Where(n => n.RECEIPT_ID == receiptDetail.RECEIPT_ID && n.SKU_ID == receiptDetail.SKU_ID).ToList();
                            }
                            else
                            {
                                oldConfirmOnly = new List<receipt_detail>() { receiptDetail };
                            }
                            // Completion requires every collected line to be Received. Because the
                            // flag is overwritten on each entry, the returned value reflects the
                            // last entry that was posted.
                            isCompleteReceiving = oldConfirmOnly.Count(n => n.RECEIPT_STATUS_SC == ReceiptStatus.Received) == oldConfirmOnly.Count;

                            if (enabledSyncReceiptStatus)
                            {
                                isSyncDetail = isCompleteReceiving;
                            }
                            #endregion
                        }
                        else
                        {

                            #region 获取原始行信息
                            // For part receiving nothing is posted here. The lines are only
                            // collected so that their already-received quantities can be confirmed
                            // below.
                            if (isConfirmOnlyBySkuSummary)
                            {
                                oldConfirmOnly = receiptService.ReceiptDetailData.Where(n => n.RECEIPT_ID == receiptDetail.RECEIPT_ID && n.SKU_ID == receiptDetail.SKU_ID).ToList();
                            }
                            else
                            {
                                oldConfirmOnly = new List<receipt_detail>() { receiptDetail };
                            }
                            #endregion

                            isSyncDetail = true;

                        }

                   
                        if (isSyncDetail)
                        {

                            foreach (var item in oldConfirmOnly)
                            {
                                // Only lines that have received stock are confirmed, and each is
                                // initialised with its current RECEIVED_QTY.
                                if (item.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived || item.RECEIPT_STATUS_SC == ReceiptStatus.Received)
                                {

                                    distrService.Init(item, item.RECEIVED_QTY.GetValueOrDefault());

                                    distrService.SetOptions(null, options2);

                                    distrService.ConfirmOnly(null, partReceived, null, null, null);
                                }
                            }
                        }

                        tran.Commit();
                    }
                    catch (Exception ex2)
                    {
                        // Only the first failure is kept for rethrowing; later ones are rolled
                        // back and discarded.
                        tran.Rollback();

                        if (ex == null)
                        {
                            ex = ex2;
                        }

                    }
                }

            }

            if (ex != null)
            {
                throw ex;
            }

            // In part-receiving mode this is always false, since the flag is only set on the
            // full-receiving path.
            return isCompleteReceiving;
        }

        /// <summary>
        /// 订单批量关闭接口
        /// </summary>
        /// <param name="orderIDList"></param>
        /// <returns></returns>
        public string CloseShippingOrderIDS(List<string> orderIDList)
        {
     
            // Each order id is wrapped as a one-element key array. The returned string is the
            // outbound service's error message for the status change to Closed.
            string errorMsg = _outboundInfoService.ShippingOrderStatusUpdate(orderIDList.Select(s => new object[] { s }).ToList(), CommonStatus.Closed, (SCM.RoleManage.DTO.WHConfigQueryDTO)null, null, null, null);
            return errorMsg;
        }
        /// <summary>
        /// 订单批量关闭接口
        /// </summary>
        /// <param name="orderIDList"></param>
        /// <returns></returns>
        public List<ShippingOrderUpdateResult> NewCloseShippingOrderIDS(List<string> orderIDList, int batchSize,int threadCount)
        {
            // Batching and parallelism are passed through unchanged; the per-order outcomes come
            // back as a list.
            return _outboundInfoService.NewShippingOrderStatusUpdate(orderIDList, CommonStatus.Closed,batchSize, threadCount, null);
        }


        /// <summary>
        /// 冻结单部分反馈解冻
        /// API接口
        /// </summary>
        public List<string> InvHoldFeekBack( string zONE_ID, string lOC, string oWNER_ID, string sKU_ID, string uNHOLD_QTY,string lpnID="")
        {
            // The quantity is parsed before the try block, so a non-numeric value throws instead
            // of being returned as a message.
            decimal unHoldQty = Convert.ToDecimal(uNHOLD_QTY);
            List<string> msgs = new List<string>();
            var repo = unity.Resolve<CrudRepositoryBase>();
            InvInfoService invInfoService = unity.Resolve<InvInfoService>();

            try
            {

                List<location> locas = new List<location>();
                // Only active locations matching both zone and location code count. If none match,
                // the call stops with a message and nothing changes.
                locas = repo.GetByQuery<location>(p => p.LOC == lOC && p.ZONE_ID == zONE_ID && p.IS_ACTIVE == "Y", true, false);
                if (locas.Count == 0)
                {
                    msgs.Add($"无储区{zONE_ID}，货位{lOC}信息");
                    return msgs;
                }

                // The owner can be given either as its id or as its OWNER_UDF2 value. The resolved
                // OWNER_ID is used for the hold lookup.
                owner ownerid = repo.Get<owner>(p => (p.OWNER_ID == oWNER_ID || p.OWNER_UDF2 == oWNER_ID) && p.IS_ACTIVE == "Y", false);
                if (ownerid == null)
                {
                    msgs.Add($"货主{oWNER_ID}不存在");
                    return msgs;
                }

                List<string> locArray = locas.Select(o => o.LOC).ToList();
                // Only holds that are not already released match, and only those whose LPN_ID
                // equals the given value. The query already fixes location, owner and SKU, so the
                // grouping yields at most one group.
                Dictionary<dq<string, string, string>, List<inv_hold>> otherInv = repo.GetByQuery<inv_hold>(p => p.LOC == lOC && p.OWNER_ID == ownerid.OWNER_ID && p.SKU_ID == sKU_ID && p.HOLD_STATUS_SC != HoldStatus.UnHold && p.LPN_ID == lpnID, true, false).Where(p => locArray.Contains(p.LOC)).GroupBy(p => new dq<string, string, string>(p.LOC, p.OWNER_ID, p.SKU_ID)).ToDictionary(p => p.Key, v => v.ToList());

                if (otherInv == null || otherInv.Count == 0)
                {
                    msgs.Add($"无货品冻结信息");
                    return msgs;
                }

                foreach (var key in otherInv)
                {
                    decimal? sumHoldQty = key.Value.Sum(p => p.HOLD_QTY);
                    // If the total held is less than the requested release, the call returns a
                    // message before any hold is touched and without committing.
                    if (sumHoldQty < Convert.ToDecimal(uNHOLD_QTY))
                    {
                        msgs.Add($"储区{zONE_ID}，货位{lOC}，货主{oWNER_ID},货品{sKU_ID}待解冻数据大于冻结数量，请检查数据");
                        return msgs;
                    }

                    decimal remainQty = unHoldQty;
                    // Smaller holds are released first. For example, with holds of 3, 5 and 10 and
                    // a request of 6, all 3 of the first hold is released, then 3 of the 5. The
                    // loop then stops with the 10 untouched.
                    foreach (var item in key.Value.OrderBy(p => p.HOLD_QTY))
                    {
                        if (remainQty <= 0) break;
                        decimal releaseQty = Math.Min(remainQty, item.HOLD_QTY.GetValueOrDefault());
                        if (releaseQty <= 0) continue;
                        invInfoService.ExecutePartialUnHoldById(item.HOLD_ID, releaseQty, "", "", "");
                        remainQty -= releaseQty;
                    }
                }

                // All partial releases are committed together after the loop.
                _unitofWork.Commit(true);
                locas = null;
                otherInv = null;
            }
            catch (Exception ex)
            {
                // Any error is returned as a message containing the innermost exception text
                // rather than thrown. On success the list is empty.
                msgs.Add($"储区{zONE_ID}，货位{lOC}，货主{oWNER_ID},货品{sKU_ID}异常:{ex.GetBaseException().Message}");
            }

            return msgs;
        }

        #region 转换扩展方法工厂

        #endregion


    }
}
