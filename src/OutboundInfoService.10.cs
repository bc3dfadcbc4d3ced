/*
 * Collects outbound-order helpers that read, reverse and edit shipping orders through repositories
 * resolved from the work context. GetIsSerialSku and CheckIsSerialSku filter serial-controlled
 * SKUs out of shipped detail lines. GetShippingOrder merges an order's header, trade partner,
 * transport and udf rows into one edit DTO. ReceiptReversalOrderData builds a New receipt from a
 * shipping order and saves it through InboundInfoService. UpdateShippingOrder first checks the
 * edit with CheckShippingOrderModify, then writes details, equipment lines, udf, header and trade
 * partner inside one database transaction.
 */
#region 引入其他命名空间
using Dapper;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.Formatters;
using Newtonsoft.Json;
using Quantum.AdoNet;
using Quantum.AutoGenerate.Generator;
using Quantum.DataConversion.AutoMapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ConfigModel;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Object;
using Quantum.FrameWorkCore.OrmLite;
using Quantum.FrameWorkCore.Security;
using Quantum.FrameWorkCore.String;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebAPI;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.JsonConvertor;
using Quantum.JsonConvertor.Converters.DataTabble;
using ScmProxy;
using SCM.Configration.DTO;
using SCM.Configration.IService;
using SCM.Contract.Common;
using SCM.Contract.Configration;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log;
using SCM.Contract.Message;
using SCM.Contract.RoleManage;
using SCM.Contract.TMS7;
using SCM.Contract.WebApi;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Id.Service.Generate;
using SCM.Id.Service.OutApi.IService;
using SCM.RoleManage.DTO;
using SCM.TransPortData.Account;
using SCM.WebCommon.ExtendJczt;
using SCM.WMS7.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Excel;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.OutInterface.Logger;
using SCM.WMS7.DTO.Page;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Print.Category;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.VendingMachines;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Print;
using SCM.WMS7.Service.ReportServer.IService;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
#endregion

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// The SKUs of the shipped lines that are serial-controlled: sku_rule IS_SERIAL "Y" for the
        /// line's SKU owner (its owner when that is empty).
        /// </summary>
        private List<string> GetIsSerialSku(IWmsWorkContext unity, List<shipping_detail_history> details)
        {
            // Lines with a null or empty SKU_OWNER_ID use OWNER_ID instead. The same delegate
            // builds the query keys and does the final match, so both steps agree on which owner
            // each line belongs to.
            Func<shipping_detail_history, string> ownerOf = d => string.IsNullOrEmpty(d.SKU_OWNER_ID) ? d.OWNER_ID : d.SKU_OWNER_ID;
            var skuIds = details.Select(d => d.SKU_ID).Distinct().ToList();
            var ownerIds = details.Select(ownerOf).Distinct().ToList();
            // SKU and owner are filtered as two separate IN lists, so the query can return rules
            // for pairs that never shipped together. For example, lines (A, owner1) and (B,
            // owner2) can fetch a rule (A, owner2).
            var serialRules = unity.Resolve<CrudRepositoryBase>().GetByQuery<sku_rule>(r => r.IS_SERIAL == "Y" && skuIds.Contains(r.SKU_ID) && ownerIds.Contains(r.OWNER_ID));
            // Re-pairs each line with its own owner, so a stray rule like (A, owner2) matches
            // nothing. A SKU id is returned once if any of its lines has a serial rule.
            return details.Where(d => serialRules.Any(r => r.SKU_ID == d.SKU_ID && r.OWNER_ID == ownerOf(d))).Select(d => d.SKU_ID).Distinct().ToList();
        }

        /// <summary>
        /// Takes the serial-controlled SKUs' lines out of the list (they are cancelled through
        /// SaveSerialCancelShipping, not SaveCancelShipping).
        /// </summary>
        private void CheckIsSerialSku(IWmsWorkContext unity, List<shipping_detail_history> details)
        {
            // A null or empty list returns before any query runs.
            if (details == null || details.Count == 0)
            {
                return;
            }
            var serialSkuIds = GetIsSerialSku(unity, details);
            // Changes the caller's list in place and matches on SKU id only. If SKU A is serial
            // for owner1, a line (A, owner2) is removed as well.
            details.RemoveAll(d => serialSkuIds.Contains(d.SKU_ID));
        }

        /// <summary>
        /// 出库单: the order with its trade partner, transport and udf fields as an edit DTO, as
        /// ShippingPackingService reads it; an unknown id gives an empty DTO.
        /// </summary>
        public ShippingOrderEditDTO GetShippingOrder(string shippingorderid)
        {
            // When no row exists for the id, the DTO keeps its default values.
            var result = new ShippingOrderEditDTO();
            var order = _repo.GetByID<shipping_order>(shippingorderid);
            if (order != null)
            {
                // The four mappings land on the same DTO in turn. A property filled by more than
                // one source ends up with the value from the later mapping.
                WmsAutoMapper.Mapper.Map(order, result);
            }
            // The trade partner, transport and udf rows are all looked up by the shipping order id
            // as their key.
            var tradePartner = _repo.GetByID<shipping_trade_partner>(shippingorderid);
            if (tradePartner != null)
            {
                WmsAutoMapper.Mapper.Map(tradePartner, result);
            }
            var transport = _repo.GetByID<shipping_transport>(shippingorderid);
            if (transport != null)
            {
                WmsAutoMapper.Mapper.Map(transport, result);
            }
            var udf = _repo.GetByID<shipping_udf>(shippingorderid);
            if (udf != null)
            {
                WmsAutoMapper.Mapper.Map(udf, result);
            }
            return result;
        }
        /// <summary>
        /// 生成入库订单
        /// </summary>
        /// <param name="id">出库单ID</param>
        /// <returns></returns>
        private List<object> ReceiptReversalOrderData(string id, IWmsWorkContext unity)
        {
            #region 解析出库订单
            var shippingOrderRepository = unity.Resolve<CrudRepository<shipping_order>>();
            var sysCodeDetailRepository = unity.Resolve<CrudRepository<sys_code_detail>>();

            // The order's navigation rows (shipping_trade_partner, shipping_transport,
            // shipping_udf) are read further down from this entity.
            var ShippingOrder = shippingOrderRepository.GetByID(id);

            #region 解析入库单所需字段
            var dataList = new List<object>();

            var receiptRevrsalOrderData = new ReceiptEditDTO();

            var service = unity.Resolve<InboundInfoService>();

            var receiptEntity = unity.Resolve<CrudRepository<receipt>>();
            CrudRepository<owner> ownerRp = unity.Resolve<CrudRepository<owner>>();

            CrudRepository<owner_rp_setting> ownerRpSettingRP = unity.Resolve<CrudRepository<owner_rp_setting>>();

            // The owner supplies the ASN_ALPHA_PREFIX used to build the receipt id.
            var ownerModel = ownerRp.GetByID(ShippingOrder.OWNER_ID);

            // Finds the order type's row under ShippingOrderType. Its SCD_UDF2 must hold the
            // receipt type code used for the reversal receipt.
            var sysCodeTypeDetailModel = sysCodeDetailRepository.Get(s => s.SYS_CODE_TYPE == "ShippingOrderType" && s.SYS_CODE == ShippingOrder.ORDER_TYPE_SC, false);

            // Three checks run in order, and each throws BusinessException: UDF2 is filled, UDF2
            // names an existing ReceiptType code, and the owner has an owner_rp_setting for that
            // receipt type.
            if (sysCodeTypeDetailModel == null || string.IsNullOrEmpty(sysCodeTypeDetailModel.SCD_UDF2))
            {
                throw new BusinessException(C.R("来源订单" + id + "订单类型代码自定义2字段没有维护冲销单所需的入库类型，请前往维护！"));
            }

            if (sysCodeDetailRepository.Get(s => s.SYS_CODE == sysCodeTypeDetailModel.SCD_UDF2 && s.SYS_CODE_TYPE == "ReceiptType", false) == null)
            {
                throw new BusinessException(C.R("来源订单" + id + "订单类型自定义2字段所维护的入库类型不存在！"));
            }

            if (ownerRpSettingRP.Get(s => s.OWNER_ID == ownerModel.OWNER_ID && s.RECEIPT_TYPE_SC == sysCodeTypeDetailModel.SCD_UDF2, false) == null)
            {
                throw new BusinessException(C.R($"当前所创建的单子没有对应的入库流程！"));
            }            

            receiptRevrsalOrderData.RECEIPT_TYPE_SC = sysCodeTypeDetailModel.SCD_UDF2;            
            // Builds the id as prefix plus the next number from the RECEIPT sequence. With prefix
            // "AS" and sequence value "000123" it gives "AS000123". A null prefix concatenates as
            // an empty string.
            receiptRevrsalOrderData.RECEIPT_ID = ownerModel?.ASN_ALPHA_PREFIX + NextNumGenService.GetInstance().GenNextNumStr("RECEIPT", null); 
            // The receipt starts New and manual, with every total at 0 and the arrival, receipt
            // and closing dates cleared.
            receiptRevrsalOrderData.RECEIPT_STATUS_SC = SCM.WMS7.DTO.Enum.CommonStatus.New.ToString();
            receiptRevrsalOrderData.RECEIPT_FROM_SC = "FromManual";
            receiptRevrsalOrderData.IS_EDI_SYNC_FLG = "N";
            receiptRevrsalOrderData.IS_EDI_SYNC_T = "N";
            receiptRevrsalOrderData.TOTAL_AMOUNT = 0;
            receiptRevrsalOrderData.TOTAL_EXPECTED_QTY = 0;
            receiptRevrsalOrderData.TOTAL_GROSS_WGT = 0;
            receiptRevrsalOrderData.TOTAL_NET_WGT = 0;
            receiptRevrsalOrderData.TOTAL_PUTAWAY_QTY = 0;
            receiptRevrsalOrderData.TOTAL_RECEIVED_QTY = 0;
            receiptRevrsalOrderData.TOTAL_REJECTED_QTY = 0;
            receiptRevrsalOrderData.TOTAL_VOLUME = 0;
            receiptRevrsalOrderData.RECEIPT_DATE = null;
            receiptRevrsalOrderData.EXPENSE_CHARGE_DATE = null;
            receiptRevrsalOrderData.PT_STATUS_SC = SCM.WMS7.DTO.Enum.CommonStatus.New.ToString();
            receiptRevrsalOrderData.IS_APPOINTMENT = "N";
            receiptRevrsalOrderData.ACTUAL_ARRIVAL_DATE = null;
            receiptRevrsalOrderData.ARRIVAL_CONFIRM_DATE = null;
            receiptRevrsalOrderData.CLOSED_DATE = null;
            receiptRevrsalOrderData.EXPECTED_ARRIVAL_DATE = null;
            // Owner and both external ids are copied from the shipping order. INBOUND_ID takes the
            // order's OUTBOUND_ID, which ties the two documents together.
            receiptRevrsalOrderData.OWNER_ID = ShippingOrder.OWNER_ID;
            receiptRevrsalOrderData.EXTERNAL_RECEIPT_ID = ShippingOrder.EXTERNAL_ORDER_ID;
            receiptRevrsalOrderData.EXTERNAL_RECEIPT_ID2 = ShippingOrder.EXTERNAL_ORDER_ID2;
            receiptRevrsalOrderData.INBOUND_ID = ShippingOrder.OUTBOUND_ID;

            #region 入库单 - 承运商信息            
            receipt_trade_partner receiptTradePartnerModel = new receipt_trade_partner();
            // DtoUtility.AutoMapper fills its first argument from the second. The copied row then
            // gets the new RECEIPT_ID, so it refers to the receipt being built rather than to the
            // shipping order.
            DtoUtility.AutoMapper<receipt_trade_partner, shipping_trade_partner>(receiptTradePartnerModel, ShippingOrder.shipping_trade_partner);                       

            receiptTradePartnerModel.RECEIPT_ID = receiptRevrsalOrderData.RECEIPT_ID;            
            // Overlays the trade partner fields onto the DTO that was already filled, keeping the
            // header values set above.
            receiptRevrsalOrderData = WmsAutoMapper.Mapper.Map<receipt_trade_partner, ReceiptEditDTO>(receiptTradePartnerModel, receiptRevrsalOrderData);
            #endregion

            #region 入库单 - 运输信息
            receipt_transport receiptTransPortModel = new receipt_transport();
            // Same pattern as the trade partner: copy the shipping transport, re-key it to the new
            // receipt, then map it onto the DTO.
            DtoUtility.AutoMapper<receipt_transport, shipping_transport>(receiptTransPortModel, ShippingOrder.shipping_transport);
            receiptTransPortModel.RECEIPT_ID = receiptRevrsalOrderData.RECEIPT_ID;           
            receiptRevrsalOrderData = WmsAutoMapper.Mapper.Map<receipt_transport, ReceiptEditDTO>(receiptTransPortModel, receiptRevrsalOrderData);
            #endregion


            #region 出库单 - udf信息
            // SO_UDF1 through SO_UDF30 and SO_REMARK go to the matching R_ fields only when the
            // order has a udf row. Otherwise those fields stay unset.
            if (ShippingOrder.shipping_udf != null)
            {
                receiptRevrsalOrderData.R_UDF1 = ShippingOrder.shipping_udf.SO_UDF1;
                receiptRevrsalOrderData.R_UDF2 = ShippingOrder.shipping_udf.SO_UDF2;
                receiptRevrsalOrderData.R_UDF3 = ShippingOrder.shipping_udf.SO_UDF3;
                receiptRevrsalOrderData.R_UDF4 = ShippingOrder.shipping_udf.SO_UDF4;
                receiptRevrsalOrderData.R_UDF5 = ShippingOrder.shipping_udf.SO_UDF5;
                receiptRevrsalOrderData.R_UDF6 = ShippingOrder.shipping_udf.SO_UDF6;
                receiptRevrsalOrderData.R_UDF7 = ShippingOrder.shipping_udf.SO_UDF7;
                receiptRevrsalOrderData.R_UDF8 = ShippingOrder.shipping_udf.SO_UDF8;
                receiptRevrsalOrderData.R_UDF9 = ShippingOrder.shipping_udf.SO_UDF9;
                receiptRevrsalOrderData.R_UDF10 = ShippingOrder.shipping_udf.SO_UDF10;
                receiptRevrsalOrderData.R_UDF11 = ShippingOrder.shipping_udf.SO_UDF11;
                receiptRevrsalOrderData.R_UDF12 = ShippingOrder.shipping_udf.SO_UDF12;
                receiptRevrsalOrderData.R_UDF13 = ShippingOrder.shipping_udf.SO_UDF13;
                receiptRevrsalOrderData.R_UDF14 = ShippingOrder.shipping_udf.SO_UDF14;
                receiptRevrsalOrderData.R_UDF15 = ShippingOrder.shipping_udf.SO_UDF15;
                receiptRevrsalOrderData.R_UDF16 = ShippingOrder.shipping_udf.SO_UDF16;
                receiptRevrsalOrderData.R_UDF17 = ShippingOrder.shipping_udf.SO_UDF17;
                receiptRevrsalOrderData.R_UDF18 = ShippingOrder.shipping_udf.SO_UDF18;
                receiptRevrsalOrderData.R_UDF19 = ShippingOrder.shipping_udf.SO_UDF19;
                receiptRevrsalOrderData.R_UDF20 = ShippingOrder.shipping_udf.SO_UDF20;
                receiptRevrsalOrderData.R_UDF21 = ShippingOrder.shipping_udf.SO_UDF21;
                receiptRevrsalOrderData.R_UDF22 = ShippingOrder.shipping_udf.SO_UDF22;
                receiptRevrsalOrderData.R_UDF23 = ShippingOrder.shipping_udf.SO_UDF23;
                receiptRevrsalOrderData.R_UDF24 = ShippingOrder.shipping_udf.SO_UDF24;
                receiptRevrsalOrderData.R_UDF25 = ShippingOrder.shipping_udf.SO_UDF25;
                receiptRevrsalOrderData.R_UDF26 = ShippingOrder.shipping_udf.SO_UDF26;
                receiptRevrsalOrderData.R_UDF27 = ShippingOrder.shipping_udf.SO_UDF27;
                receiptRevrsalOrderData.R_UDF28 = ShippingOrder.shipping_udf.SO_UDF28;
                receiptRevrsalOrderData.R_UDF29 = ShippingOrder.shipping_udf.SO_UDF29;
                receiptRevrsalOrderData.R_UDF30 = ShippingOrder.shipping_udf.SO_UDF30;
                receiptRevrsalOrderData.R_REMARK = ShippingOrder.shipping_udf.SO_REMARK;
            }
            #endregion

            // The list holds this single receipt DTO.
            dataList.Add(receiptRevrsalOrderData);

            #endregion

            #endregion

            // Passes the same work context, so the receipt is saved through InboundInfoService's
            // own SaveReceipt logic, and the method returns SaveReceipt's result.
            return service.SaveReceipt("", dataList, unity);

        }

        /// <summary>
        /// 修改出库单
        /// </summary>
        /// <param name="order"></param>
        /// <param name="unity"></param>
        /// <param name="isFullAmountUpdate"></param>
        public void UpdateShippingOrder(ShippingOrderEditDTO order, IWmsWorkContext unity, bool isFullAmountUpdate = false)
        {
            var repository = unity.Resolve<CrudRepositoryBase>();
            var baseDataService = unity.Resolve<BaseDataServiceEx>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Every write below goes through this transaction on the unit of work's context, so a
            // failure in any step undoes them all.
            using (var scope = unitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    var orderid = order.SHIPPING_ORDER_ID;
                    // Reads the stored state as an edit DTO so the incoming edit can be checked
                    // against it before anything changes.
                    var targetOrder = baseDataService.GetEditModel<shipping_order, ShippingOrderEditDTO>(orderid);
                    // 校验数据是否能够修改
                    CheckShippingOrderModify(order, targetOrder);

                    #region 明细行处理
                    // The detail and equipment lists are taken from the incoming DTO and handled
                    // separately from the header mapping.
                    var orderDetailList = order.ShippingOrderDetailList;
                    var equipmentList = order.EquipmentDetailList;
                    // Overlays the incoming fields onto the stored DTO. From here on, targetOrder
                    // is the merged state used for the header, udf and trade partner.
                    DtoUtility.AutoMapper(targetOrder, order);

                    var orderModel = repository.GetByID<shipping_order>(orderid);
                    // 更新出库单数据
                    var model = WmsAutoMapper.Mapper.Map<ShippingOrderEditDTO, shipping_order>(targetOrder, orderModel);
                    // Detail lines are handled by UpdateShippingOrderDetail, which also receives
                    // isFullAmountUpdate, before the header row is written.
                    UpdateShippingOrderDetail(orderModel, orderDetailList, unity, isFullAmountUpdate);
                    if (equipmentList != null && equipmentList.Count() > 0)
                    {
                        // 获取关联行
                        var equipmentModelList = repository.GetByQuery<shipping_equipment_detail>(c => c.SHIPPING_ORDER_ID == orderid);
                        foreach (var item in equipmentList)
                        {
                            // Equipment lines are updated only, never inserted. Each line needs a
                            // positive LINE_ID that already exists on this order.
                            if (item.LINE_ID <= 0)
                            {
                                throw new BusinessException(string.Format(C.R("OutboundInfoService_000324"), orderid)); 
                            }
                            var targetItem = equipmentModelList.FirstOrDefault(c => c.LINE_ID == item.LINE_ID);
                            if (targetItem == null)
                            {
                                throw new BusinessException(string.Format(C.R("OutboundInfoService_000325"), orderid, item.LINE_ID)); 
                            }
                            // Order id, status and equipment number may be left blank to keep the
                            // stored value. A non-blank value that differs from the stored one
                            // throws.
                            if (!string.IsNullOrEmpty(item.SHIPPING_ORDER_ID) && item.SHIPPING_ORDER_ID != targetItem.SHIPPING_ORDER_ID)
                            {
                                throw new BusinessException(C.R("OutboundInfoService_000326") ); 
                            }
                            if (!string.IsNullOrEmpty(item.EQIPMENT_STATUS) && item.EQIPMENT_STATUS != targetItem.EQIPMENT_STATUS.ToString())
                            {
                                throw new BusinessException(C.R("OutboundInfoService_000327") ); 
                            }
                            if (!string.IsNullOrEmpty(item.EQUIPMENT_NO) && item.EQUIPMENT_NO != targetItem.EQUIPMENT_NO)
                            {
                                throw new BusinessException(C.R("OutboundInfoService_000328") ); 
                            }
                            // The incoming line is mapped onto a fresh entity and then copied onto
                            // the stored row. The stored row is what gets filled and updated.
                            var detailModel = new shipping_equipment_detail();
                            WmsAutoMapper.Mapper.Map<ShippingEquipmentDetailEditDTO, shipping_equipment_detail>(item, detailModel);
                            DtoUtility.AutoMapper(targetItem, detailModel);
                            this.AutoFillModelData(targetItem);
                            repository.Update(targetItem);
                        }
                    }
                    #endregion

                    #region 出库单udf行处理
                    // The udf row is built from the merged DTO. It is inserted when the order has
                    // no udf row yet, and otherwise copied onto the existing row.
                    shipping_udf udfModel = new shipping_udf();
                    WmsAutoMapper.Mapper.Map(targetOrder, udfModel);
                    shipping_udf udfDb = repository.GetByID<shipping_udf>(orderid);
                    if (udfDb == null)
                    {
                        this.AutoFillModelData(udfModel);
                        repository.Insert(udfModel);
                    }
                    else
                    {
                        DtoUtility.AutoMapper(udfDb, udfModel);
                        this.AutoFillModelData(udfDb);
                        repository.Update(udfDb);
                    }
                    #endregion

                    repository.Update(orderModel);

                    #region 出库单 - 承运商信息
                    var orderTradePartnerModel = repository.GetByID<shipping_trade_partner>(orderid);

                    // The carrier is checked only when CARRIER_ID is not blank. A blank id skips
                    // the check and is still mapped onto the trade partner row.
                    if (!string.IsNullOrWhiteSpace(targetOrder.CARRIER_ID))
                    {
                        var carrierModelList = repository.GetByQuery<carrier>(scd => scd.CARRIER_ID == targetOrder.CARRIER_ID);
                        if (carrierModelList == null || carrierModelList.Count == 0)
                        {
                            throw new BusinessException(C.R("当前仓库不存在【承运商代码：" + targetOrder.CARRIER_ID +"，承运商名称："+ targetOrder.CARRIER_NAME+"】该承运商"));
                        }
                    }

                    // Maps the merged DTO onto the trade partner row that was looked up by the
                    // order id.
                    WmsAutoMapper.Mapper.Map<ShippingOrderEditDTO, shipping_trade_partner>(targetOrder, orderTradePartnerModel);
                    this.AutoFillModelData(orderTradePartnerModel);
                    repository.Update(orderTradePartnerModel);
                    #endregion

                    // The unit of work is committed first, then the transaction. Any exception
                    // raised in the try block rolls the transaction back and is thrown again.
                    unitOfWork.Commit();
                    scope.Commit();
                }
                catch (Exception ex)
                {
                    scope.Rollback();
                    throw ex;
                }
            }
        }

        /// <summary>
        /// 修改出库单校验
        /// </summary>
        /// <param name="order"></param>
        /// <param name="targetOrder"></param>
        private void CheckShippingOrderModify(ShippingOrderEditDTO order, ShippingOrderEditDTO targetOrder)
        {
            // The id is required; then the stored order must exist and must still be in New
            // status.
            if (string.IsNullOrEmpty(order.SHIPPING_ORDER_ID))
            {
                throw new BusinessException(C.R("OutboundInfoService_000329"));
            }
            if (targetOrder == null)
            {
                throw new BusinessException(string.Format(C.R("OutboundInfoService_000330"), order.SHIPPING_ORDER_ID));
            }
            if (targetOrder.ORDER_STATUS_SC != SCM.WMS7.DTO.Enum.CommonStatus.New.ToString())
            {
                throw new BusinessException(string.Format(C.R("OutboundInfoService_000331"), order.SHIPPING_ORDER_ID));
            }
            // Status, owner, origin and type are compared only when the edit supplies them. An
            // empty OWNER_ID passes, but "X" against a stored "Y" throws.
            if (!string.IsNullOrEmpty(order.ORDER_STATUS_SC) && order.ORDER_STATUS_SC != targetOrder.ORDER_STATUS_SC)
            {
                throw new BusinessException(C.R("OutboundInfoService_000332"));
            }
            if (!string.IsNullOrEmpty(order.OWNER_ID) && order.OWNER_ID != targetOrder.OWNER_ID)
            {
                throw new BusinessException(C.R("OutboundInfoService_000333"));
            }
            if (!string.IsNullOrEmpty(order.ORDER_FROM_SC) && order.ORDER_FROM_SC != targetOrder.ORDER_FROM_SC)
            {
                throw new BusinessException(C.R("OutboundInfoService_000334"));
            }
            if (!string.IsNullOrEmpty(order.ORDER_TYPE_SC) && order.ORDER_TYPE_SC != targetOrder.ORDER_TYPE_SC)
            {
                throw new BusinessException(C.R("OutboundInfoService_000335"));
            }
            // The comparison is skipped when CLOSED_DATE renders as an empty string, which is what
            // a null nullable date gives.
            if (!string.IsNullOrEmpty(order.CLOSED_DATE.ToString()) && order.CLOSED_DATE != targetOrder.CLOSED_DATE)
            {
                throw new BusinessException(C.R("OutboundInfoService_000336"));
            }
            // SKU_COUNT is compared only when it is above zero, so 0 means "not supplied".
            if (order.SKU_COUNT > 0 && order.SKU_COUNT != targetOrder.SKU_COUNT)
            {
                throw new BusinessException(C.R("OutboundInfoService_000337"));
            }
        }
    }
}
