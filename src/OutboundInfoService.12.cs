/*
 * Maintains outbound shipping order data. It applies imported transport mode and trade-term values
 * to shipping transport records, refreshes per-line pack quantities from pack details, and deletes
 * an order's shipping packings with their details. It also forwards route lookups to a carrier
 * service and stores an options object. Each data method resolves its repositories and a unit of
 * work from the Unity container on every call and commits through that unit of work.
 * UpdateShippingTransport and RefreshPackageQty report per-row outcomes as SyncResult entries
 * rather than throwing, and DeleteShippingPackingDetailByOrderids returns an error string after
 * delegating to the private RefreshShippacking.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WcfService;
using Quantum.Repository;
using SCM.Configration.DTO.Query;
using SCM.Contract.Configration.IService.Proxy;
using SCM.Contract.WMS7.IService.Proxy;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库单相关服务
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 更新发运运输信息
        /// </summary>
        public List<SyncResult> UpdateShippingTransport(List<ShippingTransportImportDTO> dataList)
        {
            // Only rejected rows are added here, plus one entry from the catch block. Rows that
            // are applied add nothing, so an empty list means every imported row was written.
            List<SyncResult> syncResult = new List<SyncResult>();
            var context = UnityTool.GetUnityContainer();
            var baseDao = context.Resolve<CrudRepositoryBase>();
            var unitOfWork = context.Resolve<UnitOfWork<scmwmsContext>>();
            try
            {
                // Maps each IncoTerms code to its value. It is used both to reject unknown codes
                // and to detect values shared by several codes.
                var incoTermsScDict = CommonMethod.GetSysCodeDictonary("IncoTerms", context, null);
                // exeernalShippIds holds order IDs seen exactly once so far, repeatIds holds IDs
                // seen more than once, and duplicateIncoTermsGroups holds codes already found to
                // share their value with another code.
                List<string> exeernalShippIds = new List<string>();
                List<string> repeatIds = new List<string>();
                List<string> duplicateIncoTermsGroups = new List<string>();
                foreach (var item in dataList)
                {
                    if (!string.IsNullOrEmpty(item.INCO_TERMS_SC))
                    {
                        // A code that is not in the IncoTerms dictionary rejects only its own row.
                        if (!incoTermsScDict.TryGetValue(item.INCO_TERMS_SC, out var incoterVal))
                        {
                            syncResult.Add(new SyncResult
                            {
                                IS_OK = "N",
                                DATA = item,
                                ERROR_MSG = C.R("贸易条款" + item.INCO_TERMS_SC + "不存在！")
                            });
                            continue;
                        }
                        //判断导入的数据是否符合SC服务号相同，Error消息相同的情况
                        if (duplicateIncoTermsGroups.Contains(item.INCO_TERMS_SC))
                        {
                            syncResult.Add(new SyncResult
                            {
                                IS_OK = "N",
                                DATA = item,
                                ERROR_MSG = string.Format(C.R("OutboundInfoService_000367"), incoterVal)
                            });
                            continue;
                        }
                        //判断导入的数据是否符合SC服务号不相同，Error消息相同的情况
                        else if(!string.IsNullOrEmpty(item.INCO_TERMS_SC))
                        {
                            // A value reached by two or more dictionary keys is ambiguous. The
                            // first row with such a code records the code, and later rows with
                            // that code are caught by the check above with the same message.
                            if(incoTermsScDict.Where(q => q.Value == incoterVal).Select(q => q.Key).ToList().Count > 1)
                            {
                                duplicateIncoTermsGroups.Add(item.INCO_TERMS_SC);
                                syncResult.Add(new SyncResult
                                {
                                    IS_OK = "N",
                                    DATA = item,
                                    ERROR_MSG = string.Format(C.R("OutboundInfoService_000367"), incoterVal)
                                });
                                continue;
                            }
                        }
                    }

                    var orderId = item.EXTERNAL_ORDER_ID;
                    // Trace for IDs A, B, A: A is added, then B is added, then the second A is
                    // removed from exeernalShippIds and added to repeatIds. A third A would only
                    // be appended to repeatIds again.
                    if (repeatIds.Contains(orderId))
                    {
                        repeatIds.Add(orderId);
                        continue;
                    }
                    if (!exeernalShippIds.Contains(orderId))
                    {
                        exeernalShippIds.Add(orderId);
                    }
                    else
                    {
                        exeernalShippIds.Remove(orderId);
                        repeatIds.Add(orderId);
                    }
                }
                //存在重复数据，输出错误日志
                if (repeatIds.Count > 0)
                {
                    var repeatdataList = dataList.Where(s => repeatIds.Contains(s.EXTERNAL_ORDER_ID)).ToList();
                    if (repeatdataList != null && repeatdataList.Count > 0)
                    {
                        repeatdataList.ForEach(s =>
                        {
                            syncResult.Add(new SyncResult
                            {
                                IS_OK = "N",
                                DATA = s,
                                ERROR_MSG = C.R("OutboundInfoService_000368")
                            });
                        });
                    }
                    dataList = dataList.Where(s => !repeatIds.Contains(s.EXTERNAL_ORDER_ID)).ToList();
                }
                List<ShippingTransportDTO> shippingTransportList = new List<ShippingTransportDTO>();
                if (dataList.Count > 0)
                {
                    // Only IDs held in exeernalShippIds are queried. Rows rejected by the
                    // IncoTerms checks were skipped before reaching that list, so their orders are
                    // never loaded here.
                    shippingTransportList = baseDao.GetQueryableByQuery<v_shipping_list>(n => exeernalShippIds.Contains(n.EXTERNAL_ORDER_ID), false).Select(p => new ShippingTransportDTO
                    {
                        SHIPPING_ORDER_ID = p.SHIPPING_ORDER_ID,
                        EXTERNAL_ORDER_ID = p.EXTERNAL_ORDER_ID,
                        TRANSPORT_MODE_ID = p.TRANSPORT_MODE_ID,
                        TRANSPORT_MODE_GID = p.TRANSPORT_MODE_GID,
                        INCO_TERMS_SC = p.INCO_TERMS_SC,
                        IS_BILLING = p.IS_BILLING
                    }).ToList();

                    var orderids = shippingTransportList.Select(s => s.EXTERNAL_ORDER_ID).ToList();//与订单都匹配到的记录
                    var noMatchingOrders = dataList.Where(q => !orderids.Contains(q.EXTERNAL_ORDER_ID)).ToList();//导入记录中和订单不匹配到的记录
                    if(noMatchingOrders != null && noMatchingOrders.Count > 0)
                    {
                        noMatchingOrders.ForEach(s =>
                        {
                            syncResult.Add(new SyncResult
                            {
                                IS_OK = "N",
                                DATA = s,
                                ERROR_MSG = C.R("OutboundInfoService_000369")
                            });
                        });
                    }
                    shippingTransportList = shippingTransportList.Where(s => s.IS_BILLING != "Y").ToList();//过滤掉生成装箱信息为Y的单
                    var isNotMatchingReceipt = shippingTransportList.Select(s => s.EXTERNAL_ORDER_ID).ToList();//与订单都匹配到，且生成装箱信息不为Y的记录
                    var noMatchingIsNotBilling = dataList.Where(q => !isNotMatchingReceipt.Contains(q.EXTERNAL_ORDER_ID)).ToList();//导入记录中和订单不匹配到的记录
                    // The remaining IDs are compared against the whole of dataList. A row already
                    // reported as unmatched above is also listed here and gets 000370 as well.
                    if (noMatchingIsNotBilling != null && noMatchingIsNotBilling.Count > 0)
                    {
                        noMatchingIsNotBilling.ForEach(s =>
                        {
                            syncResult.Add(new SyncResult
                            {
                                IS_OK = "N",
                                DATA = s,
                                ERROR_MSG = C.R("OutboundInfoService_000370")
                            });
                        });
                    }
                }
                //更新TransportModeGID等发运运输信息
                if (shippingTransportList.Count > 0)
                {
                    shippingTransportList.ForEach(s =>
                    {
                        // After repeats are removed, each external order ID occurs at most once in
                        // dataList, so FirstOrDefault finds that single row.
                        var datainfo = dataList.Where(q => q.EXTERNAL_ORDER_ID == s.EXTERNAL_ORDER_ID).FirstOrDefault();
                        if (datainfo != null)
                        {
                            // Both the ID and the GID take the imported TRANSPORT_MODE_ID. An
                            // empty imported value keeps the stored values, and the same rule
                            // applies to the trade term.
                            s.TRANSPORT_MODE_ID = string.IsNullOrEmpty(datainfo.TRANSPORT_MODE_ID) ? s.TRANSPORT_MODE_ID : datainfo.TRANSPORT_MODE_ID;
                            s.TRANSPORT_MODE_GID = string.IsNullOrEmpty(datainfo.TRANSPORT_MODE_ID) ? s.TRANSPORT_MODE_GID : datainfo.TRANSPORT_MODE_ID;
                            s.INCO_TERMS_SC = string.IsNullOrEmpty(datainfo.INCO_TERMS_SC) ? s.INCO_TERMS_SC : datainfo.INCO_TERMS_SC;
                        }
                    });
                }

                var sParam = new SearchParameters();
                // Raises the page size so that all matching transport modes come back in a single
                // page.
                sParam.PageInfo.PageSize = 99999;
                // After the overlay these values are either imported codes or stored IDs. They are
                // matched against TransportModeGID in the lookup.
                var transportModeIds = shippingTransportList.Select(s => s.TRANSPORT_MODE_ID).Distinct().ToList();
                sParam.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "TransportModeGID",
                    Method = QueryMethod.In,
                    Value = transportModeIds.ToArray()
                });
                // sParam is passed by ref, so the proxy may change it.
                var tmlist = BaseInfoServiceProxy.GetInstance().GetQueryTransportModeModeList(ref sParam);
                var ShippingOrderIds = shippingTransportList.Select(q => q.SHIPPING_ORDER_ID).Distinct().ToList();
                // Loads the stored shipping_transport records for the surviving shipping orders.
                // These entities are changed in place and saved by the commit at the end.
                var shippingOrders = baseDao.GetByIDs<shipping_transport>(s => s.SHIPPING_ORDER_ID, ShippingOrderIds, false).ToList();
                shippingOrders.ForEach(s =>
                {
                    // Each record loaded here was requested by a SHIPPING_ORDER_ID taken from
                    // shippingTransportList, so this lookup finds its DTO.
                    var datainfo = shippingTransportList.Where(q => q.SHIPPING_ORDER_ID == s.SHIPPING_ORDER_ID).FirstOrDefault();
                    string tModeID = "";
                    if (!string.IsNullOrEmpty(datainfo.TRANSPORT_MODE_GID))
                    {
                        var tms = tmlist.Where(q=>q.TransportModeGID == datainfo.TRANSPORT_MODE_GID).ToList();
                        if (tms != null && tms.Count > 0)
                        {
                            tModeID = tms.FirstOrDefault().TransportModeID;
                            // This is the fallback ID used when the matched transport mode has no
                            // TransportModeID. It is the last dot-separated segment of the GID, so
                            // "A.B.CODE" yields "CODE".
                            string transportModeId = datainfo.TRANSPORT_MODE_GID.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
                            s.TRANSPORT_MODE_GID = datainfo.TRANSPORT_MODE_GID;
                            s.TRANSPORT_MODE_ID = string.IsNullOrEmpty(tModeID) ? transportModeId : tModeID;
                        }
                    }
                    // The trade term is written even when no transport mode matched or the GID was
                    // empty.
                    s.INCO_TERMS_SC = datainfo.INCO_TERMS_SC;
                });
                // A single commit saves every changed record at once, after all rows have been
                // checked.
                unitOfWork.Commit(true);
            }
            catch (Exception ex)
            {
                // Any exception adds one general error with no DATA. Rows already collected in
                // syncResult stay in the list returned to the caller.
                syncResult.Add(new SyncResult
                {
                    IS_OK = "N",
                    DATA = null,
                    ERROR_MSG = ex.Message,
                });
            }
            return syncResult;
        }

        /// <summary>
        /// 获取物流轨迹
        /// </summary>
        public List<RouteItem> GetRoute(string trackingNumber,string carrierId, string phone)
        {
            // Passes the three arguments through unchanged and returns the carrier service's
            // result list.
            return _iThreeCarrierInterfaceService.GetRoute(trackingNumber,carrierId,phone);
        }

        /// <summary>
        /// 刷新订单下项目的箱信息QTY数量
        /// </summary>
        public List<SyncResult> RefreshPackageQty(StockupHandleRequest request)
        {
            List<SyncResult> result = new List<SyncResult>();          
            // A null request or an empty OrderIdInfos list yields one error entry and no database
            // access.
            if(request == null || !request.OrderIdInfos.Any())
            {
                result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("Outbound_001186") });
                return result;
            }
            var context = UnityTool.GetUnityContainer();
            var shippingOrderDetailRepository = context.Resolve<CrudRepository<shipping_order_detail>>();
            var shippingRepository = context.Resolve<CrudRepository<shipping_order>>();
            var packsRepository = context.Resolve<CrudRepository<pack>>();
            var packDetailsRepository = context.Resolve<CrudRepository<pack_detail>>();
            var unitOfWork = context.Resolve<UnitOfWork<scmwmsContext>>();
            foreach (var item in request.OrderIdInfos)
            {
                var shippingOrderModel = shippingRepository.GetByID(item.OrderId);
                if(shippingOrderModel == null)
                {
                    result.Add(new SyncResult { IS_OK = "N", ERROR_MSG = string.Format(C.R("Outbound_001224"),item.OrderId) });
                    continue;
                }
                var shippDetails = shippingOrderDetailRepository.GetByQuery(s => s.SHIPPING_ORDER_ID == item.OrderId, true, false);
                if (shippDetails == null || !shippDetails.Any())
                {
                    result.Add(new SyncResult { IS_OK = "N", ERROR_MSG = string.Format(C.R("Outbound_001225"), item.OrderId) });
                    continue;
                }
                // Only orders whose status is New are processed. Orders in any other status are
                // reported and skipped.
                if (shippingOrderModel.ORDER_STATUS_SC != OrderStatus.New)
                {
                    result.Add(new SyncResult { IS_OK = "N", ERROR_MSG = string.Format(C.R("Outbound_001226"), item.OrderId) });
                    continue;
                }
                // The split keeps empty segments, so "1,,3" produces an empty line ID whose lookup
                // fails with the "line does not exist" error.
                var lineIds = item.LineIds.Split(',');
                for(int i = 0;i < lineIds.Length;i++)
                {
                    var lineId = lineIds[i];
                    // LINE_ID is converted to a string so that it can be compared with the split
                    // text value.
                    var shippingOrderDetailModel = shippingOrderDetailRepository.Get(s => (s.SHIPPING_ORDER_ID == shippingOrderModel.SHIPPING_ORDER_ID && s.LINE_ID.ToString() == lineId),false);
                    if (shippingOrderDetailModel == null)
                    {
                        result.Add(new SyncResult { IS_OK = "N", ERROR_MSG = C.R("出库单" + item.OrderId + "明细行号为" + lineId + "的数据不存在！") });
                        continue;
                    }
                    var packModel = packsRepository.GetByID(shippingOrderDetailModel.PACK_ID);
                    if (packModel == null)
                    {
                        result.Add(new SyncResult { IS_OK = "N", ERROR_MSG = C.R("出库单" + item.OrderId + "明细行号为" + lineId + "数据的包装代码不存在！") });
                        continue;
                    }
                    // If the pack already has a level-1 detail for the line's unit of measure, the
                    // line is skipped without any message.
                    var packDetailModel = packDetailsRepository.Get(p=>p.UOM_ID == shippingOrderDetailModel.UOM_ID && p.PACK_LEVEL == "1" && p.PACK_ID == packModel.PACK_ID,false);
                    if(packDetailModel != null)
                    {
                        continue;
                    }
                    // Otherwise any pack detail of the same pack and unit of measure supplies the
                    // quantity, regardless of its level.
                    var packDetailsItemModel = packDetailsRepository.Get(c => c.UOM_ID == shippingOrderDetailModel.UOM_ID && c.PACK_ID == packModel.PACK_ID,false);
                    if (packDetailsItemModel == null)
                    {
                        result.Add(new SyncResult { IS_OK = "N", ERROR_MSG = C.R("出库单" + item.OrderId + "明细行号为" + lineId + "数据的包装明细不存在！") });
                        continue;
                    }
                    shippingOrderDetailModel.PACK_QTY = packDetailsItemModel.PACK_QTY;//更改箱信息里面的QTY
                    shippingOrderDetailRepository.Update(shippingOrderDetailModel);
                    // A commit runs after each updated line, so lines already saved stay saved if
                    // a later line or order fails.
                    unitOfWork.Commit(true);
                }
            }
            // "Y" is appended whatever happened earlier, so the list can hold "N" entries followed
            // by a final "Y".
            result.Add(new SyncResult { IS_OK = "Y" });
            return result;
        }

        /// <summary>
        /// 设置出库单相关配置
        /// </summary>
        public void SetOutboundInfoOptions(OutboundInfoOptions outboundInfoOptions)
        {
            // Replaces the stored options object as given.
            this._outboundInfoOptions = outboundInfoOptions;
        }

        /// <summary>
        /// 删除出库单对应的箱明细
        /// </summary>
        public string DeleteShippingPackingDetailByOrderids(string shippingorderids)
        {
            string result = string.Empty;
            try
            {
                // Blank entries between commas are dropped. A null argument throws inside the try
                // block and comes back as the error text.
                var orderIds = shippingorderids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                RefreshShippacking(orderIds);
            }
            catch (Exception ex)
            {
                // On failure the message includes the transaction ID and the exception is logged.
                // On success an empty string is returned.
                result = C.R("删除出库单的空箱异常：" + ex.Message + "【" + LogEx.GetTransactionId() + "】");
                LogEx.LogError(ex);
            }
            return result;
        }

        /// <summary>
        /// 删除出库单的箱及其箱明细
        /// </summary>
        private void RefreshShippacking(List<string> orderIds)
        {
            var unity = UnityTool.GetUnityContainer();
            var packingRepository = unity.Resolve<CrudRepository<shipping_packing>>();
            // Collects the packing IDs of the requested orders before anything is deleted, because
            // the detail delete below needs them.
            var packingIds = packingRepository.GetByQuery(p => orderIds.Contains(p.SHIPPING_ORDER_ID), true, false).Select(p => p.SHIPPING_PACKING_ID).ToList();
            // Details are removed by packing ID or directly by order ID, so details linked to the
            // order but not to one of these packings are deleted too. Details go before their
            // parent packings.
            unity.Resolve<CrudRepository<shipping_packing_detail>>().Delete(d => packingIds.Contains(d.SHIPPING_PACKING_ID) || orderIds.Contains(d.SHIPPING_ORDER_ID));
            packingRepository.Delete(p => packingIds.Contains(p.SHIPPING_PACKING_ID));
            // Both deletes are saved together by this one commit.
            unity.Resolve<UnitOfWork<scmwmsContext>>().Commit();
        }
    }
}
