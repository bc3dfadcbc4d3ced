/*
 * Handles two inbound operations against one warehouse's unit of work. Blind receiving walks every
 * detail line of a receipt, builds or refreshes a history record per line with the expected
 * quantity as the received quantity, applies optional location, LPN and case overrides, checks
 * receiving rules and posts each line, then commits once; status update and automatic QC or
 * putaway run only after that commit. Batch lot-attribute update loads all related history,
 * putaway, task, attribute, transaction, inventory and pick rows once for the requested lots and
 * hands them to an update service. It then reconciles and processes each lot in its own
 * transaction, returning one SyncResult per lot.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using SCM.WMS7.Service.IService;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Controller;
using Microsoft.Extensions.Configuration;
using SCM.WMS7.Model.Models;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.Enums;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework.Cache;
using System.Data;
using Dapper;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO;
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.DTO.DApper.QueryChannel;
using SCM.WMS7.DTO.Export;
using Quantum.FrameWorkCore.Tools;
using SCM.WMS7.DTO.DApper.QueryChannel.FunctionCollection;
using SCM.WMS7.DTO.DApper.ThymesCache;
using Dapper.Contrib.Extensions;
using SCM.Contract.Log;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Contract.Store;
using System.Net.WebSockets;
using WmsAutoMapper;
using SCM.WMS7.DTO.Enum;
using System.Diagnostics;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Log.Inbound;
using SCM.WMS7.DTO.Log.Store;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.SearchConditionBase;
using SCM.WMS7.DTO.Edit;
namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {

        /// <summary>
        /// Returns the text from the post-commit status update on success, or a message string when
        /// validation fails or an exception is caught; callers tell success from failure only by
        /// this text.
        /// </summary>
        public string ReceivingByBlind(string asnid, string skuid, string skukeylot, string tolpnid, string tocaseid, string tolocid, WHConfigQueryDTO wh = null)
        {
            string result = "";
            //获得容器
            var container = UnityTool.GetUnityContainer(ref wh);
            //数据库工作单元
            var uow = container.Resolve<UnitOfWork<scmwmsContext>>();
            //描述收货单仓储
            var receiptRepository = container.Resolve<CrudRepository<receipt>>();
            //描述收货单明细仓储
            var detailRepository = container.Resolve<CrudRepository<receipt_detail>>();
            //描述收货单明细LPN仓储
            var lpnRepository = container.Resolve<CrudRepository<receipt_detail_lpn>>();
            //描述收货单明细LOT仓储
            var lotRepository = container.Resolve<CrudRepository<receipt_detail_lot>>();
            //描述收货单明细历史仓储
            var historyRepository = container.Resolve<CrudRepository<receipt_detail_history>>();
            //描述收货单流程仓储
            var processRepository = container.Resolve<CrudRepository<receipt_process>>();
            //描述收货单流程明细仓储
            var processListRepository = container.Resolve<CrudRepository<receipt_process_list>>();
            //描述批次模板详细信息
            var lotTemplateRepository = container.Resolve<CrudRepository<lot_template_detail>>();
            //描述库位SKU模型
            var skuLocRepository = container.Resolve<CrudRepository<sku_loc>>();
            //描述SKU模型
            var skuRepository = container.Resolve<CrudRepository<sku>>();
            //描述收货辅助函数仓储
            var inboundFunction = container.Resolve<InboundFunction>();
            //描述入库模块的公用方法
            var inCommonMethod = container.Resolve<InboundCommonMethod>();
            // The transaction is opened on the unit of work's own context so that uow.Commit and
            // this commit land together. The committed flag lets the catch skip rollback when a
            // post-commit step throws.
            var dbTransaction = uow.DataContext.Database.BeginTransaction();
            bool committed = false;
            try
            {
                //将库位转为前面的库位
                if (!string.IsNullOrEmpty(tolocid))
                {
                    // tolocid arrives as a location ID and is swapped for that location's LOC
                    // value; an unknown ID returns before any write, and finally still disposes
                    // the uncommitted transaction.
                    var loc = container.Resolve<CrudRepository<location>>().GetByID(tolocid);
                    if (loc == null)
                    {
                        return C.R(string.Format(C.R("InboundInfoService_000239"), tolocid));
                    }
                    else
                    {
                        tolocid = loc.LOC;
                    }
                }
                //根据ID值查询收货单对象
                var enityReceipt = receiptRepository.GetByID(asnid);
                if (enityReceipt == null)
                {
                    return C.R("InboundInfoService_000243");
                }

                // A failed status check is returned as its message directly instead of reaching
                // the outer catch.
                try
                {
                    //检查收货单状态是否可以收货
                    inboundFunction.CheckReceiptStatus(container, enityReceipt.RECEIPT_ID, ReceiptStep.Receiving);
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
                // Collects each posted history so automatic QC or putaway can be raised for them
                // after commit.
                List<receipt_detail_history> detailHistoryList = new List<receipt_detail_history>();

                //遍历收货单明细对象
                foreach (var item in enityReceipt.receipt_detail)
                {
                    //查询收货单明细对象
                    var enityReceiptDetail = detailRepository.GetByID(item.RECEIPT_ID, item.LINE_ID);
                    var lpnList = new List<receipt_detail_lpn>();
                    // Only the first lot row and the first existing history for the line are used.
                    var lot = lotRepository.GetByQuery(d => d.RECEIPT_ID == item.RECEIPT_ID && d.LINE_ID == item.LINE_ID).FirstOrDefault();
                    var history = historyRepository.GetByQuery(d => d.RECEIPT_ID == item.RECEIPT_ID && d.RECEIPT_LINE_ID == item.LINE_ID).FirstOrDefault();
                    if (history == null)
                    {
                        // A new history gets a fresh GUID, then the detail and then the lot are
                        // mapped onto it, so lot values win wherever both map the same field.
                        history = new receipt_detail_history();
                        history.GUID = Guid.NewGuid().ToString("N");

                        Mapper.Map(enityReceiptDetail, history);
                        Mapper.Map(lot, history);

                        var relaterd = lotRepository.GetByID(item.RECEIPT_ID, item.LINE_ID);
                        // Blind receiving takes the full expected quantity, e.g. a line expecting
                        // 24 is posted as 24 received.
                        history.RECEIVED_QTY = item.EXPECTED_QTY;
                    }
                    else
                    {
                        // A reused history is refreshed only from the lot; its other fields stay
                        // as stored.
                        Mapper.Map(lot, history);
                        //直接按照收货单位置进行收货
                        history.RECEIVED_QTY = item.EXPECTED_QTY;
                    }




                    if (enityReceiptDetail.RECEIPT_STATUS_SC != ReceiptStatus.New)
                    {
                        // Receipt date is cleared on any line whose status is no longer New.
                        history.RECEIPT_DATE = null;
                    }
                    var sku = CacheMethod.GetSku(enityReceiptDetail.SKU_OWNER_ID, enityReceiptDetail.SKU_ID, container);
                    var skuLoc = CacheMethod.GetSkuLoc(enityReceiptDetail.OWNER_ID, enityReceiptDetail.SKU_ID, container);
                    //获取收货位置
                    //如果是直接录入到托盘 直接放到托盘上
                    history.LOC = string.IsNullOrEmpty(enityReceiptDetail.LOC) ? inboundFunction.GetReceivingLoc(container, null, sku, skuLoc, null, null) : enityReceiptDetail.LOC;

                    //根据wms重构如果为盲收 那么允许调整库位
                    history.LOC = (string.IsNullOrEmpty(tolocid) || tolocid.Equals("null")) ? history.LOC : tolocid;
                    // Empty LPN or case arguments keep each line's own values, so one call can
                    // move all lines onto a single LPN or case.
                    history.LPN_ID = string.IsNullOrEmpty(tolpnid) ? item.LPN_ID : tolpnid;
                    history.CASE_ID = string.IsNullOrEmpty(tocaseid) ? item.CASE_ID : tocaseid;
                    var syncResults = inboundFunction.ReceivingRuleCheck(container, history);

                    // The first result marked "N" aborts the loop by throwing; the catch then
                    // rolls back every line already posted for this receipt.
                    if (syncResults.FirstOrDefault(f => f.IS_OK == "N") != null)
                    {
                        throw new BusinessException(syncResults.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG);
                    }

                    //收货过账
                    inboundFunction.ExecuteReceiving(container, uow, enityReceipt, enityReceiptDetail, lot, history, sku, null, null, null);

                    detailHistoryList.Add(history);
                }

                //获取收货单状态
                enityReceipt.RECEIPT_STATUS_SC = inCommonMethod.GetReceiptStatus(enityReceipt.RECEIPT_ID, container);
                //收货单操作记录
                inCommonMethod.ReceiptOperationNew(enityReceipt.RECEIPT_ID, string.Empty, "BaseInfoService_000062", string.Empty, "InboundInfoService_000232", container, uow);
                //提交数据库修改
                uow.Commit(true);
                dbTransaction.Commit();
                committed = true;
                // Runs after commit; if it throws, committed is already true, so no rollback
                // happens and the exception message replaces result.
                result += inCommonMethod.UpdateReceiptStatusAsync(asnid, ReceiptStep.Receiving, wh, false);//更新收货单状态

                if (detailHistoryList.Count > 0)
                {
                    // Skipped when the receipt had no detail lines.
                    inboundFunction.AutoAddQcOrPutaway(asnid, "", "", detailHistoryList, null, "RECEIVING", wh);
                }



            }
            catch (Exception ex)
            {
                //回滚事务
                if (!committed)
                {
                    dbTransaction.Rollback();
                }
                result = ex.Message;
            }
            finally
            {
                dbTransaction.Dispose();
            }
            return result;
        }
        /// <summary>
        /// Applies one set of lot attributes to every lot named in the request and reports per lot
        /// whether it succeeded.
        /// </summary>
        public List<SyncResult> BatchReceivingLotAttribute(BatchReceiptDetailHistoryLotAttributeDTO data)
        {
            List<SyncResult> resultList = new List<SyncResult>();
            var container = UnityTool.GetUnityContainer();
            var uow = container.Resolve<UnitOfWork<scmwmsContext>>();
            var historyRepository = container.Resolve<CrudRepository<receipt_detail_history>>();
            var putawayTaskDetailRepository = container.Resolve<CrudRepository<putaway_task_detail>>();
            var putawayDetailRepository = container.Resolve<CrudRepository<putaway_detail>>();
            var lotAttrRepository = container.Resolve<CrudRepository<lot_attribute>>();
            var invTransRepository = container.Resolve<CrudRepository<inv_trans>>();

            // Receipt IDs and lots are deduplicated; every later query filters on both lists, so
            // pairs not actually requested together can also match.
            string[] historyReceiptIdList = data.ReceiptDetailHistoryList.Select(r => r.RECEIPT_ID).Distinct().ToArray();
            List<string> historyLotList = data.ReceiptDetailHistoryList.Select(r => r.LOT).Distinct().ToList();

            var historyList = historyRepository.GetByQuery(r => historyLotList.Contains(r.LOT) && historyReceiptIdList.Contains(r.RECEIPT_ID));
            var putawayList = putawayDetailRepository.GetByQuery(r => historyLotList.Contains(r.LOT) && historyReceiptIdList.Contains(r.RECEIPT_ID));
            var taskList = putawayTaskDetailRepository.GetByQuery(r => historyLotList.Contains(r.LOT) && historyReceiptIdList.Contains(r.RECEIPT_ID));
            var lotAttributeList = lotAttrRepository.GetByQuery(l => historyLotList.Contains(l.LOT));
            var transList = invTransRepository.GetByQuery(s => s.TRANS_TYPE == TransType.IN && s.SOURCE_TRANS_TYPE == "ReceiptAdd" && s.STATUS == "OK" && historyReceiptIdList.Contains(s.RECEIPT_ID) && historyLotList.Contains(s.FROM_LOT));
            // Only inventory rows with a positive quantity count toward on-hand, and they are read
            // without tracking.
            var invList = uow.DataContext.vinventory.AsNoTracking().Where(v => v.INV_QTY > 0 && historyLotList.Contains(v.LOT)).ToList();
            var shippingPickDetailList = uow.DataContext.shipping_pick_detail.AsNoTracking().Where(p => historyLotList.Contains(p.LOT)).ToList();
            // The setting is registered for the owner of the first request entry only; First
            // throws on an empty list, before any lot is processed.
            container.Resolve<CacheSysSetting>().Register(data.ReceiptDetailHistoryList.First().OWNER_ID, "SYS-Mitano-10005");

            var service = container.Resolve<IUpdateInvLotAttributeService>();
            // The preloaded lists are handed over once and shared by every lot's Init and Process
            // call below.
            service.SetData(transList, lotAttributeList, historyList, putawayList, taskList);

            foreach (lot_attribute lotModel in lotAttributeList)
            {   
                SyncResult result = new SyncResult
                {
                    DATA_ID = $"{C.R("LOT")}[{lotModel.LOT}]",
                    IS_OK = "N"
                };
                // A lot is updated only if on-hand plus shipped equals received: received 100, on
                // hand 60, shipped 40 proceeds; on hand 50 with shipped 40 gives 90 and is
                // rejected.
                var H = CommonMethod.GetDecValue(historyList.Where(d => d.LOT == lotModel.LOT).Sum(d => d.RECEIVED_QTY));
                var I = invList.Where(i => i.LOT == lotModel.LOT).Sum(i => i.INV_QTY);
                var P = CommonMethod.GetDecValue(shippingPickDetailList.Where(d => d.LOT == lotModel.LOT).Sum(d => d.SHIPPED_QTY));
                if (I + P != H)
                {
                    result.ERROR_MSG = C.R("InboundInfoService_000247");
                    resultList.Add(result);
                    // A rejected lot gets its error result without opening a transaction, and the
                    // loop moves on to the next lot.
                    continue;
                }
                // Each lot gets its own transaction, so a failure undoes only that lot while
                // earlier lots stay committed.
                var dbTransaction = uow.DataContext.Database.BeginTransaction();
                try
                {
                    // Init receives just the current lot and only the first receipt ID from the
                    // request.
                    service.Init(new List<string> { lotModel.LOT }, historyReceiptIdList[0], data.LotAttribute);
                    service.Process();
                    uow.Commit(true);
                    dbTransaction.Commit();
                    result.IS_OK = "Y";
                    resultList.Add(result);
                }
                catch (Exception ex)
                {
                    // On failure the unit of work is reset and the transaction rolled back before
                    // the error is recorded and the next lot starts.
                    uow.Reset();
                    dbTransaction.Rollback();
                    result.ERROR_MSG = ex.Message;
                    resultList.Add(result);
                }
                finally
                {
                    dbTransaction.Dispose();
                }

            }
            // Holds one entry per lot found in the attribute table; requested lots with no
            // attribute row produce no entry.
            return resultList;
        }
    }
}
