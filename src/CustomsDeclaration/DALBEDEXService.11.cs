/*
 * Serves inbound receiving: it lists open receipt lines grouped by external receipt id 2, vendor
 * and SKU, posts a purchase receipt that spreads one quantity over matching lines, and looks up
 * receipt and LPN detail. The grouped listing reads receipt headers through the dynamic search,
 * then open rows from the detail view, then matching history rows to total what has already been
 * received. The receiving method feeds a resolved ReceivingProcessor one history record per line
 * and commits the unit of work after each line. It then creates putaway detail per receipt, all
 * inside a database transaction that is committed at the end or rolled back on error. An event log
 * is sent on a background task whichever way it ends.
 */
using SCM.WMS7.DTO;
using Autofac;
using AutoMapper;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Api.DALBEDEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Constants.RedisKey;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.ContractServices;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using static Dapper.SqlMapper;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IService.IYLYNService, SCM.WMS7.Service.Common.ApplicationService.IAppService
    {
        #region 获取单据货品列表
        /// <summary>
        /// 获取单据货品列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        public List<SCM.WMS7.DTO.Api.DALBEDEX.ReceiptDetailEditYN> GetReceiptDetailByExternalReceiptId2(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters, string skuId)
        {
            // The same status filter is applied to the header search and to the detail view query.
            var statusList = new List<int>() { ReceiptStatus.New, ReceiptStatus.PartReceived };

            // The conditions are added to the caller's own QueryModel, so a reused
            // SearchParameters object keeps them after the call.
            searchParameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = nameof(receipt.RECEIPT_TYPE_SC),
                Value = "Normal"
            });

            searchParameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = nameof(receipt.RECEIPT_STATUS_SC),
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                Value = statusList.ToArray()
            });

            // The caller's paging is saved here and applied to the grouped result at the end, not
            // to the header query.
            var pageSize = searchParameters.PageInfo.PageSize;
            var pageIndex = searchParameters.PageInfo.CurrentPage;
            // Headers are read as one fixed page of 500 from page 1, and PageInfo is not set back
            // afterwards.
            searchParameters.PageInfo.PageSize = 500;
            searchParameters.PageInfo.CurrentPage = 1;

            var list = _repo.GetByPage<receipt>(searchParameters).ToList();

            if (list == null || !list.Any())
            {
                // No header means no lines, so an empty list is returned before any detail query
                // runs.
                return new List<ReceiptDetailEditYN>();
            }

            var receiptIds = list.Select(p => p.RECEIPT_ID).Distinct().ToList();

            // Keeps only lines with a positive remainder after received and rejected quantities;
            // expected 10, received 4, rejected 6 gives 0 and the line is dropped, and a null
            // quantity makes the remainder null so it fails too.
            var receiptDetailList = _repo.GetByQuery<v_receipt_detail_list>(p => receiptIds.Contains(p.RECEIPT_ID) && statusList.Contains(p.RECEIPT_STATUS_SC) && (p.EXPECTED_QTY - p.RECEIVED_QTY - p.REJECTED_QTY) > (decimal? )0);

            if (!string.IsNullOrEmpty(skuId))
            {
                // The SKU filter runs in memory on the already loaded rows.
                receiptDetailList = receiptDetailList.Where(p => p.SKU_ID == skuId).ToList();
            }

            if (receiptDetailList == null || !receiptDetailList.Any())
            {
                return new List<ReceiptDetailEditYN>();
            }

            // Newest first, so First() in each group below takes the newest row and Last() the
            // oldest.
            receiptDetailList = receiptDetailList.OrderByDescending(d => d.CREATED_DATE).ToList();

            // Rows sharing the key from external receipt id 2, vendor and SKU merge into one line.
            // RECEIPT_ID joins every row's id, so two rows of R1 and one of R2 give "R1,R1,R2".
            // EXPECTED_QTY sums expected, not remaining, quantity. Because every row already has a
            // positive remainder, the summed remainder is positive and LOT_ATTR02 comes from the
            // oldest row.
            var model = receiptDetailList.
                GroupBy(p => CommonMethod.GenerateUniqueKey(p.EXTERNAL_RECEIPT_ID2, p.VENDOR_ID, p.SKU_ID)).
                Select(detailItem => new ReceiptDetailEditYN()
                {
                    RECEIPT_ID = string.Join(",", detailItem.Select(p => p.RECEIPT_ID)),
                    RECEIPT_STATUS_SC = detailItem.First().RECEIPT_STATUS_SC,
                    EXTERNAL_RECEIPT_ID2 = detailItem.First().EXTERNAL_RECEIPT_ID2,
                    VENDOR_ID = detailItem.First().VENDOR_ID,
                    VENDOR_NAME = detailItem.First().VENDOR_NAME,

                    SKU_ID = detailItem.First().SKU_ID,
                    SKU_NAME = detailItem.First().SKU_NAME,

                    LOT_ATTR02 = detailItem.Sum(p => p.EXPECTED_QTY - p.RECEIVED_QTY - p.REJECTED_QTY) > (decimal? )0? detailItem.Last().LOT_ATTR02 : detailItem.First().LOT_ATTR02,

                    EXPECTED_QTY = detailItem.Sum(p => p.EXPECTED_QTY),

                    LINE_SOURCE = detailItem.First().LINE_SOURCE,

                    CREATOR_ID = detailItem.First().CREATOR_ID,

                    CREATED_DATE = detailItem.First().CREATED_DATE
                }).ToList();

            // Line ids are gathered across all groups, so the history query below runs once rather
            // than per group.
            var lineIds = receiptDetailList.Select(p => p.LINE_ID).Distinct().ToList();

            var receiptDetailHistoryList = _repo.GetByQuery<receipt_detail_history>(p => receiptIds.Contains(p.RECEIPT_ID) && lineIds.Contains(p.RECEIPT_LINE_ID));

            foreach (var detailItem in model)
            {
                // History rows are tied to a group by the same three fields that form the group
                // key.
                var receiptDetailHistoryLists = receiptDetailHistoryList.Where(p => p.EXTERNAL_RECEIPT_ID2 == detailItem.EXTERNAL_RECEIPT_ID2 && p.VENDOR_ID == detailItem.VENDOR_ID && p.SKU_ID == detailItem.SKU_ID).ToList();

                if (receiptDetailHistoryLists != null && receiptDetailHistoryLists.Any())
                {
                    // Groups without history keep the default RECEIVEING_SELF_QTY.
                    detailItem.RECEIVEING_SELF_QTY = receiptDetailHistoryLists.Sum(p => p.RECEIVED_QTY);
                }
            }

            // Paging happens after grouping: pageSize 20 and page 3 skip 40 groups and take 20,
            // drawn only from the first 500 headers.
            return model.Skip((pageIndex - 1) * pageSize).Take(pageSize).ToList();
        }
        #endregion

        #region 采购收货
        /// <summary>
        /// 采购收货
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="receivedQty"></param>
        /// <param name="receivedLoc"></param>
        /// <param name="receiveingRemark"></param>
        /// <param name="externalReceiptId2"></param>
        /// <param name="receiptIdList"></param>
        /// <param name="lineIdList"></param>
        public void PurchaseOrderReceiving(string skuId, decimal? receivedQty, string receivedLoc, string receiveingRemark, string externalReceiptId2, List<string> receiptIdList, List<decimal> lineIdList)
        {
            // Only lines of this SKU with quantity still outstanding are taken, ordered by receipt
            // and line so the quantity fills the lowest ids first.
            var receiptDetail = _repo.GetQueryableByQuery<receipt_detail>(p => receiptIdList.Contains(p.RECEIPT_ID) && lineIdList.Contains(p.LINE_ID) && p.RECEIVED_QTY < p.EXPECTED_QTY && p.SKU_ID == skuId, false).OrderBy(o =>o.RECEIPT_ID).ThenBy(s => s.LINE_ID).ToList();
            CheckReceiptDetailExists(receiptDetail);//检查收货明细是否存在
            // Rejected quantity is not subtracted here; lines with 5 and 8 outstanding give 13.
            var waitAllocateQtyCount = receiptDetail.Sum(p => p.EXPECTED_QTY - p.RECEIVED_QTY);
            // A null receivedQty counts as 0, and an amount equal to the outstanding total passes.
            CheckReceiveQty(waitAllocateQtyCount.GetValueOrDefault(), receivedQty.GetValueOrDefault());
            var _receivingProcessor = _unity.Resolve<ReceivingProcessor>();
            // Lots are loaded once for all requested receipts and lines; the First() call in the
            // loop throws if a line has no lot row.
            var detailLots = _repo.GetByQuery<receipt_detail_lot>(n => receiptIdList.Contains(n.RECEIPT_ID) && lineIdList.Contains(n.LINE_ID));

            var receivingParameter = new ReceivingParameter() { ConvertPackQuantity = false };
            // Groups lines by receipt so putaway detail is created once per receipt.
            var receiptIdKeyValue = receiptDetail.GroupBy(p => p.RECEIPT_ID).ToDictionary(k => k.Key, v => v.ToList());

            //生成事务对象
            var dbtransaction = _unitofWork.DataContext.Database.BeginTransaction();

            try
            {
                foreach (var item in receiptIdKeyValue)
                {
                    var receiptDetailHistoryList = new List<receipt_detail_history>();
                    foreach (var detailItem in item.Value)
                    {
                        var lot = detailLots.First(p => p.RECEIPT_ID == detailItem.RECEIPT_ID && p.LINE_ID == detailItem.LINE_ID);

                        // These lot attributes are set before the history record is generated from
                        // the lot.
                        lot.LOT_ATTR02 = externalReceiptId2;
                        lot.LOT_ATTR03 = receiveingRemark;
                        lot.LOT_ATTR04 = detailItem.VENDOR_NAME;

                        // The shared processor is reconfigured for every line before its data is
                        // set.
                        _receivingProcessor.SetPara(false, receivingParameter, "手工收货", null);
                        _receivingProcessor.SetProcessData(detailItem, null, null, true, false, false, true, false, false, false);

                        var addItem = _inboundFunction.GenerateReceiptDetailHistory(detailItem, lot);

                        // Caps the last line at what is left: with 7 to receive, a line yielding 5
                        // leaves 2, then a line yielding 8 is cut to 2 and the remainder becomes
                        // 0.
                        if (addItem.RECEIVED_QTY > receivedQty)
                        {
                            addItem.RECEIVED_QTY = receivedQty;
                            receivedQty = 0;
                        }
                        else
                        {
                            receivedQty = CommonMethod.GetDecReduce(receivedQty, addItem.RECEIVED_QTY);
                        }
                        addItem.LOC = receivedLoc;
                        _receivingProcessor.Exceute(new List<ReceiptDetailHistoryEditDTO>() { addItem });
                        // Each line's changes are committed through the unit of work inside the
                        // database transaction opened above.
                        _unitofWork.Commit(); //事务提交

                        // The processor's output records are collected to build this receipt's
                        // putaway detail.
                        receiptDetailHistoryList.AddRange(_receivingProcessor.Data);
                        if (receivedQty <= 0)
                        {
                            break;
                        }
                    }
                    _inboundFunction.CreatePutawayDetail(receiptDetailHistoryList, _unity, _unitofWork);

                    _unitofWork.Commit(); //事务提交

                    // Stops the outer loop as well once the whole quantity has been placed.
                    if (receivedQty <= 0)
                    {
                        break;
                    }
                }

                // Closes the transaction only after every receipt has been processed.
                dbtransaction.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    // Pending unit-of-work changes are discarded before rollback; a failure here
                    // is only logged and the original exception is still rethrown.
                    _unitofWork.Reset();
                    dbtransaction.Rollback();
                }
                catch (Exception ex2)
                {
                    Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex2.Message);
                }
                throw ex;
            }
            finally
            {
                if (dbtransaction != null)
                {
                    dbtransaction.Dispose();
                }
                // The event log is sent on a scoped background task after both success and
                // failure.
                ScopedTask.Run(taskUnity =>
                {
                    var _messageTool = taskUnity.Resolve<MessageTool>();
                    _messageTool.SendEventLog(taskUnity);
                });
            }
        }
        #endregion

        /// <summary>
        /// Only a strictly larger received amount is rejected; equal amounts pass.
        /// </summary>
        private void CheckReceiveQty(decimal waitReceiveQty, decimal actalReceivedQty)
        {
            if(actalReceivedQty > waitReceiveQty)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R($"实际收货量[{actalReceivedQty}]大于可收货量[{waitReceiveQty}]请检查!"));
            }
        }

        /// <summary>
        /// 根据收货单号获取箱明细
        /// </summary>
        /// <param name="receipt"></param>
        public List<lpn_detail> GetLpnDetailByReceiptID(string receipt)
        {
            return _repo.GetByQuery<lpn_detail>(d => d.RECEIPT_ID == receipt);
        }

        /// <summary>
        ///  获取收货单通过收货单ID和LPN
        /// </summary>
        /// <param name="keyword"></param>
        /// <returns></returns>
        public List<receipt_detail_lpn> GetReceiptLpnDetailByReceiptID(string keyword)
        {
            // The keyword is matched against both LPN_ID and RECEIPT_ID, so either kind of code
            // finds rows.
            return _repo.GetByQuery<receipt_detail_lpn>(d => d.LPN_ID == keyword || d.RECEIPT_ID == keyword);
        }


        /// <summary>
        /// 获取 根据LPN箱号 获取收货单明细信息
        /// </summary>
        /// <param name="LPN"></param>
        public List<receipt_detail_lpn> GetReceiptDetailByReceiptID(string LPN)
        {

            // Filters only on LPN_ID in receipt_detail_lpn; no receipt id is involved.
            return _repo.GetByQuery<receipt_detail_lpn>(d => d.LPN_ID == LPN);

        }

        /// <summary>
        ///  获取 根据LPN箱号 获取收货单明细信息
        /// </summary>
        /// <param name="LPN"></param>
        public List<v_receipt_detail_list> GetReceiptDetailByLpn(string LPN)
        {
            // Same LPN filter as above, but on the detail list view.
            return _repo.GetByQuery<v_receipt_detail_list>(d => d.LPN_ID == LPN);
        }


        /// <summary>
        /// 根据LPN 和收获单ID 编辑收货单
        /// </summary>
        /// <param name="LPN"></param>
        /// <param name="receiptID"></param>

        public ReceiptDetailEditDTO GetEditReceiptDetail(string LPN, string receiptID)
        {

            // Only a row whose RECEIPT_STATUS_SC equals 10 is taken, and the first match is mapped
            // to the edit DTO.
            var receiptDetail = _repo.GetByQuery<v_receipt_detail_list>(d => d.LPN_ID == LPN && d.RECEIPT_ID == receiptID && d.RECEIPT_STATUS_SC == 10).FirstOrDefault();

            return WmsAutoMapper.Mapper.Map<v_receipt_detail_list, ReceiptDetailEditDTO>(receiptDetail);
        }


        /// <summary>
        /// 根据LPN 和收获单ID 收货
        /// </summary>
        /// <param name="LPN"></param>
        /// <param name="receiptID"></param>
        public object GetReceiptDetail(string LPN, string receiptID)
        {
            // Runs the edit check before the lookup; if no row matches, reading receiptDetail below throws.
            CheckEditReceiptDetail(LPN, receiptID);
            // Unlike the edit lookup, no status filter is applied here.
            var receiptDetail = _repo.GetByQuery<v_receipt_detail_list>(d => d.LPN_ID == LPN && d.RECEIPT_ID == receiptID).FirstOrDefault();

            // Returns an anonymous projection of the receipt, line, SKU, pack and LPN fields, lot
            // attributes 01 to 15 and two extra columns.
            return new
            {
                receiptDetail.RECEIPT_ID,
                receiptDetail.RECEIPT_STATUS_SC,
                receiptDetail.LINE_ID,
                receiptDetail.OWNER_ID,
                receiptDetail.SKU_ID,
                receiptDetail.SKU_NAME,
                receiptDetail.PACK_ID,
                receiptDetail.UOM_ID,
                receiptDetail.LPN_ID,
                receiptDetail.LOT_ATTR01,
                receiptDetail.LOT_ATTR02,
                receiptDetail.LOT_ATTR03,
                receiptDetail.LOT_ATTR04,
                receiptDetail.LOT_ATTR05,
                receiptDetail.LOT_ATTR06,
                receiptDetail.LOT_ATTR07,
                receiptDetail.LOT_ATTR08,
                receiptDetail.LOT_ATTR09,
                receiptDetail.LOT_ATTR10,
                receiptDetail.LOT_ATTR11,
                receiptDetail.LOT_ATTR12,
                receiptDetail.LOT_ATTR13,
                receiptDetail.LOT_ATTR14,
                receiptDetail.LOT_ATTR15,
                receiptDetail.RD_UDF1,
                receiptDetail.SKU_PROPERTY
            };

        }


    }
}
