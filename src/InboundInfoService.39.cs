/*
 * Turns completed inbound receipts into outbound shipping orders and marks each source receipt so
 * it is not converted again. GenerateShippingOrder loads every receipt-related row for the given
 * IDs in bulk. A first pass then checks each receipt and maps its header, UDFs and received lines
 * into a ShippingOrderEditDTO; a receipt that throws gets a failed SyncResult instead of an order.
 * A second pass saves the built orders one at a time through OutboundInfoService inside a single
 * ReadCommitted transaction, and writes the new order ID onto the receipt UDF. GetOrderType
 * supplies the order type by remapping the receipt type through active ReceiptType code rows.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.Framework.Interface;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions.EasyUIExtension.DataGrid.TreeGrid;
using Quantum.FrameWorkCore.Extensions.EasyUIExtension.DataGrid.Model;
using Quantum.FrameWorkCore.Extensions.EasyUIExtension.Json;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.Utils.ExpressionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Cloud.DTO.WMS7;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.DataReport;
using SCM.WMS7.DTO.DbOperation;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.EDI;
using SCM.WMS7.DTO.ElectronicForm;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Integration;
using SCM.WMS7.DTO.InterfaceInOut;
using SCM.WMS7.DTO.Labor;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Stock;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Labor;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 入库单详情Service
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        #region 生成出库单

        /// <summary>
        /// 根据入库单生成出库单
        /// </summary>
        /// <param name="receiptIds">需要生成出库单的入库单号集合</param>
        /// <returns></returns>
        public List<SyncResult> GenerateShippingOrder(List<string> receiptIds,WHConfigQueryDTO wh=null)
        {
            // The default container is used unless a warehouse config is passed, in which case the
            // container is resolved for that warehouse. Every service and repository below is
            // resolved from whichever container was chosen.
            IWmsWorkContext wt = UnityTool.GetUnityContainer() ;
            if(wh!=null)
                wt = UnityTool.GetUnityContainer(ref wh);
            // Holds one SyncResult per processed receipt ID. Failures from the build pass are
            // added first, then one entry for each order the save pass attempts.
            var results = new List<SyncResult>();
            var unitWork = wt.Resolve<UnitOfWork<scmwmsContext>>();
            var outService = wt.Resolve<OutboundInfoService>();
            var crudDao = wt.Resolve<CrudRepositoryBase>();
            // Every lookup is a bulk query keyed by the input IDs, so the loops below only filter
            // in-memory lists. If an ID appears twice in receiptIds, the loop builds two orders
            // for it, because the Y marker is only written in the save pass.
            List<receipt> receiptModels = crudDao.GetByIDs<receipt>(n => n.RECEIPT_ID, receiptIds, true);
            // 取出入库单信息
            var receiptTypes = receiptModels.Select(n => n.RECEIPT_TYPE_SC).Distinct().ToList();
            // Owners are fetched by SKU_OWNER_ID, and the loop looks up the owner by that same
            // field to choose the order number prefix.
            var ownerIds = receiptModels.Select(n => n.SKU_OWNER_ID).Distinct().ToList();
            // Only active ReceiptType code rows for the receipt types actually present are loaded.
            // GetOrderType searches only this list, so a receipt type with no active row passes
            // through unchanged.
            List<sys_code_detail> codeDetails = crudDao.GetByQuery<sys_code_detail>(n => n.SYS_CODE_TYPE == "ReceiptType" && receiptTypes.Contains(n.SYS_CODE) && n.IS_ACTIVE.Equals("Y"), true, false);
            List<receipt_udf> receiptUdfs = crudDao.GetByIDs<receipt_udf>(n => n.RECEIPT_ID, receiptIds, false);
            List<receipt_trade_partner> receiptPartners = crudDao.GetByIDs<receipt_trade_partner>(n => n.RECEIPT_ID, receiptIds, true);
            List<receipt_detail_history> receiptDetails = crudDao.GetByIDs<receipt_detail_history>(n => n.RECEIPT_ID, receiptIds, true);//取出入库单明细，在后面循环中根据出库单生成明细，则不取在循环中了，减少循环次数
            // Line UDF rows are matched to lines later by RECEIPT_ID plus LINE_ID. A line with no
            // matching row simply gets no SOD_UDF values.
            List<receipt_detail_udf> receiptDetailUDFS = crudDao.GetByIDs<receipt_detail_udf>(n => n.RECEIPT_ID, receiptIds, true);
            List<owner> owners = crudDao.GetByIDs<owner>(n => n.OWNER_ID, ownerIds, false);
            var orders = new List<ShippingOrderEditDTO>();
            // These current* variables sit outside the loop and are overwritten on every
            // iteration. currentReceiptUDF is reused again in the save pass to stamp the receipt.
            receipt currentReceipt = null;
            receipt_udf currentReceiptUDF = null;
            receipt_trade_partner currentPartner = null;
            receipt_detail_udf currentDetailUDF = null;
            owner currentOwner = null;
            #region 生成出库单的基础数据
            // Each receipt is checked and mapped inside its own try block, so one bad receipt is
            // reported and skipped without stopping the others. Only orders that were fully built
            // go on to the save pass.
            foreach (var receiptId in receiptIds)
            {
                try
                {
                    currentReceipt = receiptModels.FirstOrDefault(n => n.RECEIPT_ID == receiptId);
                    if (currentReceipt == null)
                        throw new BusinessException(C.R("入库单" + receiptId + "不存在"));
                    // Only Received or Closed receipts qualify. For example, a Received receipt
                    // passes whatever its total quantity, while a Closed receipt with
                    // TOTAL_RECEIVED_QTY 0 is rejected by the next check.
                    if (currentReceipt.RECEIPT_STATUS_SC != ReceiptStatus.Received && currentReceipt.RECEIPT_STATUS_SC != CommonStatus.Closed)
                        throw new BusinessException(C.R("入库单" + receiptId + "不是收货完成或者关闭状态，不能生成出库单！"));
                    if (currentReceipt.RECEIPT_STATUS_SC == CommonStatus.Closed && currentReceipt.TOTAL_RECEIVED_QTY <= 0)//已关闭的需要判断总收货数量是否大于0
                        throw new BusinessException(C.R("入库单" + receiptId + "收货量必须大于0！【PS:关闭状态下，收货量必须大于0 】"));
                    currentReceiptUDF = receiptUdfs.FirstOrDefault(n => n.RECEIPT_ID == receiptId);
                    currentPartner = receiptPartners.FirstOrDefault(n => n.RECEIPT_ID == receiptId);
                    // Both rows are required because the order header copies the customer and
                    // return vendor from the partner row and all thirty UDFs from the UDF row.
                    if (currentReceiptUDF == null || currentPartner == null)
                        throw new BusinessException(C.R("入库单" + receiptId + "数据有误"));
                    // R_UDF30 = Y is the marker the save pass writes after an order is created.
                    // This check therefore stops a receipt from being converted a second time.
                    if ("Y".Equals(currentReceiptUDF.R_UDF30))
                        throw new BusinessException(C.R("入库单"+ receiptId +"自定义30值不能为Y！"));
                    var currentDetailHistorys = receiptDetails.Where(s => s.RECEIPT_ID == receiptId && s.RECEIVED_QTY > 0).ToList();//过滤掉没有实际收货的明细
                    // First throws when no loaded owner matches the receipt's SKU_OWNER_ID. The
                    // catch below turns that into a failed result for this receipt only.
                    currentOwner = owners.First(n => n.OWNER_ID == currentReceipt.SKU_OWNER_ID);

                    //创建出库单
                    var order = new ShippingOrderEditDTO { ShippingOrderDetailList = new List<ShippingOrderDetailEditDTO>() };
                    order.WH_ID = currentReceipt.WH_ID;
                    // The order ID is the owner's SO_ALPHA_PREFIX followed by the next
                    // SHIPPING_ORDER number. It is generated here, while the order is being built,
                    // before any save is attempted.
                    order.SHIPPING_ORDER_ID = (currentOwner != null ? currentOwner.SO_ALPHA_PREFIX : "")
                        + NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_ORDER", null);
                    order.SHIPPING_ORDER_SOURCE_SC = currentReceipt.RECEIPT_ORDER_SOURCE_SC;
                    order.EXTERNAL_ORDER_ID = currentReceipt.EXTERNAL_RECEIPT_ID;
                    // EXTERNAL_ORDER_ID2 carries the source receipt ID. The save pass uses it both
                    // to label each result and to find the receipt UDF row to stamp.
                    order.EXTERNAL_ORDER_ID2 = currentReceipt.RECEIPT_ID;
                    order.CUSTOMER_ID = currentPartner.CUSTOMER_ID;
                    order.RETURN_VENDOR_ID = currentPartner.VENDOR_ID;
                    order.SO_ID = currentReceipt.PO_ID;
                    // The order type is the receipt type, unless its active ReceiptType code row
                    // defines a replacement in SCD_UDF3.
                    order.ORDER_TYPE_SC = GetOrderType(currentReceipt, codeDetails);
                    order.OWNER_ID = currentReceipt.OWNER_ID;
                    order.SHIPPING_ORDER_SOURCE_SC = currentReceipt.RECEIPT_ORDER_SOURCE_SC;
                    order.ORDER_FROM_SC = currentReceipt.RECEIPT_FROM_SC;
                    order.APPOINTMENT_ORDER_ID= currentReceipt.APPOINTMENT_ORDER_ID;
                    // When the receipt has no expected arrival date, REQUEST_SHIP_DATE is left at
                    // its default value.
                    if (currentReceipt.EXPECTED_ARRIVAL_DATE != null)
                        order.REQUEST_SHIP_DATE = currentReceipt.EXPECTED_ARRIVAL_DATE.Value;
                    // Receipt header UDFs 1 to 30 map one-to-one onto order UDFs. SO_UDF30
                    // therefore copies a value that the earlier check has already ensured is not
                    // Y.
                    order.SO_UDF1 = currentReceiptUDF.R_UDF1;
                    order.SO_UDF2 = currentReceiptUDF.R_UDF2;
                    order.SO_UDF3 = currentReceiptUDF.R_UDF3;
                    order.SO_UDF4 = currentReceiptUDF.R_UDF4;
                    order.SO_UDF5 = currentReceiptUDF.R_UDF5;
                    order.SO_UDF6 = currentReceiptUDF.R_UDF6;
                    order.SO_UDF7 = currentReceiptUDF.R_UDF7;
                    order.SO_UDF8 = currentReceiptUDF.R_UDF8;
                    order.SO_UDF9 = currentReceiptUDF.R_UDF9;
                    order.SO_UDF10 = currentReceiptUDF.R_UDF10;
                    order.SO_UDF11 = currentReceiptUDF.R_UDF11;
                    order.SO_UDF12 = currentReceiptUDF.R_UDF12;
                    order.SO_UDF13 = currentReceiptUDF.R_UDF13;
                    order.SO_UDF14 = currentReceiptUDF.R_UDF14;
                    order.SO_UDF15 = currentReceiptUDF.R_UDF15;
                    order.SO_UDF16 = currentReceiptUDF.R_UDF16;
                    order.SO_UDF17 = currentReceiptUDF.R_UDF17;
                    order.SO_UDF18 = currentReceiptUDF.R_UDF18;
                    order.SO_UDF19 = currentReceiptUDF.R_UDF19;
                    order.SO_UDF20 = currentReceiptUDF.R_UDF20;
                    order.SO_UDF21 = currentReceiptUDF.R_UDF21;
                    order.SO_UDF22 = currentReceiptUDF.R_UDF22;
                    order.SO_UDF23 = currentReceiptUDF.R_UDF23;
                    order.SO_UDF24 = currentReceiptUDF.R_UDF24;
                    order.SO_UDF25 = currentReceiptUDF.R_UDF25;
                    order.SO_UDF26 = currentReceiptUDF.R_UDF26;
                    order.SO_UDF27 = currentReceiptUDF.R_UDF27;
                    order.SO_UDF28 = currentReceiptUDF.R_UDF28;
                    order.SO_UDF29 = currentReceiptUDF.R_UDF29;
                    order.SO_UDF30 = currentReceiptUDF.R_UDF30;

                    // Each line history row that kept a positive received quantity becomes exactly
                    // one order line.
                    foreach (var receiptDetailHistoryModel in currentDetailHistorys)
                    {
                        //生成明细

                        var detail = new ShippingOrderDetailEditDTO();
                        detail.RECEIPT_LINE_ID = receiptDetailHistoryModel.RECEIPT_LINE_ID;
                        detail.OWNER_ID = receiptDetailHistoryModel.OWNER_ID;
                        detail.SKU_ID = receiptDetailHistoryModel.SKU_ID;
                        // The order quantity is what was actually received, not what was expected.
                        // For example, a line expected at 10 but received at 6 ships 6, while a
                        // line received at 0 was already filtered out above.
                        detail.ORDER_QTY = receiptDetailHistoryModel.RECEIVED_QTY;
                        detail.PACK_ID = receiptDetailHistoryModel.PACK_ID;
                        detail.UOM_ID = receiptDetailHistoryModel.UOM_ID;
                        detail.EA_UOM_ID = receiptDetailHistoryModel.EA_UOM_ID;
                        detail.LPN_ID = receiptDetailHistoryModel.LPN_ID;
                        detail.VENDOR_ID = receiptDetailHistoryModel.VENDOR_ID;
                        detail.SKU_PROPERTY = receiptDetailHistoryModel.SKU_PROPERTY;
                        detail.RECEIPT_ID = receiptDetailHistoryModel.RECEIPT_ID;
                        detail.EXTERNAL_ORDER_ID = currentReceipt.EXTERNAL_RECEIPT_ID;
                        detail.VOLUME = receiptDetailHistoryModel.VOLUME;
                        detail.GROSS_WGT = receiptDetailHistoryModel.GROSS_WGT;
                        detail.LENGTH = receiptDetailHistoryModel.LENGTH;
                        detail.WIDTH = receiptDetailHistoryModel.WIDTH;
                        detail.HEIGHT = receiptDetailHistoryModel.HEIGHT;
                        detail.LOT_ATTR01 = receiptDetailHistoryModel.LOT_ATTR01;
                        detail.LOT_ATTR02 = receiptDetailHistoryModel.LOT_ATTR02;
                        detail.LOT_ATTR03 = receiptDetailHistoryModel.LOT_ATTR03;
                        detail.LOT_ATTR04 = receiptDetailHistoryModel.LOT_ATTR04;
                        detail.LOT_ATTR05 = receiptDetailHistoryModel.LOT_ATTR05;
                        detail.LOT_ATTR06 = receiptDetailHistoryModel.LOT_ATTR06;
                        detail.LOT_ATTR07 = receiptDetailHistoryModel.LOT_ATTR07;
                        detail.LOT_ATTR08 = receiptDetailHistoryModel.LOT_ATTR08;
                        detail.LOT_ATTR09 = receiptDetailHistoryModel.LOT_ATTR09;
                        detail.LOT_ATTR10 = receiptDetailHistoryModel.LOT_ATTR10;
                        detail.LOT_ATTR11 = receiptDetailHistoryModel.LOT_ATTR11;
                        detail.LOT_ATTR12 = receiptDetailHistoryModel.LOT_ATTR12;
                        detail.LOT_ATTR13 = receiptDetailHistoryModel.LOT_ATTR13;
                        detail.LOT_ATTR14 = receiptDetailHistoryModel.LOT_ATTR14;
                        detail.LOT_ATTR15 = receiptDetailHistoryModel.LOT_ATTR15;
                        detail.LOT_ATTR16 = receiptDetailHistoryModel.LOT_ATTR16;
                        detail.LOT_ATTR17 = receiptDetailHistoryModel.LOT_ATTR17;
                        detail.LOT_ATTR18 = receiptDetailHistoryModel.LOT_ATTR18;
                        detail.LOT_ATTR19 = receiptDetailHistoryModel.LOT_ATTR19;
                        detail.LOT_ATTR20 = receiptDetailHistoryModel.LOT_ATTR20;
                        detail.LOT_ATTR21 = receiptDetailHistoryModel.LOT_ATTR21;
                        detail.LOT_ATTR22 = receiptDetailHistoryModel.LOT_ATTR22;
                        detail.LOT_ATTR23 = receiptDetailHistoryModel.LOT_ATTR23;
                        detail.LOT_ATTR24 = receiptDetailHistoryModel.LOT_ATTR24;
                        detail.LOT_ATTR25 = receiptDetailHistoryModel.LOT_ATTR25;
                        detail.LOT_ATTR26 = receiptDetailHistoryModel.LOT_ATTR26;
                        detail.LOT_ATTR27 = receiptDetailHistoryModel.LOT_ATTR27;
                        detail.LOT_ATTR28 = receiptDetailHistoryModel.LOT_ATTR28;
                        detail.LOT_ATTR29 = receiptDetailHistoryModel.LOT_ATTR29;
                        detail.LOT_ATTR30 = receiptDetailHistoryModel.LOT_ATTR30;
                        detail.FACTORY_CODE = receiptDetailHistoryModel.FACTORY_CODE;
                        detail.STORAGE_LOCATION = receiptDetailHistoryModel.STORAGE_LOCATION;
                        // The match needs both the receipt ID and the line ID, because line IDs
                        // can repeat across receipts. Only UDFs 1 to 20 are carried over to the
                        // order line.
                        currentDetailUDF = receiptDetailUDFS.FirstOrDefault(s => s.RECEIPT_ID == receiptId && s.LINE_ID == receiptDetailHistoryModel.RECEIPT_LINE_ID);
                        if (currentDetailUDF != null)
                        {
                            detail.SOD_UDF1 = currentDetailUDF.RD_UDF1;
                            detail.SOD_UDF2 = currentDetailUDF.RD_UDF2;
                            detail.SOD_UDF3 = currentDetailUDF.RD_UDF3;
                            detail.SOD_UDF4 = currentDetailUDF.RD_UDF4;
                            detail.SOD_UDF5 = currentDetailUDF.RD_UDF5;
                            detail.SOD_UDF6 = currentDetailUDF.RD_UDF6;
                            detail.SOD_UDF7 = currentDetailUDF.RD_UDF7;
                            detail.SOD_UDF8 = currentDetailUDF.RD_UDF8;
                            detail.SOD_UDF9 = currentDetailUDF.RD_UDF9;
                            detail.SOD_UDF10 = currentDetailUDF.RD_UDF10;
                            detail.SOD_UDF11 = currentDetailUDF.RD_UDF11;
                            detail.SOD_UDF12 = currentDetailUDF.RD_UDF12;
                            detail.SOD_UDF13 = currentDetailUDF.RD_UDF13;
                            detail.SOD_UDF14 = currentDetailUDF.RD_UDF14;
                            detail.SOD_UDF15 = currentDetailUDF.RD_UDF15;
                            detail.SOD_UDF16 = currentDetailUDF.RD_UDF16;
                            detail.SOD_UDF17 = currentDetailUDF.RD_UDF17;
                            detail.SOD_UDF18 = currentDetailUDF.RD_UDF18;
                            detail.SOD_UDF19 = currentDetailUDF.RD_UDF19;
                            detail.SOD_UDF20 = currentDetailUDF.RD_UDF20;
                        }
                        order.ShippingOrderDetailList.Add(detail);
                    }

                    // Runs once the header and every line have been filled, right before the order
                    // is queued for saving.
                    CommonMethod.SetDefaultValueForNoCopy(order);
                    orders.Add(order);
                }
                catch (Exception ex)
                {
                    results.Add(new SyncResult()
                    {
                        DATA_ID = receiptId,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            #endregion
            #region 保存出库订单并更新入库单状态
            // ts is rebuilt for each order, so every SaveShippingOrder call handles exactly one
            // order and its outcome can be tied to a single receipt.
            List<object> ts = null;
            // A single ReadCommitted transaction covers every save and receipt stamp in this
            // batch. An exception on any order therefore rolls back all of them, including orders
            // that were already saved.
            using (var ct = unitWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    foreach (var order in orders)
                    {
                        ts = new List<object>();
                        ts.Add(order);
                        var orderResult = outService.SaveShippingOrder("", ts, wt, null, false, false, null, true);
                        // A non-empty result list counts as a failed save. Its first entry is a
                        // list whose second element is read as the error message. The receipt is
                        // then left unstamped, so a later call can try it again.
                        if (orderResult.Count > 0 && orderResult != null)
                        {
                            var orderObj = orderResult[0] as List<object>;
                            results.Add(new SyncResult()
                            {
                                DATA_ID = order.EXTERNAL_ORDER_ID2,
                                IS_OK = "N",
                                ERROR_MSG = orderObj[1].ToString()
                            });
                            continue;
                        }
                        // A matching UDF row exists here because the build pass rejected any
                        // receipt without one.
                        currentReceiptUDF = receiptUdfs.First(n => n.RECEIPT_ID == order.EXTERNAL_ORDER_ID2);
                        // Writing the new order ID to R_UDF29 and Y to R_UDF30 links the receipt
                        // to its order. It also makes the R_UDF30 check reject this receipt on any
                        // later call.
                        currentReceiptUDF.R_UDF29 = order.SHIPPING_ORDER_ID;
                        currentReceiptUDF.R_UDF30 = "Y";
                        results.Add(new SyncResult()
                        {
                            DATA_ID = order.EXTERNAL_ORDER_ID2,
                            IS_OK = "Y"
                        });
                    }
                    // The unit of work is committed first, and only then the transaction opened on
                    // its data context.
                    unitWork.Commit(true);
                    ct.Commit();
                }
                catch (Exception ex)
                {
                    // On any exception, the unit of work's pending changes are reset and the
                    // transaction is rolled back. The new exception carries only the original
                    // message, and none of the collected results reach the caller, not even the
                    // failures from the build pass.
                    unitWork.Reset();//事务管理
                    ct.Rollback();
                    throw new System.Exception(ex.Message);
                }
            }
            
            #endregion
            // Results come back in processing order: failures from the build pass first, then one
            // entry for each order the save pass attempted.
            return results;
        }

        #endregion

        /// <summary>
        /// 获取订单类型: the receipt type, remapped by its ReceiptType code's SCD_UDF3 when that is set.
        /// </summary>
        private string GetOrderType(receipt receiptInfo, List<sys_code_detail> sysCodes)
        {
            // Matches the receipt type against the active ReceiptType rows loaded by the caller.
            // For example, type X with a row whose SCD_UDF3 is Z yields Z; if SCD_UDF3 is empty,
            // or no row matches, the result is X.
            var orderTypeDefinition = sysCodes.FirstOrDefault(n => n.SYS_CODE == receiptInfo.RECEIPT_TYPE_SC);
            return !string.IsNullOrEmpty(orderTypeDefinition?.SCD_UDF3) ? orderTypeDefinition.SCD_UDF3 : receiptInfo.RECEIPT_TYPE_SC;
        }
    }
}
