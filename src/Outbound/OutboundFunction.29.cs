/*
 * Pushes outbound order status to the order management side and to a framework consumer, builds
 * the grouping key such messages can carry, sends intercept notices for orders flagged as
 * cancelled, and picks the allocation rule for an order line. SyncUpdateOMSStatus turns detail
 * lines and shipping history into two payloads: a positional string list and a mapped order DTO.
 * Each payload is written to an event log, either straight into the WMS store or through the
 * session-based path. The intercept notices are built on the calling thread and saved on a scoped
 * background task. The allocation rule lookup falls back from the line to the SKU rule and then to
 * the owner.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Core.EF;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utilities;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.BillDto;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv.InvProvide.ReUse;
using SCM.WMS7.Service.Tools;
using SCM.Message.DTO.WMSDTO;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出库 公共方法类
    /// </summary>
    public partial class OutboundFunction : BaseService
    {
        /// <summary>
        /// Sets the logical login user before the try block, so an error there reaches the caller.
        /// Any exception after that point is logged and swallowed. Both event log writes use the
        /// same group and OUTBOUND_ID, and the group is passed through unchanged.
        /// </summary>
        public void SyncUpdateOMSStatus(shipping_order shippingmodel, List<shipping_order_detail> DetailList, List<shipping_detail_history> wmsHistoryList,bool IsForward,List<InvSumByOwnerSku> invByOwnerSkuList,string group, DTO_LOGIN_USER_INFO loginUser, string userssid, IWmsWorkContext unity, bool IsSync = false)
        {

            //操作员设置
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);

            try
            {
                // When the owner's data is synced by API, every line's inventory lookup is
                // skipped, so InvQty, AvailableQty and UnAvailableQty keep their defaults. The
                // flag itself is also sent as a parameter.
                bool IsApiSyncNotUpadteQty = CommonMethod.IsApiSyncTransData(unity, shippingmodel.OWNER_ID);

                var repo = unity.Resolve<CrudRepositoryBase>();
                // Starting status: IsForward false gives 30 and IsForward true gives 10. For
                // example, a reverse call on a PartPicked order later drops from 30 to 20, while a
                // forward call always stays at 10.
                int OMSStatus = IsForward == false ? 30 : 10;
                List<UpdateShippingDetailStatusArgs> dtStatusList = new List<UpdateShippingDetailStatusArgs>();
                // Builds one status argument per detail line, with ProcessStatus fixed at 30. A
                // missing OUTBOUND_LINE_ID or SHIPPED_QTY becomes 0.
                foreach (var detail in DetailList)
                {
                    UpdateShippingDetailStatusArgs dt = new UpdateShippingDetailStatusArgs();
                    dt.LineId = detail.OUTBOUND_LINE_ID.GetValueOrDefault();
                    dt.StatusId = detail.ORDER_STATUS_SC;
                    dt.ProcessStatus = 30;
                    dt.OwnerId = detail.OWNER_ID;
                    dt.SkuId = detail.SKU_ID;
                    dt.ShippedQty = detail.SHIPPED_QTY.GetValueOrDefault();
                    // Takes the first inventory summary that matches both owner and SKU. If
                    // nothing matches, the line is still added, with default inventory quantities.
                    var sumByOwnerSku = IsApiSyncNotUpadteQty ? null : invByOwnerSkuList.FirstOrDefault(f => f.OWNER_ID == detail.OWNER_ID && f.SKU_ID == detail.SKU_ID);
                    if (sumByOwnerSku != null)
                    {
                        dt.InvQty = sumByOwnerSku.INV_QTY;
                        dt.AvailableQty = sumByOwnerSku.AVAILABLE_QTY;
                        dt.UnAvailableQty = sumByOwnerSku.UNAVAILABLE_QTY;
                    }
                    dtStatusList.Add(dt);
                }

                List<OMSShippingDetailHistoryDTO> wmsDetailHistoryList = new List<OMSShippingDetailHistoryDTO>();
                // History is only gathered for Shipped or PartShipped orders. In any other state
                // the list stays empty, and an empty string fills its parameter slot.
                if (shippingmodel.ORDER_STATUS_SC == OrderStatus.Shipped || shippingmodel.ORDER_STATUS_SC == OrderStatus.PartShipped)
                {
                    foreach (shipping_detail_history detailHistory in wmsHistoryList)
                    {
                        OMSShippingDetailHistoryDTO dtHis = new OMSShippingDetailHistoryDTO();
                        dtHis.ShippingOrderId = shippingmodel.OUTBOUND_ID;
                        // Links the history row back to its detail by order id and line id.
                        // Without a match, LineId and OrderQty keep their defaults, but the row is
                        // still sent.
                        var shipDetail = DetailList.FirstOrDefault(q => q.SHIPPING_ORDER_ID == detailHistory.SHIPPING_ORDER_ID && q.LINE_ID == detailHistory.ORDER_LINE_ID);
                        if (shipDetail != null)
                        {
                            dtHis.LineId = shipDetail.OUTBOUND_LINE_ID.GetValueOrDefault();
                            dtHis.OrderQty = shipDetail.ORIGINAL_QTY.GetValueOrDefault();
                        }
                        dtHis.ShippedQty = detailHistory.SHIPPED_QTY.GetValueOrDefault();
                        // Guid carries the history record id. WmsId and WmsLineId carry the WMS
                        // order and line, while LineId above carries the outbound line id.
                        dtHis.Guid = detailHistory.SHIPPING_HISTORY_ID;
                        dtHis.WmsId = detailHistory.SHIPPING_ORDER_ID;
                        dtHis.WmsLineId = detailHistory.ORDER_LINE_ID.GetValueOrDefault();
                        dtHis.Status = detailHistory.ORDER_STATUS_SC;
                        dtHis.PickId = detailHistory.PICK_ID;
                        dtHis.OwnerId = detailHistory.OWNER_ID;
                        dtHis.SkuOwnerId = detailHistory.SKU_OWNER_ID;
                        dtHis.SkuId = detailHistory.SKU_ID;
                        dtHis.SkuName = detailHistory.SKU_NAME;
                        dtHis.EaUomId = detailHistory.EA_UOM_ID;
                        dtHis.UomId = detailHistory.UOM_ID;
                        dtHis.PackId = detailHistory.PACK_ID;
                        dtHis.PackQty = detailHistory.PACK_QTY.GetValueOrDefault();
                        dtHis.ShippedBy = detailHistory.SHIPPED_BY;
                        dtHis.ShippedDate = detailHistory.SHIPPED_DATE;
                        dtHis.Volume = detailHistory.VOLUME.GetValueOrDefault();
                        dtHis.GrossWgt = detailHistory.GROSS_WGT.GetValueOrDefault();
                        dtHis.NetWgt = detailHistory.NET_WGT.GetValueOrDefault();
                        dtHis.TotalVolume = detailHistory.TOTAL_VOLUME.GetValueOrDefault();
                        dtHis.TotalGrossWgt = detailHistory.TOTAL_GROSS_WGT.GetValueOrDefault();
                        dtHis.TotalNetWgt = detailHistory.TOTAL_NET_WGT.GetValueOrDefault();

                        // Copies the thirty lot attributes one for one, followed by the stock
                        // location, container and lot identifiers.
                        dtHis.LotAttr01 = detailHistory.LOT_ATTR01;
                        dtHis.LotAttr02 = detailHistory.LOT_ATTR02;
                        dtHis.LotAttr03 = detailHistory.LOT_ATTR03;
                        dtHis.LotAttr04 = detailHistory.LOT_ATTR04;
                        dtHis.LotAttr05 = detailHistory.LOT_ATTR05;
                        dtHis.LotAttr06 = detailHistory.LOT_ATTR06;
                        dtHis.LotAttr07 = detailHistory.LOT_ATTR07;
                        dtHis.LotAttr08 = detailHistory.LOT_ATTR08;
                        dtHis.LotAttr09 = detailHistory.LOT_ATTR09;
                        dtHis.LotAttr10 = detailHistory.LOT_ATTR10;
                        dtHis.LotAttr11 = detailHistory.LOT_ATTR11;
                        dtHis.LotAttr12 = detailHistory.LOT_ATTR12;
                        dtHis.LotAttr13 = detailHistory.LOT_ATTR13;
                        dtHis.LotAttr14 = detailHistory.LOT_ATTR14;
                        dtHis.LotAttr15 = detailHistory.LOT_ATTR15;
                        dtHis.LotAttr16 = detailHistory.LOT_ATTR16;
                        dtHis.LotAttr17 = detailHistory.LOT_ATTR17;
                        dtHis.LotAttr18 = detailHistory.LOT_ATTR18;
                        dtHis.LotAttr19 = detailHistory.LOT_ATTR19;
                        dtHis.LotAttr20 = detailHistory.LOT_ATTR20;
                        dtHis.LotAttr21 = detailHistory.LOT_ATTR21;
                        dtHis.LotAttr22 = detailHistory.LOT_ATTR22;
                        dtHis.LotAttr23 = detailHistory.LOT_ATTR23;
                        dtHis.LotAttr24 = detailHistory.LOT_ATTR24;
                        dtHis.LotAttr25 = detailHistory.LOT_ATTR25;
                        dtHis.LotAttr26 = detailHistory.LOT_ATTR26;
                        dtHis.LotAttr27 = detailHistory.LOT_ATTR27;
                        dtHis.LotAttr28 = detailHistory.LOT_ATTR28;
                        dtHis.LotAttr29 = detailHistory.LOT_ATTR29;
                        dtHis.LotAttr30 = detailHistory.LOT_ATTR30;
                        dtHis.FactoryCode = detailHistory.FACTORY_CODE;
                        dtHis.StorageLocation = detailHistory.STORAGE_LOCATION;
                        dtHis.SkuProperty = detailHistory.SKU_PROPERTY;
                        dtHis.ExternalLot = detailHistory.EXTERNAL_LOT;
                        dtHis.ProduceDate = detailHistory.PRODUCE_DATE;
                        dtHis.ExpireDate = detailHistory.EXPIRE_DATE;
                        dtHis.VendorId = detailHistory.VENDOR_ID;
                        dtHis.ReceiptId = detailHistory.RECEIPT_ID;
                        dtHis.ReceiptLineId = detailHistory.RECEIPT_LINE_ID;
                        dtHis.Loc = detailHistory.LOC;
                        dtHis.ToLoc = detailHistory.TO_LOC;
                        dtHis.LpnId = detailHistory.LPN_ID;
                        dtHis.ToLpnId = detailHistory.TO_LPN_ID;
                        dtHis.CaseId = detailHistory.CASE_ID;
                        dtHis.ToCaseId = detailHistory.TO_CASE_ID;
                        dtHis.Lot = detailHistory.LOT;
                        dtHis.KeyLot = detailHistory.KEY_LOT;
                        wmsDetailHistoryList.Add(dtHis);
                    }
                }

                // Only reverse calls are lowered to 20, and only for the partial states
                // PartAllocated, PartPicked and PartShipped. Forward calls keep 10 in every state.
                if (shippingmodel.ORDER_STATUS_SC == OrderStatus.PartAllocated || shippingmodel.ORDER_STATUS_SC == OrderStatus.PartPicked || shippingmodel.ORDER_STATUS_SC == OrderStatus.PartShipped)
                {
                    if (IsForward == false) {
                        OMSStatus = 20;
                    }
                }
                // Operation is "O" only for a forward call on a New order. Every other combination
                // sends "WO", and the same value is used in both payloads.
                string Opartion = "WO";
                if (IsForward == true && shippingmodel.ORDER_STATUS_SC == OrderStatus.New)
                {
                    Opartion = "O";
                }

                // The consumer reads this list by position, in this order: "SHIPPING", OMS status,
                // outbound id, WMS status, operation, user id, line JSON, history JSON or "",
                // API-sync flag, and shipping order id. That makes ten entries, so inserting or
                // reordering any of them shifts every later slot.
                List<string> parameter = new List<string>();
                parameter.Add("SHIPPING");
                parameter.Add(OMSStatus.ToString());//出库单状态
                parameter.Add(shippingmodel.OUTBOUND_ID);
                parameter.Add(shippingmodel.ORDER_STATUS_SC.ToString());
                parameter.Add(Opartion);
                parameter.Add(loginUser.UserID);
                parameter.Add(dtStatusList.JsonSerializer());
                if (wmsDetailHistoryList.Count > 0)
                {
                    parameter.Add(wmsDetailHistoryList.JsonSerializer());
                }
                else {
                    parameter.Add("");
                }
                parameter.Add(IsApiSyncNotUpadteQty.ToString());
                parameter.Add(shippingmodel.SHIPPING_ORDER_ID);

                string messageBody = parameter.JsonSerializer();

                // With IsSync the log goes through SaveEventLogToWms using the work context.
                // Otherwise it goes through SaveEventLog with the session id and warehouse, and is
                // persisted only for Shipped or PartShipped orders.
                if (IsSync)
                {
                    MessageTool.SaveEventLogToWms("OMS", "OMS订单状态更新".R(), messageBody, loginUser, unity, null, null, group, shippingmodel.OUTBOUND_ID);
                }
                else
                {
                    var persist = (shippingmodel.ORDER_STATUS_SC == OrderStatus.Shipped || shippingmodel.ORDER_STATUS_SC == OrderStatus.PartShipped);

                    MessageTool.SaveEventLog("OMS", "OMS订单状态更新".R(), messageBody, loginUser, userssid, null, null, group, shippingmodel.OUTBOUND_ID, CommonMethod.GetWh(unity), persist, false);
                }

                //再发消息到框架
                ShippingOrderMessageDTO shippingDto = new ShippingOrderMessageDTO();
                // Maps into one DTO in this order: main order, then transport, trade partner and
                // udf. A member that a later source also maps takes the later value.
                WmsAutoMapper.Mapper.Map(shippingmodel, shippingDto);//映射出库主表

                // Each extension record is fetched by SHIPPING_ORDER_ID. A missing record is
                // simply skipped, leaving the members from earlier mappings in place.
                var transModel = repo.GetByID<shipping_transport>(shippingmodel.SHIPPING_ORDER_ID);
                if (transModel != null)
                {
                    WmsAutoMapper.Mapper.Map(transModel, shippingDto);//映射 出库单物流模型
                }

                var shippingTp = repo.GetByID<shipping_trade_partner>(shippingmodel.SHIPPING_ORDER_ID);
                if (shippingTp != null)
                {
                    WmsAutoMapper.Mapper.Map(shippingTp, shippingDto);
                }
                var shipctUdfModel = repo.GetByID<shipping_udf>(shippingmodel.SHIPPING_ORDER_ID);
                if (shipctUdfModel != null)
                {
                    WmsAutoMapper.Mapper.Map(shipctUdfModel, shippingDto);
                }
                // These are set after all the mappings, so the computed status, the user and the
                // operation override anything the mappings wrote.
                shippingDto.OMS_ORDER_STATUS = OMSStatus.ToString();
                shippingDto.USER_ID = loginUser.UserID;
                shippingDto.OPERATION_TYPE = Opartion;
                // The empty lists are replaced at once by the mapped lists. The line and history
                // data are therefore the same ones sent in the positional message.
                shippingDto.ShippingDetailList = new List<ShippingDetailMessageDTO>();
                shippingDto.ShippingDetailList = WmsAutoMapper.Mapper.Map(dtStatusList, new List<ShippingDetailMessageDTO>());
                shippingDto.ShippingDetailHistoryList = new List<ShippingDetailHistoryMessageDTO>();
                shippingDto.ShippingDetailHistoryList = WmsAutoMapper.Mapper.Map(wmsDetailHistoryList, new List<ShippingDetailHistoryMessageDTO>());

                // This second message is never persisted on the session path, whatever the order
                // status, because persist is passed as false.
                string frameMessageBody = shippingDto.JsonSerializer();
                if (IsSync)
                {
                    MessageTool.SaveEventLogToWms("OMS", "Outbound_000309".R(), frameMessageBody, loginUser, unity, null, null, group, shippingmodel.OUTBOUND_ID);
                }
                else
                {
                    MessageTool.SaveEventLog("OMS", "Outbound_000309".R(), frameMessageBody, loginUser, userssid, null, null, group, shippingmodel.OUTBOUND_ID, CommonMethod.GetWh(unity), false, false);
                }
            }
            catch (Exception ex)
            {
                // Writes a fixed message and then the exception. Nothing is rethrown, so the
                // caller cannot tell whether either log was written.
                LogEx.LogError("Outbound_000310".R());
                LogEx.LogError(ex);
            }
        }

        

        /// <summary>
        /// Builds the group from setting SYS-10076, a comma list read in order. The token
        /// "WareHouse" appends the session warehouse GID, and "OrderId" appends "OT" plus the order
        /// id. For example, "WareHouse,OrderId" with GID W1 and order 123 gives "W1OT123". A
        /// missing or empty setting, or "-0", falls back to the warehouse GID alone. Unknown tokens
        /// are ignored, so a setting made only of them yields an empty string.
        /// </summary>
        public string GetShippingOrderOMSStatusGroup(IWmsWorkContext unity, string orderId)
        {
            var setting = CacheMethod.GetSysSetting("SYS-10076", unity);
            string group = string.Empty;
            if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE != "-0")
            {
                setting.VALUE.Split(',').ToList().ForEach(q =>
                {
                    switch (q)
                    {
                        case "WareHouse":
                            group += CommonHelper.GetWarehouseFromSession().WH_GID;
                            break;
                        case "OrderId":
                            group += "OT" + orderId;
                            break;
                    }
                });
            }
            else
            {
                group = CommonHelper.GetWarehouseFromSession().WH_GID;
            }

            return group;
        }

        /// <summary>
        /// The id form: reads the orders by id and sends their intercept messages as the list form does.
        /// </summary>
        public void CancelFlagOrderSendPersonalMessage(IWmsWorkContext unity, List<string> shippingOrderIds)
        {
            // Returns before any query for a null or empty id list. Otherwise it loads the
            // matching orders and passes them to the list form.
            if (shippingOrderIds == null || !shippingOrderIds.Any()) { return; }
            CancelFlagOrderSendPersonalMessage(unity.Resolve<CrudRepository<shipping_order>>().GetByQuery(p => shippingOrderIds.Contains(p.SHIPPING_ORDER_ID)));
        }

        public void CancelFlagOrderSendPersonalMessage(List<shipping_order> shippingList)
        {
            // Null returns at once. Orders are then narrowed to those with IS_CANCEL "Y", and an
            // empty result sends nothing.
            if(shippingList == null) { return ; }
            //过滤未被标记取消的出库单
            shippingList = shippingList.Where(p => p.IS_CANCEL == "Y").ToList();
            if (!shippingList.Any())
                return;
            
            // User and session id are read here on the calling thread. The background task then
            // uses these captured values.
            var user = UserContext.GetLoginUser();
            var ssid = UserContext.GetUserSessionID();

            // Builds one message per cancelled order, with its warehouse, its order id and the
            // current user, before any saving starts.
            var messageList = new List<ShippingOrderInterceptPersonMessageDTO>();
            foreach (var item in shippingList)
            {
                ShippingOrderInterceptPersonMessageDTO message = new ShippingOrderInterceptPersonMessageDTO();
                message.WH_ID = item.WH_ID;
                message.SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID;
                message.USER_ID = user.UserID;
                message.USER_NAME = user.UserName;
                messageList.Add(message);
            }

            // Saves on a scoped task, ignoring the task's own context. The try wraps the whole
            // loop, so an exception stops it and the messages after the failing one are not saved.
            // The failure is logged at info level with the serialized exception.
            ScopedTask.Run((taskUnity) =>
            {
                try
                {
                    foreach (var item in messageList)
                    {
                        var messageBody = item.JsonSerializer();
                        // Saved under "WMS" with the user's TTID and empty strings for the group,
                        // the order reference and the other text fields, and with persist false.
                        MessageTool.SaveEventLog("WMS", StandardPostEventCode.SHIPPING_ORDER_INTERCEPT_PERSONAL_MSG.GetDescription(), messageBody, user, ssid, user.TTID, string.Empty, string.Empty, string.Empty, null, false, false);
                    }
                }
                catch (Exception ex)
                {
                    LogEx.LogInfo((StandardPostEventCode.SHIPPING_ORDER_INTERCEPT_PERSONAL_MSG.GetDescription() + "失败:" + ex.JsonSerializer()).R());
                }
            });
        }

        /// <summary>
        /// Stores the given component in the shippingDetailAllocateReUseInv field of this instance,
        /// replacing any value already held.
        /// </summary>
        public void SetShippingDetailAllocateReUseInv(IShippingDetailAllocateReUseInv shippingDetailAllocateReUseInv)
        {
            this.shippingDetailAllocateReUseInv = shippingDetailAllocateReUseInv;
        }

        /// <summary>
        /// 按明细、SKU规则、货主规则的顺序取分配规则ID
        /// </summary>
        private static string GetAllocateRuleId(shipping_order_detail orderDetail, CrudRepositoryBase repo)
        {
            // The line's own rule wins. If it is null or empty, the SKU rule keyed by owner and
            // SKU is tried, then the owner's rule. For example, a line with no rule and a SKU rule
            // "R2" returns "R2" without reading the owner. If none of the three has a value, the
            // result is null or empty.
            string allocateRuleId = orderDetail.ALLOCATE_RULE_ID;
            if (string.IsNullOrEmpty(allocateRuleId))
            {
                var skuRule = repo.GetByID<sku_rule>(orderDetail.OWNER_ID, orderDetail.SKU_ID);
                allocateRuleId = skuRule?.ALLOCATE_RULE_ID;
            }

            if (string.IsNullOrEmpty(allocateRuleId))
            {
                var owner = repo.GetByID<owner>(orderDetail.OWNER_ID);
                allocateRuleId = owner?.ALLOCATE_RULE_ID;
            }

            return allocateRuleId;
        }
    }
}
