/*
 * Validates and saves edits to an outbound order header, cancels orders on request from TMS, and
 * enforces per-owner edit controls on order lines. UpdateShippingOrderMain loads the stored order
 * and checks the submitted header against it with CheckShippingOrderMain. It then fills blank
 * customer and carrier fields from their master records, creates or updates the transport and
 * trade-partner rows that share the order's id, and commits once. CancelShippingOrderForTMS finds
 * an order by its TMS keys, refuses it once work has started, and marks the order and its related
 * rows cancelled; failures come back as an "N" result rather than an exception. CheckEditControl
 * picks the owner's setting codes and passes them to EditControl, which throws when an edit is not
 * allowed.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using System.Linq.Expressions;

using Quantum.Framework;
using Quantum.Applications;
using Quantum.Applications.Common;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWork.EndecryptEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.PageQuery;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.ERP;
using SCM.WMS7.DTO.Api.WMS;
using SCM.WMS7.DTO.Api.WCS;
using SCM.WMS7.DTO.Api.WES;
using SCM.WMS7.DTO.Api.OMS;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Reverse;
using SCM.WMS7.Service.Outbound;
using SCM.Contract.WMS7.IService;
using SCM.Contract.Configration.IService.Proxy;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 更新出库单头
        /// </summary>
        public void UpdateShippingOrderMain(ShippingOrderEditDTO orderDto, IWmsWorkContext unity, bool isCheckStatus = true)
        {
            // All three helpers come from the same work context, so the inserts and updates below
            // share the unit of work committed at the end.
            UnitOfWork<scmwmsContext> unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            CrudRepositoryBase crud = unity.Resolve<CrudRepositoryBase>();
            BaseDataServiceEx dataService = unity.Resolve<BaseDataServiceEx>();

            // The result may be null; CheckShippingOrderMain turns that into a BusinessException.
            shipping_order curOrderModel = crud.GetByID<shipping_order>(orderDto.SHIPPING_ORDER_ID);

            // Validation runs before any lookup or write, so a missing order, a non-New status or
            // a mismatched header field stops the method with nothing changed.
            CheckShippingOrderMain(orderDto, curOrderModel, isCheckStatus);

            customer customerModel = null;
            // A customer id is optional, but an id that matches no customer record throws, with
            // the order id and customer id in the message; the carrier check below follows the
            // same rule.
            if (!string.IsNullOrEmpty(orderDto.CUSTOMER_ID))
            {
                customerModel = crud.GetByID<customer>(orderDto.CUSTOMER_ID);
                if (customerModel == null)
                {
                    throw new BusinessException(string.Format(C.R("OutboundInfoService_000344"), orderDto.SHIPPING_ORDER_ID, orderDto.CUSTOMER_ID));
                }
            }

            carrier carrierModel = null;
            if (!string.IsNullOrEmpty(orderDto.CARRIER_ID))
            {
                carrierModel = crud.GetByID<carrier>(orderDto.CARRIER_ID);
                if (carrierModel == null)
                {
                    throw new BusinessException(string.Format(C.R("OutboundInfoService_000345"), orderDto.SHIPPING_ORDER_ID, orderDto.CARRIER_ID));
                }
            }

            // 从客户档案带出信息赋值
            if (customerModel != null)
            {
                // A submitted value always wins and only null or empty fields take the master
                // value. For example, a blank CUSTOMER_NAME with master name "A" becomes "A",
                // while "B" stays "B". Contact, email, fax and phone come from the master's first
                // ("1") fields.
                orderDto.CUSTOMER_NAME = string.IsNullOrEmpty(orderDto.CUSTOMER_NAME) ? customerModel.CUSTOMER_NAME : orderDto.CUSTOMER_NAME;
                orderDto.CUSTOMER_ADDRESS = string.IsNullOrEmpty(orderDto.CUSTOMER_ADDRESS) ? customerModel.CUSTOMER_ADDRESS : orderDto.CUSTOMER_ADDRESS;
                orderDto.CUSTOMER_CITY = string.IsNullOrEmpty(orderDto.CUSTOMER_CITY) ? customerModel.CUSTOMER_CITY : orderDto.CUSTOMER_CITY;
                orderDto.CUSTOMER_CONTACT = string.IsNullOrEmpty(orderDto.CUSTOMER_CONTACT) ? customerModel.CUSTOMER_CONTACT1 : orderDto.CUSTOMER_CONTACT;
                orderDto.CUSTOMER_COUNTRY = string.IsNullOrEmpty(orderDto.CUSTOMER_COUNTRY) ? customerModel.CUSTOMER_COUNTRY : orderDto.CUSTOMER_COUNTRY;
                orderDto.CUSTOMER_EMAIL = string.IsNullOrEmpty(orderDto.CUSTOMER_EMAIL) ? customerModel.CUSTOMER_EMAIL1 : orderDto.CUSTOMER_EMAIL;
                orderDto.CUSTOMER_FAX = string.IsNullOrEmpty(orderDto.CUSTOMER_FAX) ? customerModel.CUSTOMER_FAX1 : orderDto.CUSTOMER_FAX;
                orderDto.CUSTOMER_PHONE = string.IsNullOrEmpty(orderDto.CUSTOMER_PHONE) ? customerModel.CUSTOMER_PHONE1 : orderDto.CUSTOMER_PHONE;
                orderDto.CUSTOMER_STATE = string.IsNullOrEmpty(orderDto.CUSTOMER_STATE) ? customerModel.CUSTOMER_STATE : orderDto.CUSTOMER_STATE;
                orderDto.CUSTOMER_ZIP = string.IsNullOrEmpty(orderDto.CUSTOMER_ZIP) ? customerModel.CUSTOMER_ZIP : orderDto.CUSTOMER_ZIP;
                orderDto.CUSTOMER_GROUP = string.IsNullOrEmpty(orderDto.CUSTOMER_GROUP) ? customerModel.CUSTOMER_GROUP : orderDto.CUSTOMER_GROUP;
                // Town is never copied from the customer record; a null or empty town is only
                // normalised to an empty string.
                orderDto.CUSTOMER_TOWN = string.IsNullOrEmpty(orderDto.CUSTOMER_TOWN) ? string.Empty : orderDto.CUSTOMER_TOWN;
            }

            // 从承运商档案带出信息赋值
            if (carrierModel != null)
            {
                // Same rule for the carrier: master data fills only the blank fields and never
                // overwrites submitted text.
                orderDto.CARRIER_NAME = string.IsNullOrEmpty(orderDto.CARRIER_NAME) ? carrierModel.CARRIER_NAME : orderDto.CARRIER_NAME;
                orderDto.CARRIER_ADDRESS = string.IsNullOrEmpty(orderDto.CARRIER_ADDRESS) ? carrierModel.CARRIER_ADDRESS : orderDto.CARRIER_ADDRESS;
                orderDto.CARRIER_CITY = string.IsNullOrEmpty(orderDto.CARRIER_CITY) ? carrierModel.CARRIER_CITY : orderDto.CARRIER_CITY;
                orderDto.CARRIER_CONTACT = string.IsNullOrEmpty(orderDto.CARRIER_CONTACT) ? carrierModel.CARRIER_CONTACT1 : orderDto.CARRIER_CONTACT;
                orderDto.CARRIER_COUNTRY = string.IsNullOrEmpty(orderDto.CARRIER_COUNTRY) ? carrierModel.CARRIER_COUNTRY : orderDto.CARRIER_COUNTRY;
                orderDto.CARRIER_EMAIL = string.IsNullOrEmpty(orderDto.CARRIER_EMAIL) ? carrierModel.CARRIER_EMAIL1 : orderDto.CARRIER_EMAIL;
                orderDto.CARRIER_FAX = string.IsNullOrEmpty(orderDto.CARRIER_FAX) ? carrierModel.CARRIER_FAX1 : orderDto.CARRIER_FAX;
                orderDto.CARRIER_PHONE = string.IsNullOrEmpty(orderDto.CARRIER_PHONE) ? carrierModel.CARRIER_PHONE1 : orderDto.CARRIER_PHONE;
                orderDto.CARRIER_STATE = string.IsNullOrEmpty(orderDto.CARRIER_STATE) ? carrierModel.CARRIER_STATE : orderDto.CARRIER_STATE;
                orderDto.CARRIER_ZIP = string.IsNullOrEmpty(orderDto.CARRIER_ZIP) ? carrierModel.CARRIER_ZIP : orderDto.CARRIER_ZIP;
            }

            //更新承运信息
            shipping_transport transportModel = crud.GetByID<shipping_transport>(orderDto.SHIPPING_ORDER_ID);
            // The transport row uses the order's id as its key, so an order without one gets a new
            // row built entirely from the DTO.
            if (transportModel == null)
            {
                transportModel = new shipping_transport();
                WmsAutoMapper.Mapper.Map(orderDto, transportModel);
                AutoFillModelData(transportModel);
                crud.Insert(transportModel);
            }
            else
            {
                // The old values are saved before mapping because Map copies the DTO onto the row,
                // blanks included, which would otherwise wipe a stored transport mode.
                string oldTransportModeId = transportModel.TRANSPORT_MODE_ID;
                string oldTransportModeGid = transportModel.TRANSPORT_MODE_GID;
                WmsAutoMapper.Mapper.Map(orderDto, transportModel);
                //如果提交的运输方式为空，则取原来的
                if (string.IsNullOrEmpty(orderDto.TRANSPORT_MODE_ID) && !string.IsNullOrEmpty(oldTransportModeId))
                {
                    // Example: stored mode "M1" with a blank submitted mode keeps "M1"; a
                    // submitted "M2" replaces it.
                    transportModel.TRANSPORT_MODE_ID = oldTransportModeId;
                }
                if (string.IsNullOrEmpty(orderDto.TRANSPORT_MODE_GID) && !string.IsNullOrEmpty(oldTransportModeGid))
                {
                    transportModel.TRANSPORT_MODE_GID = oldTransportModeGid;
                }
                AutoFillModelData(transportModel);
                crud.Update(transportModel);
            }

            //更新交易伙伴信息
            shipping_trade_partner tradePartnerModel = crud.GetByID<shipping_trade_partner>(orderDto.SHIPPING_ORDER_ID);
            if (tradePartnerModel == null)
            {
                tradePartnerModel = new shipping_trade_partner();
                WmsAutoMapper.Mapper.Map(orderDto, tradePartnerModel);
                AutoFillModelData(tradePartnerModel);
                crud.Insert(tradePartnerModel);
            }
            else
            {
                // Carrier id and name get the same treatment, so an edit that sends no carrier
                // keeps the one already on the trade-partner row.
                string oldCarrierId = tradePartnerModel.CARRIER_ID;
                string oldCarrierName = tradePartnerModel.CARRIER_NAME;
                WmsAutoMapper.Mapper.Map(orderDto, tradePartnerModel);
                if (string.IsNullOrEmpty(orderDto.CARRIER_ID) && !string.IsNullOrEmpty(oldCarrierId))
                {
                    tradePartnerModel.CARRIER_ID = oldCarrierId;
                }
                if (string.IsNullOrEmpty(orderDto.CARRIER_NAME) && !string.IsNullOrEmpty(oldCarrierName))
                {
                    tradePartnerModel.CARRIER_NAME = oldCarrierName;
                }
                AutoFillModelData(tradePartnerModel);
                crud.Update(tradePartnerModel);
            }

            // One commit covers both the transport and the trade-partner writes.
            unitOfWork.Commit(true);
        }

        /// <summary>
        /// 验证出库单更新
        /// </summary>
        private static void CheckShippingOrderMain(ShippingOrderEditDTO orderDto, shipping_order orderModel, bool isCheckStatus = true)
        {
            //出库单不存在
            if (orderModel == null)
            {
                // Thrown when the id in the DTO matches no stored order.
                throw new BusinessException(string.Format(C.R("OutboundInfoService_000346"), orderDto.SHIPPING_ORDER_ID));
            }

            //是否验证状态
            if (isCheckStatus && orderModel.ORDER_STATUS_SC != CommonStatus.New)
            {
                // With isCheckStatus false, an order in any status may be edited; otherwise only
                // New orders pass.
                throw new BusinessException(string.Format(C.R("OutboundInfoService_000347"), orderDto.SHIPPING_ORDER_ID));
            }

            //单据状态是否一致
            if (!string.IsNullOrEmpty(orderDto.ORDER_STATUS_SC) && orderDto.ORDER_STATUS_SC != orderModel.ORDER_STATUS_SC.ToString())
            {
                // This check and the owner, source and type checks below fire only when the DTO
                // carries a value, so a partial DTO with blank fields passes. The stored status is
                // compared through its ToString text.
                throw new BusinessException(string.Format(C.R("OutboundInfoService_000348"), orderDto.SHIPPING_ORDER_ID, orderModel.ORDER_STATUS_SC, orderDto.ORDER_STATUS_SC));
            }

            //货主ID是否一致
            if (!string.IsNullOrEmpty(orderDto.OWNER_ID) && orderDto.OWNER_ID != orderModel.OWNER_ID)
            {
                throw new BusinessException(string.Format(C.R("OutboundInfoService_000349"), orderDto.SHIPPING_ORDER_ID, orderModel.OWNER_ID, orderDto.OWNER_ID));
            }

            //单据类别是否一致
            if (!string.IsNullOrEmpty(orderDto.ORDER_FROM_SC) && orderDto.ORDER_FROM_SC != orderModel.ORDER_FROM_SC)
            {
                throw new BusinessException(string.Format(C.R("OutboundInfoService_000350"), orderDto.SHIPPING_ORDER_ID, orderModel.ORDER_FROM_SC, orderDto.ORDER_FROM_SC));
            }

            //单据类型是否一致
            if (!string.IsNullOrEmpty(orderDto.ORDER_TYPE_SC) && orderDto.ORDER_TYPE_SC != orderModel.ORDER_TYPE_SC)
            {
                throw new BusinessException(string.Format(C.R("OutboundInfoService_000351"), orderDto.SHIPPING_ORDER_ID, orderModel.ORDER_TYPE_SC, orderDto.ORDER_TYPE_SC));
            }

            //订单截止日期
            if (!string.IsNullOrEmpty(orderDto.CLOSED_DATE.ToString()) && orderDto.CLOSED_DATE != orderModel.CLOSED_DATE)
            {
                // The comparison runs whenever the date's text form is not empty; a differing
                // value throws, with both dates in the message.
                throw new BusinessException(string.Format(C.R("OutboundInfoService_000352"), orderDto.SHIPPING_ORDER_ID, orderModel.CLOSED_DATE, orderDto.CLOSED_DATE));
            }

            //订单SKU数
            if (orderDto.SKU_COUNT > 0 && orderDto.SKU_COUNT != orderModel.SKU_COUNT)
            {
                // A SKU count of zero or less is taken as "not given" and skips the check.
                throw new BusinessException(string.Format(C.R("OutboundInfoService_000353"), orderDto.SHIPPING_ORDER_ID, orderModel.SKU_COUNT, orderDto.SKU_COUNT));
            }

            //运输方式
            if (!string.IsNullOrEmpty(orderDto.TRANSPORT_MODE_GID))
            {
                // Only the GID is checked, through the base-info proxy; an unknown GID throws, and
                // TRANSPORT_MODE_ID is not validated here.
                var curTransportModeModel = BaseInfoServiceProxy.GetInstance().GetTransportModeEditDTO(orderDto.TRANSPORT_MODE_GID);
                if (curTransportModeModel == null)
                {
                    throw new BusinessException(string.Format(C.R("OutboundInfoService_000354"), orderDto.SHIPPING_ORDER_ID, orderDto.TRANSPORT_MODE_GID));
                }
            }
        }

        /// <summary>
        /// TMS出库单取消
        /// </summary>
        /// <param name="tmsOrder"></param>
        /// <param name="unity"></param>
        /// <param name="unitOfWork"></param>
        /// <returns></returns>
        public SyncResult CancelShippingOrderForTMS(TMSOrderReqeustDTO tmsOrder, IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork)
        {
            // This method does not call Commit itself; it writes through these repositories and
            // hands the passed unitOfWork on to the operation-log call.
            CrudRepository<shipping_order> crud = unity.Resolve<CrudRepository<shipping_order>>();
            CrudRepository<shipping_order_detail> orderDetailCrud = unity.Resolve<CrudRepository<shipping_order_detail>>();
            CrudRepository<shipping_stockup_detail> shippingStockupDerailCrud = unity.Resolve<CrudRepository<shipping_stockup_detail>>();
            CrudRepository<shipping_pick_detail> shippingPickDerailCrud = unity.Resolve<CrudRepository<shipping_pick_detail>>();
            CrudRepository<shipping_transport> shippingTransportCrud = unity.Resolve<CrudRepository<shipping_transport>>();
            CrudRepository<shipping_trade_partner> shippingTradePartnerCrud = unity.Resolve<CrudRepository<shipping_trade_partner>>();
            CrudRepository<shipping_udf> shippingUdfCrud = unity.Resolve<CrudRepository<shipping_udf>>();
            CrudRepository<shipping_process> shippingProcessCrud = unity.Resolve<CrudRepository<shipping_process>>();
            CrudRepository<shipping_process_list> shippingProcessListCrud = unity.Resolve<CrudRepository<shipping_process_list>>();
            IShippingOrderProcessService sopServ = unity.Resolve<IShippingOrderProcessService>();
            OutboundCommonMethod outboundCommService = unity.Resolve<OutboundCommonMethod>();
            // The user and session are read here and captured by the ScopedTask lambda below for
            // the event log.
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            string sessionID = UserContext.GetUserSessionID();

            // The filter starts as match-all and each non-blank TMS key narrows it. If both
            // ORDER_ID and SHIPMENT_ID are blank, no order is looked up.
            DefaultLambdaExpression<shipping_order> findExpre = new DefaultLambdaExpression<shipping_order>(n => true);
            if (!string.IsNullOrWhiteSpace(tmsOrder.ORDER_ID))
            {
                findExpre.Append(n => n.TMS_ORDER_ID == tmsOrder.ORDER_ID);
            }
            if (!string.IsNullOrWhiteSpace(tmsOrder.SHIPMENT_ID))
            {
                findExpre.Append(n => n.TMS_SHIPMENT_ID == tmsOrder.SHIPMENT_ID);
            }

            // Both keys blank means no query at all, so orderModel is null and the method returns
            // a plain success result.
            shipping_order orderModel = (string.IsNullOrWhiteSpace(tmsOrder.ORDER_ID) && string.IsNullOrWhiteSpace(tmsOrder.SHIPMENT_ID))
                ? null
                : crud.GetByQuery(findExpre.GetExpression()).FirstOrDefault();
            SyncResult result = new SyncResult();
            // The result starts as success, so an order that is not found also returns IS_OK "Y",
            // with DATA_ID left unset.
            result.IS_OK = "Y";
            //存在的情况下才进行下面操作 取消明细，取消中间表，取消流程，取消订单 
            if (orderModel != null)
            {
                // DATA_ID is set before the checks, so a failed cancel still reports which order
                // it concerned.
                result.DATA_ID = orderModel.SHIPPING_ORDER_ID;
                // Every exception in this block, including the rule checks, is caught below and
                // becomes IS_OK "N" instead of reaching the caller.
                try
                {
                    //校验单据状态
                    if (orderModel.ORDER_STATUS_SC != OrderStatus.New)
                    {
                        // Only New orders may be cancelled from TMS.
                        throw new BusinessException(C.R("OutboundInfoService_000358"));
                    }
                    //校验单据是否已有发运数量
                    if (orderModel.TOTAL_SHIPPED_QTY > 0)
                    {
                        throw new BusinessException(C.R("OutboundInfoService_000072"));
                    }
                    //校验单据是否已经有分配，拣选,核实的数量
                    if (orderModel.TOTAL_PREALLOCATED_QTY > 0 || orderModel.TOTAL_ALLOCATED_QTY > 0 || orderModel.TOTAL_PICKED_QTY > 0)
                    {
                        // Any preallocated, allocated or picked quantity above zero blocks the
                        // cancel, so an order with work already done on it is never cancelled
                        // here.
                        throw new BusinessException(C.R("OutboundInfoService_000073"));
                    }
                    //修改订单的状态
                    orderModel.ORDER_STATUS_SC = CommonStatus.Cancelled;
                    // The header gets both the Cancelled status and the IS_CANCEL flag "Y".
                    orderModel.IS_CANCEL = "Y";
                    //禁止出库
                    sopServ.ProhibitShippingAllowed(orderModel.SHIPPING_ORDER_ID);
                    AutoFillModelData(orderModel);
                    crud.Update(orderModel);
                    //修改订单明细状态
                    List<shipping_order_detail> orderDetailModels = orderDetailCrud.GetByQuery(d => d.SHIPPING_ORDER_ID == orderModel.SHIPPING_ORDER_ID);
                    // Every line of the order is marked Cancelled; an order with no lines simply
                    // skips this.
                    orderDetailModels.ForEach(detailModel =>
                    {
                        detailModel.ORDER_STATUS_SC = CommonStatus.Cancelled;
                        AutoFillModelData(detailModel);
                        orderDetailCrud.Update(detailModel);
                    });
                    //分配信息修改为已取消
                    List<shipping_pick_detail> pickList = shippingPickDerailCrud.GetByQuery(p => p.SHIPPING_ORDER_ID == orderModel.SHIPPING_ORDER_ID);
                    // Pick rows for the order take the Cancelled order status as well.
                    pickList.ForEach(detailModel =>
                    {
                        detailModel.ORDER_STATUS_SC = CommonStatus.Cancelled;
                        AutoFillModelData(detailModel);
                        shippingPickDerailCrud.Update(detailModel);
                    });
                    //备货分配信息标记为已取消
                    List<shipping_stockup_detail> stockupList = shippingStockupDerailCrud.GetByQuery(p => p.SHIPPING_ORDER_ID == orderModel.SHIPPING_ORDER_ID);
                    // Stockup rows use their own status field, STOCKUP_STATUS_SC, for the
                    // cancelled mark.
                    stockupList.ForEach(detailModel =>
                    {
                        detailModel.STOCKUP_STATUS_SC = CommonStatus.Cancelled;
                        AutoFillModelData(detailModel);
                        shippingStockupDerailCrud.Update(detailModel);
                    });
                    //取消出库指令->性质为：CC
                    List<shipping_process_list> processList = shippingProcessListCrud.GetByQuery(p => p.ORDER_ID == orderModel.SHIPPING_ORDER_ID);
                    // Only the first process step whose operation step is Cancelled is completed,
                    // with start and end both set to now; with none, nothing changes here.
                    var cancelProcess = processList.FirstOrDefault(p => p.EXECUTE_OPSTEP_SC == CommonStatus.Cancelled);
                    if (cancelProcess != null)
                    {
                        cancelProcess.PROCESS_STATUS = ProcessStatus.Complete;
                        cancelProcess.EXECUTE_B_DATE = DateTime.Now;
                        cancelProcess.EXECUTE_E_DATE = DateTime.Now;
                        shippingProcessListCrud.Update(cancelProcess);
                    }
                    //更新单据信息表流程状态 取消
                    shipping_process orderProcess = shippingProcessCrud.GetByID(orderModel.SHIPPING_ORDER_ID);
                    // cancelProcess is an element of processList, so the flow status is recomputed
                    // from a list that already shows that step as Complete.
                    orderProcess.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(orderModel.SHIPPING_ORDER_ID, orderProcess.ORDER_OPERATION_FLOW, processList, "OT", false);
                    AutoFillModelData(orderProcess);
                    shippingProcessCrud.Update(orderProcess);
                    //记录操作日志
                    outboundCommService.ShippingOrderOperationNew(orderModel.SHIPPING_ORDER_ID, string.Empty, "ReviewService_000002", "{1}{2}", "OutboundInfoService_000053,BaseInfoService_000066", unity, unitOfWork);
                    //保存事件通知日志
                    ScopedTask.Run((taskUnity) =>
                    {
                        // The event log runs in a scoped task with its own context, which supplies
                        // the warehouse. It serialises the order, already set to Cancelled, after
                        // mapping it onto a ShippingOrderEditDTO.
                        MessageTool.SaveEventLog("WMS", "出库单取消", JsonConvert.JsonSerializer(CommonMethod.MapData(orderModel, new ShippingOrderEditDTO(), null, "", false, false, true, false), false), user, sessionID, null, null, null, null, CommonMethod.GetWh(taskUnity));
                    });
                }
                catch (Exception ex)
                {
                    result.IS_OK = "N";
                    // The error text is a localized prefix followed by the caught exception's
                    // message.
                    result.ERROR_MSG = C.R("OutboundInfoService_000360") + ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// 单据编辑控制
        /// </summary>
        private void EditControl(List<int> settingEditCtls, string ownerId, string orderType, string orderFrom, EnumEditControl editControl, ShippingOrderDetailEditDTO oldModel = null, ShippingOrderDetailEditDTO newModel = null)
        {
            // The source name in messages is "OMS" for "FromOms" and a localized text for every
            // other source.
            string formName = "FromOms".Equals(orderFrom) ? "OMS" : C.R("OutboundInfoService_000015");
            // OrderQty is checked by comparing old and new line fields; every other control just
            // has to appear in the enabled list.
            if (editControl == EnumEditControl.OrderQty)
            {
                List<string> fields = new List<string>();
                string errorTitle = string.Empty;
                // With OrderQty enabled, only ORDER_QTY and SKU_ID are compared; without it, every
                // property of the line DTO is compared.
                if (settingEditCtls.Contains((int)EnumEditControl.OrderQty))
                {
                    errorTitle = C.R("OutboundInfoService_000361");
                    fields.Add("ORDER_QTY");
                    fields.Add("SKU_ID");
                }
                else
                {
                    errorTitle = C.R("OutboundInfoService_000362");
                    // Property names come from the cached reflection list of
                    // ShippingOrderDetailEditDTO.
                    List<string> propertyLst = typeof(ShippingOrderDetailEditDTO).GetPropertyInfosFromCache().Select(p => p.Name).ToList();
                    fields.AddRange(propertyLst);
                }
                // CancelQty drops ORDER_QTY from the compared set. Example: with codes {OrderQty,
                // CancelQty} only SKU_ID is compared, so a changed quantity passes; with
                // {OrderQty} alone, a changed ORDER_QTY throws.
                if (settingEditCtls.Contains((int)EnumEditControl.CancelQty))
                {
                    fields.Remove("ORDER_QTY");
                    errorTitle += C.R("OutboundInfoService_000363");
                }
                else
                {
                    errorTitle += C.R("OutboundInfoService_000364");
                }

                List<string> exceptFields = new List<string>
                {
                    "CREATED_BY",
                    "CREATED_DATE",
                    "UPDATED_BY",
                    "UPDATED_DATE",
                    "ORIGINAL_QTY"
                };
                // Audit fields and ORIGINAL_QTY are never compared, whichever branch built the
                // list.
                fields = fields.Where(p => !exceptFields.Contains(p)).ToList();

                // Any compared field that differs between the old and new line throws, naming
                // owner, order type, source and the built title.
                if (CommonMethod.CompareDiffFields(oldModel, newModel, fields.ToArray()).Count() > 0)
                {
                    throw new BusinessException(string.Format(C.R("OutboundInfoService_000365"), ownerId, orderType, formName, errorTitle));
                }
            }
            else
            {
                // Here the control passes only if its integer code is in the owner's list;
                // otherwise the message uses the tip text from editControlTipDic for that control.
                if (!settingEditCtls.Contains((int)editControl))
                {
                    throw new BusinessException(string.Format(C.R("OutboundInfoService_000366"), ownerId, orderType, formName, CacheOwnerInfo.editControlTipDic[editControl]));
                }
            }
        }

        /// <summary>
        /// 检查编辑控制: checks an edit of an order from OMS or EDI against the edit controls of the
        /// owner's outbound setting for the order type (OMS_EDIT_CONTROL / EDI_EDIT_CONTROL, comma-
        /// separated codes). Order inserts, orders without a setting and other sources pass.
        /// </summary>
        public void CheckEditControl(IWmsWorkContext unity, string ownerId, string orderType, string orderFrom, EnumEditControl editControl,
            ShippingOrderDetailEditDTO oldModel = null, ShippingOrderDetailEditDTO newModel = null, bool isOrderInsert = false)
        {
            // New orders are never checked against edit controls.
            if (isOrderInsert)
            {
                return;
            }
            // The first setting whose order type matches is used; an owner with no settings yields
            // null through the ?. operator and is not checked.
            var opSetting = unity.Resolve<CacheOwnerInfo>().GetOwnerOpSettings(ownerId)?.FirstOrDefault(q => q.ORDER_TYPE_SC == orderType);
            if (opSetting == null)
            {
                return;
            }
            // Only "FromOms" and "FromEdi" orders are checked; any other source returns with no
            // check.
            if (orderFrom == "FromOms")
            {
                // The setting is a comma-separated code list, e.g. "1,3" becomes [1, 3]. An empty
                // setting gives an empty list, which under OrderQty compares every field and under
                // any other control throws. A part that is not an integer makes Convert.ToInt32
                // throw.
                EditControl(string.IsNullOrEmpty(opSetting.OMS_EDIT_CONTROL) ? new List<int>() : opSetting.OMS_EDIT_CONTROL.Split(',').ToList().ConvertAll(p => Convert.ToInt32(p)), ownerId, orderType, orderFrom, editControl, oldModel, newModel);
            }
            else if (orderFrom == "FromEdi")
            {
                // EDI orders use EDI_EDIT_CONTROL with the same parsing and the same empty-setting
                // behaviour.
                EditControl(string.IsNullOrEmpty(opSetting.EDI_EDIT_CONTROL) ? new List<int>() : opSetting.EDI_EDIT_CONTROL.Split(',').ToList().ConvertAll(p => Convert.ToInt32(p)), ownerId, orderType, orderFrom, editControl, oldModel, newModel);
            }
        }
    }
}
