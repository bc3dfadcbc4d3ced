/*
 * Builds warehouse inbound receipts and outbound shipping orders from receipt data, each in its
 * own database transaction, and reports each outcome as a SyncResult. OneClickReceiptShipping
 * gives the incoming DTO a new receipt ID and fills every detail line from cached SKU, pack and
 * SKU rule data. It converts expected quantities to base units and then hands the DTO to
 * ThreadSaveReceipt. ThreadSaveReceipt and ThreadSaveShipping each set the log transaction ID and
 * the login user, and resolve a processor and unit of work from a child container built from the
 * warehouse config. SaveShippingByReceipt creates shipping orders in a batch for stored receipts
 * and skips receipts whose ID already appears in a shipping order's SO_UDF20.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.Framework.Core.Validate;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 制单/送货(深圳联报)
    /// </summary>
    public partial class EvtatroService : BaseService, IEvtatroService
    {
        #region 取消香港入库单直接审核功能需求设计

        #region 一键接收和接收方法.Begin
        /// <summary>
        /// 一键 接收和接收
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        public List<SyncResult> OneClickReceiptShipping(ReceiptEditDTO dto)
        {
            // Start time used only to log elapsed milliseconds at each stage.
            DateTime begin = DateTime.Now;
            List<SyncResult> result = new List<SyncResult>();
            #region 解析前端发来的数据
            // The same config object is used for number generation here and is passed to
            // ThreadSaveReceipt, which builds its child container from it.
            var whQuery = unity.Resolve<WHConfigQueryDTO>();

            // When the owner is not found, the prefix falls back to an empty string. For example,
            // prefix "A" and generated number "0001" give RECEIPT_ID "A0001".
            var owner = repo.GetByID<owner>(dto.OWNER_ID);

            dto.RECEIPT_ID = (owner?.ASN_ALPHA_PREFIX ?? string.Empty) +
            NextNumGenService.GetInstance().GenNextNumStr("RECEIPT", whQuery);
            // The SKU owner defaults to the owner, so the SKU rule lookup keyed by SKU_OWNER_ID
            // below uses the owner when none is given.
            if (string.IsNullOrEmpty(dto.SKU_OWNER_ID))
            {
                dto.SKU_OWNER_ID = dto.OWNER_ID;
            }
            // The receipt ID doubles as the log transaction ID, so every log line of this call and
            // of ThreadSaveReceipt shares it.
            var logId = dto.RECEIPT_ID;
            LogEx.SetTransactionId(logId);
            // With a null or empty detail list, enrichment is skipped and the DTO goes straight to
            // saving.
            if (dto.ReceiptDetailList != null && dto.ReceiptDetailList.Any())
            {
                try
                {

                    #region 传入数据包装维护

                    var skuPackService = unity.Resolve<ISkuPackService>();
                    // Distinct SKU IDs are loaded into the owner cache once, so GetSku and
                    // GetSkuRule inside the loop read from the cache.
                    List<string> packs = dto.ReceiptDetailList.GroupBy(g => g.SKU_ID).Select(s => s.Key).ToList();
                    var conInfo = unity.Resolve<CacheOwnerInfo>();
                    conInfo.AddSkus(dto.OWNER_ID, packs.ToArray());
                    conInfo.AddSkuRules(dto.OWNER_ID, packs.ToArray());
                    // Given pack IDs are registered in one batch, with nulls removed and
                    // duplicates dropped, before the per-line Init calls.
                    skuPackService.Register2(dto.ReceiptDetailList.Select(s => s.PACK_ID).RemoveNull().Distinct().ToList());
                    foreach (var rDText in dto.ReceiptDetailList)
                    {
                        // Header values are copied onto every line, so each line carries the
                        // header's receipt, owner and SKU owner.
                        rDText.RECEIPT_ID = dto.RECEIPT_ID;
                        rDText.OWNER_ID = dto.OWNER_ID;
                        rDText.SKU_OWNER_ID = dto.SKU_OWNER_ID;
                        var sku = conInfo.GetSku(rDText.OWNER_ID, rDText.SKU_ID);

                        //补充skuid对应的skuname和包装ID明细
                        rDText.SKU_NAME = string.IsNullOrEmpty(rDText.SKU_NAME) ? sku.SKU_NAME : rDText.SKU_NAME;
                        // A blank pack ID takes the SKU's default pack, which Init then loads.
                        rDText.PACK_ID = string.IsNullOrEmpty(rDText.PACK_ID) ? sku.PACK_ID : rDText.PACK_ID;


                        //通过给予包装ID找到可用的明细
                        skuPackService.Init(rDText.PACK_ID);
                        // Lines fail if the pack is unknown or has no each-unit pack, because the
                        // each-unit is the base for all conversion below.
                        if (!skuPackService.HasPack)
                        {
                            throw new BusinessException(rDText.PACK_ID + "," + C.R("VAS_000253"));
                        }

                        if (skuPackService.EAPack == null)
                        {
                            throw new BusinessException(C.R("sku:" + rDText.SKU_ID + "," + "包装:" + rDText.PACK_ID + "," + C.R("包装单位不存在")));
                        }
                        // The each-unit UOM becomes the default for both EA_UOM_ID and UOM_ID when
                        // the line leaves them blank.
                        string eauom = skuPackService.EAPack.UOM_ID;

                        rDText.EA_UOM_ID = string.IsNullOrEmpty(rDText.EA_UOM_ID) ? eauom : rDText.EA_UOM_ID;
                        rDText.UOM_ID = string.IsNullOrEmpty(rDText.UOM_ID) ? eauom : rDText.UOM_ID;

                        // The pack entry for the line's own unit supplies the conversion rate to
                        // base units.
                        var packItem = skuPackService.GetPackByUom(rDText.UOM_ID);
                        if (packItem == null)
                        {
                            throw new Exception(C.R("sku:" + rDText.SKU_ID + "," + "包装:" + rDText.PACK_ID + "," + "单位" + rDText.UOM_ID + "," + "包装维护有误"));
                        }

                        // A null PACK_QTY throws here, and the catch below turns that into a
                        // BusinessException.
                        var packQty = packItem.PACK_QTY.Value;

                        rDText.PACK_QTY = packQty;//换算率
                        // For example, EXPECTED_QTY 3 in a unit with PACK_QTY 12 becomes 36. From
                        // here on, expected quantity is in base units, and the totals below
                        // multiply by it.
                        rDText.EXPECTED_QTY = rDText.EXPECTED_QTY * packQty;//预计入库数量根据原单位乘换算率

                        var skurule = conInfo.GetSkuRule(rDText.SKU_OWNER_ID, rDText.SKU_ID);
                        // The SKU rule is required because it supplies the default unit price.
                        if (skurule == null) { throw new Exception(C.R("sku:" + rDText.SKU_ID + ",SKU_RULE信息缺失")); }

                        //体积重量
                        rDText.LENGTH = rDText.LENGTH != null && rDText.LENGTH != 0 ? rDText.LENGTH : sku.LENGTH;
                        // Together with LENGTH above, a null or zero line value counts as missing
                        // and is replaced by the SKU master value. Unit price falls back to the
                        // SKU rule's PO_PRICE.
                        rDText.WIDTH = rDText.WIDTH != null && rDText.WIDTH != 0 ? rDText.WIDTH : sku.WIDTH;
                        rDText.HEIGHT = rDText.HEIGHT != null && rDText.HEIGHT != 0 ? rDText.HEIGHT : sku.HEIGHT;
                        rDText.VOLUME = rDText.VOLUME != null && rDText.VOLUME != 0 ? rDText.VOLUME : sku.VOLUME;
                        rDText.GROSS_WGT = rDText.GROSS_WGT != null && rDText.GROSS_WGT != 0 ? rDText.GROSS_WGT : sku.GROSS_WGT;
                        rDText.NET_WGT = rDText.NET_WGT != null && rDText.NET_WGT != 0 ? rDText.NET_WGT : sku.NET_WGT;
                        rDText.UNIT_PRICE = rDText.UNIT_PRICE != null && rDText.UNIT_PRICE != 0 ? rDText.UNIT_PRICE : skurule.PO_PRICE;
                        // Totals are computed after the per-unit values are filled, so they use
                        // the defaulted values. For example, GROSS_WGT 0.5 with converted
                        // EXPECTED_QTY 36 gives TOTAL_GROSS_WGT 18, unless the line already
                        // carried a nonzero total.
                        rDText.TOTAL_GROSS_WGT = rDText.TOTAL_GROSS_WGT != null && rDText.TOTAL_GROSS_WGT != 0 ? rDText.TOTAL_GROSS_WGT : rDText.GROSS_WGT * rDText.EXPECTED_QTY;
                        rDText.TOTAL_NET_WGT = rDText.TOTAL_NET_WGT != null && rDText.TOTAL_NET_WGT != 0 ? rDText.TOTAL_NET_WGT : rDText.NET_WGT * rDText.EXPECTED_QTY;
                        rDText.TOTAL_VOLUME = rDText.TOTAL_VOLUME != null && rDText.TOTAL_VOLUME != 0 ? rDText.TOTAL_VOLUME : rDText.VOLUME * rDText.EXPECTED_QTY;
                        rDText.TOTAL_AMOUNT = rDText.TOTAL_AMOUNT != null && rDText.TOTAL_AMOUNT != 0 ? rDText.TOTAL_AMOUNT : rDText.UNIT_PRICE * rDText.EXPECTED_QTY;
                    }
                    #endregion
                }
                catch (Exception e)
                {
                    // Any enrichment failure is written to the text log as message, inner
                    // exception and stack trace, then rethrown as a BusinessException with only
                    // the message, so no receipt is saved.
                    CommonMethod.InsertTxt("订单明细组织异常1：" + e.Message, "");
                    CommonMethod.InsertTxt("订单明细组织异常2：" + e.InnerException.JsonSerializer(), "");
                    CommonMethod.InsertTxt("订单明细组织异常3：" + e.StackTrace, "");
                    throw new BusinessException(e.Message);
                }

            }
            #endregion

            try
            {
                LogEx.LogInfo($"ThreadSaveReceipt, 开始生成入库单:{(DateTime.Now - begin).TotalMilliseconds}ms");
                // The login user and session are read here and passed in, because
                // ThreadSaveReceipt sets them itself from its parameters.
                var loginUser = UserContext.GetLoginUser();
                var sessionId = UserContext.GetUserSessionID();

                // ThreadSaveReceipt reports processing failures as an IS_OK "N" result instead of
                // throwing, so the list returned has one entry. Only exceptions raised before its
                // try blocks reach the catch below.
                result.Add(ThreadSaveReceipt(dto, whQuery, loginUser, sessionId, logId));

                LogEx.LogInfo($"ThreadSaveReceipt, 生成入库单完成:{(DateTime.Now - begin).TotalMilliseconds}ms");
            } catch (Exception e)
            {
                CommonMethod.InsertTxt("线程执行异常1：" + e.Message, "");
                CommonMethod.InsertTxt("线程执行异常2：" + e.InnerException.JsonSerializer(), "");
                CommonMethod.InsertTxt("线程执行异常3：" + e.StackTrace, "");
                throw new BusinessException(e.Message);
            }
            // Logs the total elapsed time of the whole call.
            LogEx.LogInfo($"OneClickReceiptShipping, transaction.Commit提交耗时:{(DateTime.Now - begin).TotalMilliseconds}ms");
            return result;
        }
        #endregion

        #region 线程执行入库方法.Begin
        /// <summary>
        /// 线程执行入库方法
        /// </summary>
        /// <param name="dto">入库单DTO</param>
        /// <param name="wh">统一配置对象</param>
        /// <param name="loginUser">登陆用户</param>
        /// <param name="userssid">会话ID</param>
        /// <param name="logId">日志ID</param>
        /// <returns></returns>
        public SyncResult ThreadSaveReceipt(ReceiptEditDTO dto, WHConfigQueryDTO wh, DTO_LOGIN_USER_INFO loginUser, string userssid, string logId)
        {
            // The transaction ID and login user are set again from the parameters, so this method
            // does not depend on the caller's context for them.
            LogEx.SetTransactionId(logId);
            DateTime begin = DateTime.Now;
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // A child container per call gives this save its own processor and unit of work, which
            // are disposed when the using block ends.
            using (var childContainer = UnityTool.GetCreateChildContainer(wh))
            {
                try
                {
                    var inboundToOuntBoundProcessor = childContainer.Resolve<InboundToOuntBoundProcessor2>();
                    var unitofWork = childContainer.Resolve<UnitOfWork<scmwmsContext>>();
                    // The receipt is created with R_UDF20 "N" and status Received.
                    // ThreadSaveShipping instead puts the receipt ID in R_UDF20.
                    dto.R_UDF20 = "N";
                    dto.RECEIPT_STATUS_SC = ReceiptStatus.Received.ToString();

                    inboundToOuntBoundProcessor.SetReceiptEditDto(dto);
                    inboundToOuntBoundProcessor.SetReceiptDetails(dto.ReceiptDetailList);

                    // The transaction is opened on the unit of work's own context, so the
                    // processor's changes and this commit share one connection.
                    using (var inboundTransaction = unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            // The ID returned by RCreate becomes DATA_ID of the success result.
                            var result = inboundToOuntBoundProcessor.RCreate();

                            // The unit of work is committed before the database transaction, so
                            // pending changes reach the database inside the transaction.
                            unitofWork.Commit(true);
                            inboundTransaction.Commit();

                            LogEx.LogInfo($"OneClickReceiptShipping,inboundToOutBoundProcessor.Create入库订单创建耗时:{(DateTime.Now - begin).TotalMilliseconds}ms");
                            return new SyncResult { DATA_ID = result, IS_OK = "Y" };
                        }
                        catch (Exception e)
                        {
                            // A failure while resetting or rolling back is only logged at debug
                            // level, so the exception that is rethrown stays the original one.
                            try
                            {
                                unitofWork.Reset();
                                inboundTransaction.Rollback();
                            }
                            catch (Exception ex)
                            {
                                LogEx.LogDebug(ex.Message);
                            }
                            throw e;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is logged to the text log and error log and returned as IS_OK
                    // "N" with an empty DATA_ID and the message, not thrown.
                    CommonMethod.InsertTxt("入库单异常1：" + ex.Message, "");
                    CommonMethod.InsertTxt("入库单异常2：" + ex.InnerException.JsonSerializer(), "");
                    CommonMethod.InsertTxt("入库单异常3：" + ex.StackTrace, "");
                    LogEx.LogError(ex);
                    return new SyncResult { DATA_ID = "", IS_OK = "N", ERROR_MSG = ex.Message };
                }
            }
        }
        #endregion

        #region 创建出库单接口.Begin
        /// <summary>
        /// 创建出库单接口
        /// </summary>
        /// <param name="dto">出库单DTO</param>
        /// <param name="wh">统一配置文件对象</param>
        /// <param name="loginUser">登陆用户</param>
        /// <param name="userssid">会话ID</param>
        /// <param name="logId">日志ID</param>
        /// <returns></returns>
        public SyncResult ThreadSaveShipping(ReceiptEditDTO dto, WHConfigQueryDTO wh, DTO_LOGIN_USER_INFO loginUser, string userssid, string logId)
        {
            LogEx.SetTransactionId(logId);
            DateTime begin = DateTime.Now;
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            using (var childContainer = UnityTool.GetCreateChildContainer(wh))
            {
                try
                {
                    var inboundToOuntBoundProcessor = childContainer.Resolve<InboundToOuntBoundProcessor2>();
                    var unitofWork = childContainer.Resolve<UnitOfWork<scmwmsContext>>();

                    // Restricts the processor to receipts in Received status, the status both save
                    // methods set on the DTO.
                    inboundToOuntBoundProcessor.RestrictReceiptStatus = new List<int> { ReceiptStatus.Received };
                    // The receipt ID goes into R_UDF20. SaveShippingByReceipt sets R_UDF20 the
                    // same way and checks SO_UDF20 against receipt IDs.
                    dto.R_UDF20 = dto.RECEIPT_ID;
                    dto.RECEIPT_STATUS_SC = ReceiptStatus.Received.ToString();
                    if (!string.IsNullOrEmpty(dto.CUSTOMER_ID))
                    {
                        // The customer is looked up and set only when the DTO names one.
                        var customer = repo.GetByID<customer>(dto.CUSTOMER_ID);
                        inboundToOuntBoundProcessor.SetCustomer(customer);
                    }
                    // The processor receives the receipt three ways: as a mapped receipt entity,
                    // as the DTO, and as its detail lines.
                    inboundToOuntBoundProcessor.SetReceipt(WmsAutoMapper.Mapper.Map<ReceiptEditDTO, receipt>(dto));
                    inboundToOuntBoundProcessor.SetReceiptEditDto(dto);
                    inboundToOuntBoundProcessor.SetReceiptDetails(dto.ReceiptDetailList);
                    inboundToOuntBoundProcessor.IsMappingOrderUDF = true;
                    inboundToOuntBoundProcessor.IsPassOnUdfDetail = true;
                    inboundToOuntBoundProcessor.IsAutoCreateID = false;
                    // The shipping order is created with default status Shipped, and its ID is not
                    // generated automatically.
                    inboundToOuntBoundProcessor.SetDefStatus(OrderStatus.Shipped.ToString());

                    using (var shippingTransaction = unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            // The ID returned by Create becomes DATA_ID of the success result.
                            var result = inboundToOuntBoundProcessor.Create();

                            unitofWork.Commit(true);
                            shippingTransaction.Commit();

                            LogEx.LogInfo($"OneClickReceiptShipping,inboundToOutBoundProcessor.Create出库订单创建耗时:{(DateTime.Now - begin).TotalMilliseconds}ms");
                            return new SyncResult { DATA_ID = result, IS_OK = "Y" };
                        }
                        catch (Exception e)
                        {
                            try
                            {
                                unitofWork.Reset();
                                shippingTransaction.Rollback();
                            }
                            catch (Exception ex)
                            {
                                LogEx.LogDebug(ex.Message);
                            }
                            throw e;
                        }
                    }

                }
                catch (Exception ex)
                {
                    // As in ThreadSaveReceipt, every failure is logged and returned as an IS_OK
                    // "N" result rather than thrown.
                    CommonMethod.InsertTxt("出库单异常1：" + ex.Message, "");
                    CommonMethod.InsertTxt("出库单异常2：" + ex.InnerException.JsonSerializer(), "");
                    CommonMethod.InsertTxt("出库单异常3：" + ex.StackTrace, "");
                    LogEx.LogError(ex);
                    return new SyncResult { DATA_ID = "", IS_OK = "N", ERROR_MSG = ex.Message };
                }
            }
        }
        #endregion

        #region 优化后的方法
        /// <summary>
        /// One processor from this service's container is reused for all receipts. Each receipt
        /// runs in its own transaction, and a failed receipt is recorded while the loop goes on to
        /// the next.
        /// </summary>
        public List<SyncResult> SaveShippingByReceipt(List<string> receiptIds)
        {
            var result = new List<SyncResult>();
            #region 只执行未生成出库单的
            // Receipts whose ID already appears in a shipping order's SO_UDF20 are reported as "N"
            // with that shipping order's ID and then dropped. For example, with IDs A, B and C and
            // a shipping order for B, only A and C are processed.
            var existsShipping = repo.GetByIDs<shipping_udf>(n => n.SO_UDF20, receiptIds, false);
            foreach (var dd in existsShipping)
            {
                result.Add(new SyncResult { DATA_ID = dd.SHIPPING_ORDER_ID, IS_OK = "N", ERROR_MSG = "已存在" });
            }
            var cdd = existsShipping.Select(n => n.SO_UDF20);
            receiptIds = receiptIds.Except(cdd).ToList();
            // If every receipt already has a shipping order, only the "already exists" entries are
            // returned.
            if (!receiptIds.Any())
            {
                return result;
            }
            #endregion

            var inboundToOuntBoundProcessor = unity.Resolve<InboundToOuntBoundProcessor2>();
            #region 获取必要数据
            var receipts = repo.GetByIDs<receipt>(n => n.RECEIPT_ID, receiptIds, false);
            // Customer IDs come from the receipts' trade partner rows, with nulls removed and
            // duplicates dropped, so each customer is loaded once.
            var customerIds = repo.GetByIDs<receipt_trade_partner>(n => n.RECEIPT_ID, receiptIds, false).Select(n => n.CUSTOMER_ID).RemoveNull().Distinct().ToList();
            var customers = repo.GetByIDs<customer>(n => n.CUSTOMER_ID, customerIds, false);
            // All headers, view rows and detail rows are loaded up front for the whole batch and
            // matched in memory inside the loop.
            var receiptLists = repo.GetByIDs<v_receipt_list>(n => n.RECEIPT_ID, receiptIds, true);
            var receiptDetailLists = repo.GetByIDs<v_receipt_detail_list>(n => n.RECEIPT_ID, receiptIds, false);
            #endregion
            #region 循环处理数据
            string shippingID = string.Empty;
            foreach (var item in receipts)
            {
                // Because the processor is shared, every setter runs again for each receipt,
                // including SetCustomer with null, so no value carries over from the previous
                // receipt.
                inboundToOuntBoundProcessor.SetReceipt(item);
                var reciptdto = receiptLists.First(n => n.RECEIPT_ID == item.RECEIPT_ID);
                // R_UDF20 is set on the view row before it is mapped to the DTO, so the DTO
                // carries the receipt ID.
                reciptdto.R_UDF20 = reciptdto.RECEIPT_ID;
                if (!string.IsNullOrEmpty(reciptdto.CUSTOMER_ID))
                {
                    inboundToOuntBoundProcessor.SetCustomer(customers.First(n => n.CUSTOMER_ID == reciptdto.CUSTOMER_ID));
                }
                else
                {
                    inboundToOuntBoundProcessor.SetCustomer((customer)null);
                }
                inboundToOuntBoundProcessor.SetReceiptEditDto(WmsAutoMapper.Mapper.Map<v_receipt_list, ReceiptEditDTO>(reciptdto, new ReceiptEditDTO()));

                // Only this receipt's detail rows are mapped and handed to the processor.
                var details = receiptDetailLists.Where(n => n.RECEIPT_ID == item.RECEIPT_ID).ToList();
                inboundToOuntBoundProcessor.SetReceiptDetails(WmsAutoMapper.Mapper.Map<List<v_receipt_detail_list>, List<ReceiptDetailEditDTO>>(details, new List<ReceiptDetailEditDTO>()));

                inboundToOuntBoundProcessor.IsMappingOrderUDF = true;
                inboundToOuntBoundProcessor.IsPassOnUdfDetail = true;
                inboundToOuntBoundProcessor.IsAutoCreateID = false;
                inboundToOuntBoundProcessor.SetDefStatus(OrderStatus.Shipped.ToString());
                using (var shippingTransaction = unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        // Create runs inside this receipt's own transaction, so a failure affects
                        // only this receipt.
                        shippingID = inboundToOuntBoundProcessor.Create();

                        unitofWork.Commit(true);
                        shippingTransaction.Commit();
                        result.Add(new SyncResult { DATA_ID = shippingID, IS_OK = "Y" });
                    }
                    catch (Exception e)
                    {
                        // On failure the result records the receipt ID, not a shipping ID, and the
                        // loop continues with the next receipt.
                        unitofWork.Reset();
                        shippingTransaction.Rollback();
                        result.Add(new SyncResult { DATA_ID = item.RECEIPT_ID, IS_OK = "N", ERROR_MSG = e.Message });
                        continue;
                    }
                }
            }

            #endregion
            // Results list the "already exists" entries first, then one entry per processed
            // receipt in the order the receipts were loaded.
            return result;
        }
        #endregion

        #endregion
    }
}
