/*
 * Carries out warehouse operations on one shared repository and unit of work. The first method
 * runs a whole return flow inside one database transaction. It saves a receipt, receives every
 * line at its expected quantity, and turns the received receipt into a shipping order. It then
 * allocates, picks and ships each order line, and commits only when every step has succeeded. The
 * second method loads every inventory transfer header the user may see, in pages of 100, and can
 * keep only those whose configured button step has finished. It attaches each header's lowest-line
 * detail, then applies the caller's paging in memory.
 */
using AutoMapper;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.EntityFrameWorkCore;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Quantum.FWEx.SchemaProvider;
using Quantum.FrameWorkCore.Quantum.FWEx.SchemaProvider.InterFace.DBStruct;
using Quantum.FrameWorkCore.Utility;
using SCM.Cms.DTO.Sys_base_info;
using SCM.Cms.Model.Models;
using SCM.Contract.Business;
using SCM.Contract.Cloud;
using SCM.Contract.Cloud.Model.Kdniao;
using SCM.Contract.Common;
using SCM.Contract.Common.DTO.CommonDTO;
using SCM.Contract.Common.Service.ExceptionLog.DTO;
using SCM.Contract.Common.Service.ExceptionLog.EntityModel;
using SCM.Contract.Configration;
using SCM.Contract.Configration.Service.OmFixBill;
using SCM.Contract.Log;
using SCM.Contract.Mobile;
using SCM.Contract.Mobile.DTO;
using SCM.Contract.RoleManage.Configration;
using SCM.Contract.RoleManage.Configration.Service.Region;
using SCM.Contract.RoleManage.Service.Employees;
using SCM.Contract.TMS7.Service.Appointment;
using SCM.Tms7.Model.Models;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.DTO.Other;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.StaticDictionary;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Service;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Repository.DAO.CacheService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using receipt = SCM.WMS7.Model.Models.receipt;
using receipt_detail = SCM.WMS7.Model.Models.receipt_detail;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class EvtatroService : BaseService, IEvtatroService
    {
        /// <summary>
        /// Returns a list with exactly one entry: IS_OK "Y" with the receipt id on success, or
        /// IS_OK "N" with an empty DATA_ID and the exception message after any failure has rolled
        /// back the whole flow.
        /// </summary>
        public List<SyncResult> OneClickReceiptShipping_old(ReceiptEditDTO dto)
        {
            // Every timing log below measures from this single start point, so each logged figure
            // is cumulative elapsed time, not the cost of that step alone.
            var dtBegin = DateTime.Now;
            var result = new List<SyncResult>();
            // The save, receiving, conversion, allocation, picking and shipping steps all run
            // before the single commit at the end, so a failure at any stage also undoes the
            // receipt created at the start.
            using (var transaction = unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    var whConfigQueryDTO = unity.Resolve<WHConfigQueryDTO>();
                    var _inboundInfoService = unity.Resolve<InboundInfoService>();
                    var inboundToOuntBoundProcessor = unity.Resolve<InboundToOuntBoundProcessor2>();
                    // Limits the inbound-to-outbound conversion to receipts in Received status, so
                    // Create further down must run only after the receiving loop has finished.
                    inboundToOuntBoundProcessor.RestrictReceiptStatus = new List<int>
                    {
                        SCM.WMS7.DTO.Enum.ReceiptStatus.Received
                    };
                    var allocationProcessor = unity.Resolve<AllocationProcessor>();
                    var pickService = unity.Resolve<PickProcessor>();
                    var shippingService = unity.Resolve<ShippingProcessor>();

                    var orders = new List<object>();
                    ReceiptEditDTO reciptdto = new ReceiptEditDTO();
                    // reciptdto now refers to the caller's own dto, so the status "10" set next is
                    // also seen by the caller and by SetReceiptEditDto below.
                    reciptdto = dto;
                    reciptdto.RECEIPT_STATUS_SC = "10";
                    // orders holds exactly one converted row, so SaveReceipt handles this single
                    // receipt.
                    orders.Add(reciptdto.ToConvertValue(false));
                    //生成入库单
                    var tempResult = new List<SyncResult>();
                    // Each returned row carries an error text at index 1; these texts are gathered
                    // below to decide whether to go on.
                    var rtn = _inboundInfoService.SaveReceipt("", orders, unity, null, false, tempResult, true);
                    LogEx.LogInfo($"OneClickReceiptShipping,_inboundInfoService.SaveReceipt创建入库单耗时:{(DateTime.Now - dtBegin).TotalMilliseconds}ms");
                    var msg = string.Empty;
                    // Messages are joined without separators, so rows carrying "A", null and "B"
                    // produce "AB".
                    if (rtn!=null&& rtn.Count>0)
                    {
                        foreach (List<object> row in rtn)
                        {
                            msg += row[1]?.ToString();
                        }
                    }
                    if (!string.IsNullOrEmpty(msg))
                    {
                        // Any non-empty message stops the flow here; the catch below rolls back
                        // and reports the message.
                        throw new BusinessException(msg);
                    }

                    //收货
                            var ReceivingParameter = new ReceivingParameter()
                            {
                                ConvertPackQuantity = false,

                                IsReceiptDateOverCurrentDate = false
                            };
                            // The same options object is shared by every receiving call;
                            // ReloadAllDetails lets the processor re-read all lines of a receipt
                            // from the repository by RECEIPT_ID.
                            var options = new ReceiptOptions()
                            {
                                TrackDetail = true,
                                ReloadAllDetails = order =>
                                {
                                    return  repo.GetByQuery<Model.Models.receipt_detail>(n => n.RECEIPT_ID == order.RECEIPT_ID, true);
                                },
                            };
                            // The receipt lines are read back by the dto's RECEIPT_ID, so this
                            // step depends on SaveReceipt having stored the receipt under that id.
                            var details = repo.GetByQuery<Model.Models.receipt_detail>(x => x.RECEIPT_ID == reciptdto.RECEIPT_ID, true);
                            var udfDetails = repo.GetByQuery<Model.Models.receipt_detail_lot>(x => x.RECEIPT_ID == reciptdto.RECEIPT_ID, true);
                            foreach (var receiptDetail in details)
                            {
                                // User-defined values come from the caller's line with the same
                                // receipt and line id; if there is no such line, or the list is
                                // null, all ten RDH_UDF fields stay null.
                                var udfDetail = dto.ReceiptDetailList?.FirstOrDefault(x => x.RECEIPT_ID == receiptDetail.RECEIPT_ID && x.LINE_ID == receiptDetail.LINE_ID);
                                List<ReceiptDetailHistoryEditDTO> receiptDetailHistoryEditDtos =
                                    new List<ReceiptDetailHistoryEditDTO>();
                                // The whole expected quantity is received at once. Volume and
                                // weights are per-unit values scaled by that quantity: a VOLUME of
                                // 0.5 with EXPECTED_QTY 4 gives 2. When EXPECTED_QTY is null,
                                // these products are null, while EXPECTED_QTY itself falls back to
                                // 0.
                                receiptDetailHistoryEditDtos.Add(new ReceiptDetailHistoryEditDTO()
                                {
                                    RECEIPT_ID = receiptDetail.RECEIPT_ID,
                                    RECEIPT_LINE_ID = receiptDetail.LINE_ID,
                                    OWNER_ID = receiptDetail.OWNER_ID,
                                    SKU_ID = receiptDetail.SKU_ID,
                                    SKU_NAME = receiptDetail.SKU_NAME,
                                    RECEIVED_QTY = receiptDetail.EXPECTED_QTY,
                                    EXPECTED_QTY = receiptDetail.EXPECTED_QTY ?? 0,
                                    PACK_ID = receiptDetail.PACK_ID,
                                    PACK_QTY = receiptDetail.PACK_QTY,
                                    UOM_ID = receiptDetail.UOM_ID,
                                    EA_UOM_ID = receiptDetail.EA_UOM_ID,
                                    LOC = receiptDetail.LOC,
                                    LENGTH = receiptDetail.LENGTH,
                                    WIDTH = receiptDetail.WIDTH,
                                    HEIGHT = receiptDetail.HEIGHT,
                                    VOLUME = receiptDetail.VOLUME * receiptDetail.EXPECTED_QTY,
                                 
                                    GROSS_WGT = receiptDetail.GROSS_WGT * receiptDetail.EXPECTED_QTY,
                                    NET_WGT = receiptDetail.NET_WGT * receiptDetail.EXPECTED_QTY,
                                    RDH_UDF1 = udfDetail?.RD_UDF1,
                                    RDH_UDF2 = udfDetail?.RD_UDF2,
                                    RDH_UDF3 = udfDetail?.RD_UDF3,
                                    RDH_UDF4 = udfDetail?.RD_UDF4,
                                    RDH_UDF5 = udfDetail?.RD_UDF5,
                                    RDH_UDF6 = udfDetail?.RD_UDF6,
                                    RDH_UDF7 = udfDetail?.RD_UDF7,
                                    RDH_UDF8 = udfDetail?.RD_UDF8,
                                    RDH_UDF9 = udfDetail?.RD_UDF9,
                                    RDH_UDF10 = udfDetail?.RD_UDF10,
                                });
                                // A fresh receiving processor is resolved for each line. Its data,
                                // parameters and options are set before Exceute runs, with "手工收货"
                                // passed as the receiving label.
                                var receiving = unity.Resolve<ReceivingProcessor>();
                                receiving.SetProcessData(receiptDetail);
                                receiving.SetPara(true, ReceivingParameter, "手工收货", null);
                                receiving.SetOptions(options);
                                receiving.Exceute(receiptDetailHistoryEditDtos);
                                LogEx.LogInfo($"OneClickReceiptShipping,ReceivingProcessor.Exceute收货耗时:{(DateTime.Now - dtBegin).TotalMilliseconds}ms");
                            }
                            //退货收货完成后创建出库订单
                            var receipt = repo.GetByQuery<Model.Models.receipt>(n => n.RECEIPT_ID == reciptdto.RECEIPT_ID, true).FirstOrDefault();
                            // The receipt is read again after receiving, so the converter sees the
                            // status that the receiving loop just wrote.
                            inboundToOuntBoundProcessor.SetReceipt(receipt);
                            // A customer is attached only when the dto names one; otherwise the
                            // converter works without one.
                            if (!string.IsNullOrEmpty(reciptdto.CUSTOMER_ID))
                            {
                                var customers = repo.GetByID<customer>(reciptdto.CUSTOMER_ID);
                                inboundToOuntBoundProcessor.SetCustomer(customers);
                            }
                            // The same dto whose lines supplied the receiving UDFs is also handed
                            // to the converter, together with the UDF-mapping flags set next.
                            inboundToOuntBoundProcessor.SetReceiptEditDto(dto);
                            inboundToOuntBoundProcessor.IsMappingOrderUDF = true;
                            inboundToOuntBoundProcessor.IsPassOnUdfDetail = true;
                            inboundToOuntBoundProcessor.IsAutoCreateID = false;
                            // Create returns the id of the shipping order it built; that id drives
                            // every query in the shipping loop below.
                            string orderId = inboundToOuntBoundProcessor.Create();
                            LogEx.LogInfo($"OneClickReceiptShipping,inboundToOutBoundProcessor.Create出库订单创建耗时:{(DateTime.Now - dtBegin).TotalMilliseconds}ms");
                            //检索出所有刚才生成的出库订单
                            var soList = repo.GetByID<shipping_order>(orderId);
                            // The allocation, pick and shipping processors are reused across
                            // lines; each SetProcessData call points them at the current line
                            // before they run.
                            foreach (var order in repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == orderId, true))
                            {
                                var queryDTO = new List<ShippingPickDetailQueryDTO>();

                                // Asks allocation for the line's full ORDER_QTY, with a null
                                // quantity treated as 0, at the line's own location, lot, LPN and
                                // case.
                                queryDTO.Add(new ShippingPickDetailQueryDTO
                                {
                                    SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID,
                                    ORDER_LINE_ID = order.LINE_ID,
                                    ORDER_STATUS_SC = OrderStatus.New.ToString(),
                                    OWNER_ID = order.OWNER_ID,
                                    SKU_ID = order.SKU_ID,
                                    SKU_NAME = order.SKU_NAME,
                                    ALLOCATED_QTY = order.ORDER_QTY ?? 0,
                                    PACK_ID = order.PACK_ID,
                                    PACK_QTY = order.PACK_QTY ?? 0,
                                    UOM_ID = order.UOM_ID,
                                    EA_UOM_ID = order.EA_UOM_ID,
                                    LOC = order.LOC,
                                    LOT = order.LOT,
                                    KEY_LOT = order.KEY_LOT,
                                    LPN_ID = order.LPN_ID,
                                    CASE_ID = order.CASE_ID,
                                });
                                allocationProcessor.SetProcessData(order);
                                allocationProcessor.ManualExceute(queryDTO);
                                LogEx.LogInfo($"OneClickReceiptShipping,单条分配耗时:{(DateTime.Now - dtBegin).TotalMilliseconds}ms");
                                pickService.SetProcessData(order);
                                // Picking consumes exactly the pick details produced by this
                                // line's allocation, so allocation must run first.
                                pickService.ManualExceute(allocationProcessor.PickDetails);
                                LogEx.LogInfo($"OneClickReceiptShipping,单条拣货耗时:{(DateTime.Now - dtBegin).TotalMilliseconds}ms");
                                // Maps each pick detail to its picked quantity, with null treated
                                // as 0; shipping receives these values through SetPickDetails
                                // before it runs.
                                Dictionary<shipping_pick_detail, decimal> pickDetailNewValues = new Dictionary<shipping_pick_detail, decimal>();
                                foreach (var pickDetail in pickService.PickDetails)
                                {
                                    pickDetailNewValues.Add(pickDetail, pickDetail.PICKED_QTY ?? 0);
                                }
                                shippingService.SetPickDetails(pickDetailNewValues);
                                shippingService.SetProcessData(order, true, true, soList, false);
                                // Ships this line's picked details against the order header loaded
                                // earlier.
                                shippingService.Exceute(pickService.PickDetails);
                                shippingService.TotalPickedQty = pickService.PickDetails.Sum(s => s.PICKED_QTY);
                                LogEx.LogInfo($"OneClickReceiptShipping,单条发货耗时:{(DateTime.Now - dtBegin).TotalMilliseconds}ms");
                            }
                            LogEx.LogInfo($"OneClickReceiptShipping,发货耗时:{(DateTime.Now - dtBegin).TotalMilliseconds}ms");

                            // Commit happens only after every order line has been shipped; an
                            // exception on any line sends control to the rollback instead.
                            transaction.Commit();
                            LogEx.LogInfo($"OneClickReceiptShipping, transaction.Commit提交耗时:{(DateTime.Now - dtBegin).TotalMilliseconds}ms");
                            
                            result.Add(new SyncResult() { DATA_ID = reciptdto.RECEIPT_ID, IS_OK = "Y" });

                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    // On failure no receipt id is returned, because the exception may have come
                    // before the receipt existed.
                    result.Add(new SyncResult() { DATA_ID = "", IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return result;
        }



        /// <summary>
        /// Returns one page of results, each pairing a transfer header DTO with the DTO of its
        /// lowest-LINE_ID detail, or with null when the header has no details.
        /// </summary>
        public List<InvTransferQueryResult> GetInvTransferAndFirstDetail(SearchParameters param, string buttonID = null)
        {
            var rtn = new List<InvTransferQueryResult>();
            // Builds the SQL filter that limits the headers to those the current user identity may
            // access for inventory transfers.
            var filterSql = CommonMethod.FilterDataByUserIdentity<Model.Models.inv_transfer, Model.Models.inv_transfer>(param, MercyType.InvTransfer, "RF");
            //取得全部数据
            var currentPage = param.PageInfo.CurrentPage;
            var pageSize = param.PageInfo.PageSize;
            var invHdrs = new List<inv_transfer>();
            param.PageInfo.CurrentPage = 1;
            param.PageInfo.PageSize = 100;
            while (true)
            {
                var orderTemp = repo.GetByPage<inv_transfer>(param, filterSql.ToString(), true).ToList();
                invHdrs.AddRange(orderTemp);
                //数据分页慢慢取
                if (orderTemp.Count < param.PageInfo.PageSize)
                {
                    break;
                }
                else
                {
                    param.PageInfo.CurrentPage = param.PageInfo.CurrentPage+1;
                }
            }
            if (invHdrs != null && invHdrs.Count > 0)
            {
                var transferIds = invHdrs.Select(x => x.TRANSFER_ID).Distinct().ToList();

                
                // With no buttonID, every fetched header is kept; otherwise only headers whose
                // button step has completed are kept.
                if (!string.IsNullOrEmpty(buttonID))
                {
                    var psGuids = invHdrs.Select(x => x.INV_PS_GUID).Distinct().ToList();
                    //根据动作码查询符合条件的出库单号
                    var step = repo.GetByQuery<owner_inv_setting_udf>(x => psGuids.Contains(x.INV_PS_GUID) && x.BUTTON_NAME == buttonID).FirstOrDefault();
                    if (step != null)
                    {
                        // The step code is stored as text; a value that does not convert to an
                        // integer throws here.
                        var stepCode = Convert.ToInt32(step.EXECUTE_STEP_CODE);
                        var orderStatus =
                            repo.GetByQuery<inv_transfer_status>(
                                x => transferIds.Contains(x.ORDER_ID) && x.STATUS == stepCode && x.EXECUTE_E_DATE != null) as List<inv_transfer_status>;
                        // A header is kept only if it has a status row for that step with an
                        // execute end date set; with no such rows, nothing is returned.
                        if (orderStatus != null && orderStatus.Count > 0)
                        {
                            var orderIds = orderStatus.Select(x => x.ORDER_ID).Distinct();
                            invHdrs = invHdrs.Where(x => orderIds.Contains(x.TRANSFER_ID)).ToList();
                        }
                        else
                        {
                            invHdrs = new List<inv_transfer>();
                        }
                    }
                    else
                    {
                        // With no setting for this button, the result is empty.
                        invHdrs = new List<inv_transfer>();
                    }
                }
                if (invHdrs != null && invHdrs.Count > 0)
                {
                    var dtos = WmsAutoMapper.Mapper.Map<List<Model.Models.inv_transfer>, List<InvTransferQueryDTO>>(invHdrs);
                    var queryOrderIds = dtos.Select(x => x.TRANSFER_ID).Distinct().ToList();
                    // All details for the remaining headers are loaded in one query, then matched
                    // to each header in memory.
                    var firstDetails =
                        repo.GetByQuery<inv_transfer_detail>(
                            x => queryOrderIds.Contains(x.TRANSFER_ID));
                    foreach (var item in dtos)
                    {
                        InvTransferQueryResult result = new InvTransferQueryResult();
                        result.InvTransferQueryDTO = item;
                        var firstDetail =
                            firstDetails
                                .Where(x => x.TRANSFER_ID == item.TRANSFER_ID)
                                .OrderBy(x => x.LINE_ID).FirstOrDefault();
                        // Headers without details are still returned, with FirstDetailQueryDTO
                        // left null.
                        if (firstDetail != null)
                        {
                            var dto = WmsAutoMapper.Mapper.Map<inv_transfer_detail, InvTransferDetailQueryDTO>(firstDetail);
                            result.FirstDetailQueryDTO = dto;
                        }
                        rtn.Add(result);
                    }
                }
            }
            // Paging is applied in memory with the caller's original values: CurrentPage 3 and
            // PageSize 20 skip 40 results and return the next 20.
            return rtn.Skip((currentPage - 1) * pageSize).Take(pageSize).ToList();
        }
    }
}
