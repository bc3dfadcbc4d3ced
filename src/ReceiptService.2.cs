/*
 * Confirms a virtual addition on a receipt line and carries the added quantity through to
 * shipping. VirtualAdditionConfirm checks the distribution lines and raises the expected
 * quantities on the receipt header and line, then commits that change. It then receives the added
 * quantity and allocates and picks it against each line's shipping order. The picks are packed
 * into one container per customer, and the containers are loaded and shipped on a new load order.
 * Between stages the container comes again from UnityTool and the repository is resolved again,
 * and every failure returns a one-element list with IS_OK "N".
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore;
using Quantum.WcfHelper;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Cloud;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Configration;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.RoleManage;
using SCM.WMS7.DTO.TMS7;
using SCM.WMS7.DTO.WMS7.Report;
using SCM.WMS7.Model.AutofacConfig;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Common.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Outbound;
using SCM.WMS7.Model.ReportModel;
using Autofac;
using Autofac.Features.Indexed;
using AutoMapper;
using Quantum.FrameWork.Redis;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ModuleInitializer;
using Agile.DependencyResolver;
using Quantum.FrameWorkCore.Config;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Logging;
using SCM.Contract.Common.Automapper;
using SCM.Contract.Log;
using SCM.Collect;
using SCM.Contract.Common.Enum;
using SCM.Contract.Other;
using SCM.WMS7.Service.Inbound.Processor;
using Quantum.Framework.WebApp.BaseClasses;
using SCM.WMS7.Service.Common.Pda;
using System.Resources;
using SCM.Contract.Common;
using Quantum.FrameWork.Log;
using SCM.Contract.Log.Model;
using Quantum.FrameWorkCore.DTO;
namespace SCM.WMS7.Service
{
    public partial class ReceiptService : BaseService, IReceiptService
    {
        /// <summary>
        /// 虚增确认
        /// </summary>
        /// <param name="receiptid"></param>
        /// <param name="lineid"></param>
        /// <param name="vadto"></param>
        /// <param name="details"></param>
        /// <returns></returns>
        public List<SyncResult> VirtualAdditionConfirm(string receiptid, string lineid, ReceiptVirtualAdditionEditDTO vadto, List<VirtualAdditionQueryDTO> details)
        {
            // Divisor used when the receipt line's PACK_QTY is not positive, so the received
            // quantity below is never divided by zero.
            int qty = 1;
            List<SyncResult> result = new List<SyncResult>();
            // Only lines with a positive DISTRIBUTE_QTY take part; zero or negative lines are
            // dropped before the count check, the sum check and every later loop.
            var list = details.Where(n => n.DISTRIBUTE_QTY > 0.0M).ToList();
            if (list.Count == 0)
            {
                result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("Inbound_000172") });
                return result;
            }
            // The addition must equal the total distributed, e.g. distributions of 3 and 2 need
            // VIRTUAL_ADDITION_QTY 5; otherwise nothing has been changed yet when the result
            // returns.
            if (vadto.VIRTUAL_ADDITION_QTY != list.Sum(s => s.DISTRIBUTE_QTY))
            {
                result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("Inbound_000173") });
                return result;
            }
            try
            {
                // ConvertQty runs on the filtered list with false before any of its quantities are
                // read below.
                ConvertQty(list, false);
                //1.修改收货头表和明细表
                var receipt = this._repo.GetByID<receipt>(receiptid);
                // A non-numeric lineid makes Decimal.Parse throw; the outer catch turns that into
                // an "N" result.
                var lineidDec = Decimal.Parse(lineid);
                var receiptDetail = this._repo.GetByID<receipt_detail>(receiptid, lineidDec);
                DistributeService disrService = new DistributeService(this._unity);
                // packqty scales the addition into the unit of the expected quantities: header and
                // line each grow by VIRTUAL_ADDITION_QTY * packqty, e.g. 5 * 12 = 60.
                decimal packqty = disrService.GetPackQty(receiptDetail);
                // The status checks and the increase run only when both the header and the line
                // are found.
                if (receipt != null && receiptDetail != null)
                {
                    var inboundFunction = _unity.Resolve<SCM.WMS7.Service.Inbound.InboundFunction>();
                    // Closed and cancelled receipts are rejected with BusinessException, which the
                    // outer catch returns as an "N" result carrying its message.
                    if (receipt.RECEIPT_STATUS_SC == CommonStatus.Closed)
                        throw new BusinessException(C.R("Inbound_000174"));
                    if (receipt.RECEIPT_STATUS_SC == CommonStatus.Cancelled)
                        throw new BusinessException(C.R("Inbound_000175"));
                    // The receipt must pass the Receiving step check before its expected
                    // quantities are raised.
                    inboundFunction.CheckReceiptStatus(_unity, receipt.RECEIPT_ID, ReceiptStep.Receiving);
                    receipt.TOTAL_EXPECTED_QTY = CommonMethod.GetDecPlus(receipt.TOTAL_EXPECTED_QTY, vadto.VIRTUAL_ADDITION_QTY * packqty);
                    receiptDetail.EXPECTED_QTY = CommonMethod.GetDecPlus(receiptDetail.EXPECTED_QTY, vadto.VIRTUAL_ADDITION_QTY * packqty);
                    receipt.AutoFillModelData(_unity);
                    receiptDetail.AutoFillModelData(_unity);
                }
                var shippingorderids = list.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                // The raised expected quantities are persisted before receiving, so from here on a
                // failure has to be reversed explicitly, as done after SaveDetailReceiving.
                _unitofWork.Commit();

                // 2.生成PAM事务集、增加am库存、更改收货明细历史表为已收货
                _unity = UnityTool.GetUnityContainer();
                var inboundWebApi = _unity.Resolve<InboundInfoService>();
                #region 调用收货确认，生成PAM事务集
                // The received quantity is the added base quantity divided by the line's PACK_QTY,
                // or by 1 when that is not positive: addition 5, packqty 12 and PACK_QTY 12 give
                // 5, while PACK_QTY 0 gives 60. EXPECTED_QTY takes the same value, 0 if it is
                // null.
                ReceiptDetailHistoryEditDTO dto = new ReceiptDetailHistoryEditDTO()
                {
                    RECEIPT_ID = receiptDetail.RECEIPT_ID,
                    RECEIPT_LINE_ID = receiptDetail.LINE_ID,
                    OWNER_ID = receiptDetail.OWNER_ID,
                    SKU_ID = receiptDetail.SKU_ID,
                    SKU_NAME = receiptDetail.SKU_NAME,
                    RECEIVED_QTY = vadto.VIRTUAL_ADDITION_QTY * packqty / (receiptDetail.PACK_QTY > 0 ? receiptDetail.PACK_QTY : qty),
                    EXPECTED_QTY = (vadto.VIRTUAL_ADDITION_QTY * packqty / (receiptDetail.PACK_QTY > 0 ? receiptDetail.PACK_QTY : qty)).GetValueOrDefault(),
                    PACK_ID = receiptDetail.PACK_ID,
                    PACK_QTY = receiptDetail.PACK_QTY,
                    UOM_ID = receiptDetail.UOM_ID,
                    EA_UOM_ID = receiptDetail.EA_UOM_ID
                };

                // Lot attributes are mapped from vadto; an empty return string means success, and
                // any other text is the error message returned after the rollback below.
                var resReceipt = inboundWebApi.SaveDetailReceiving(dto, vadto.MapData<ReceiptVirtualAdditionEditDTO, LotAttributeDTO>(new LotAttributeDTO { }), receiptid, lineid, false, new ReceivingParameter { ConvertPackQuantity = false, opertionName = C.R("Inbound_000176"), IsVirtualAddition = true });
                if (!string.IsNullOrEmpty(resReceipt))
                {
                    // The expected quantities were already committed before receiving, so a failed
                    // receipt has to be undone in a separate unit of work. The receipt and
                    // receiptDetail are reloaded so the rollback edits objects of that unit of work.
                    _repo = _unity.Resolve<WMSCrudRepository>();
                    var post_unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
                    receipt = _repo.GetByID<receipt>(receiptid);
                    receiptDetail = _repo.GetByID<receipt_detail>(receiptid, lineidDec);
                    if (receipt != null && receiptDetail != null)
                    {
                        // Subtracts exactly the amount added in step 1, so the expected quantities
                        // return to their earlier values.
                        receipt.TOTAL_EXPECTED_QTY = CommonMethod.GetDecReduce(receipt.TOTAL_EXPECTED_QTY, vadto.VIRTUAL_ADDITION_QTY * packqty);
                        receiptDetail.EXPECTED_QTY = CommonMethod.GetDecReduce(receiptDetail.EXPECTED_QTY, vadto.VIRTUAL_ADDITION_QTY * packqty);
                        receipt.AutoFillModelData(_unity);
                        receiptDetail.AutoFillModelData(_unity);
                    }
                    //回滚虚增数据
                    post_unitofWork.Commit(true);
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = resReceipt });
                    return result;
                }
                #endregion


                //3.自动分配
                _unity = UnityTool.GetUnityContainer();
                _repo = _unity.Resolve<WMSCrudRepository>();
                // The newest history row for this line by UPDATED_DATE is taken as the received
                // stock; its location, lot, LPN, case and GUID become the pick source for every
                // distribution line.
                var rereceipt_detail_hty = _repo.GetByQuery<receipt_detail_history>(q => q.RECEIPT_ID == receiptid && q.RECEIPT_LINE_ID == lineidDec)
                    .OrderBy(o => o.UPDATED_DATE).LastOrDefault();
                if (rereceipt_detail_hty == null)
                {
                    result.Add(new SyncResult { IS_OK = "N", ERROR_MSG = C.R("Inbound_000177") });
                    return result;
                }
                OutboundInfoService outboundInfoService = _unity.Resolve<OutboundInfoService>();
                var orderCommonMethod = _unity.Resolve<OutboundCommonMethod>();
                List<string> allocatepickids = new List<string>();
                // One ManualAllocate call per distribution line for its DISTRIBUTE_QTY;
                // allocatepickids is shared by every call and read below as the picks to work on.
                // The first error stops the loop, and allocations made before it are not undone
                // here.
                foreach (VirtualAdditionQueryDTO dr in list)
                {
                    string rsa = outboundInfoService.ManualAllocate(new List<ShippingPickDetailQueryDTO>
                    {
                        new ShippingPickDetailQueryDTO
                        {
                            // Warehouse and owners come from the receipt header, SKU from the
                            // receipt line, and pack and unit from the distribution line.
                            WH_ID=receipt.WH_ID,
                            SHIPPING_ORDER_ID=dr.SHIPPING_ORDER_ID,
                            ORDER_LINE_ID=dr.LINE_ID,
                            ORDER_STATUS_SC=OrderStatus.New.ToString(),
                            OWNER_ID=receipt.OWNER_ID,
                            SKU_OWNER_ID=receipt.SKU_OWNER_ID,
                            SKU_ID=receiptDetail.SKU_ID,
                            SKU_NAME=receiptDetail.SKU_NAME,
                            ALLOCATED_QTY=dr.DISTRIBUTE_QTY,
                            PACK_ID=dr.PACK_ID,
                            PACK_QTY=dr.PACK_QTY,
                            UOM_ID=dr.UOM_ID,
                            EA_UOM_ID=dr.EA_UOM_ID,
                            LOC=rereceipt_detail_hty.LOC,
                            LOT=rereceipt_detail_hty.LOT,
                            KEY_LOT=rereceipt_detail_hty.KEY_LOT,
                            LPN_ID=rereceipt_detail_hty.LPN_ID,
                            CASE_ID=rereceipt_detail_hty.CASE_ID,
                            TO_LOC=orderCommonMethod.GetPickToLoc(rereceipt_detail_hty.LOC,_unity),//分拣区域
                            TO_LPN_ID=rereceipt_detail_hty.LPN_ID,
                            TO_CASE_ID=rereceipt_detail_hty.CASE_ID,
                            PICK_UDF1= rereceipt_detail_hty.GUID,
                            PICK_UDF2=C.R("Processor_Distribute_000002"),
                            PICK_UDF3=receiptDetail.RECEIPT_ID,
                            PICK_UDF4=receiptDetail.LINE_ID.ToString(),
                        }
                    }, true, allocatepickids);
                    if (!string.IsNullOrEmpty(rsa))
                    {
                        result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = rsa });
                        return result;
                    }
                }
                //4.手动拣货
                _unity = UnityTool.GetUnityContainer();
                _repo = _unity.Resolve<WMSCrudRepository>();
                List<shipping_pick_detail> pds;
                if (allocatepickids != null)
                {
                    // Picks are found by the ids gathered during allocation; the other branch
                    // takes every pick on the involved orders whose status is below Picked.
                    pds = _repo.GetByQuery<shipping_pick_detail>(q => allocatepickids
                    .Contains(q.PICK_ID));
                }
                else
                {
                    pds = _repo.GetByQuery<shipping_pick_detail>(q => shippingorderids
                    .Contains(q.SHIPPING_ORDER_ID) && q.ORDER_STATUS_SC < OrderStatus.Picked);
                }
                if (pds == null || pds.Count == 0)
                {
                    result.Add(new SyncResult { IS_OK = "N", ERROR_MSG = string.Format(C.R("Inbound_000178")) });
                    return result;
                }
                var orderlineids = pds.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
                // Order lines that have a pick get ALLOCATED_QTY set to ORDER_QTY.
                _repo.GetByQuery<shipping_order_detail>(q => shippingorderids.Contains(q.SHIPPING_ORDER_ID)
                && orderlineids.Contains(q.LINE_ID)).ForEach(o =>
                {
                    o.ALLOCATED_QTY = o.ORDER_QTY;
                    o.AutoFillModelData(_unity);
                });
                // Picks are sorted by PICK_ID descending and the first list.Count are picked, one
                // per distribution line; the same subset is reused for packing in step 5.
                var pds1 = pds.OrderByDescending(o => o.PICK_ID).ToList();
                List<SyncResult> results = outboundInfoService
                    .ManualPickInfo(pds1.Take(list.Count).ToList(), UserContext.GetLoginUser(), UserContext.GetUserSessionID(), picHtyDic: null, isDistributeSource: true);
                // The first failing pick result is returned as it is.
                if (results.FirstOrDefault(f => f.IS_OK == "N") != null)
                {
                    result.Add(results.FirstOrDefault(f => f.IS_OK == "N"));
                    return result;
                }

                // The order ids are joined with commas and each is given a "Y" result before
                // UpdateOrderStatus applies the Pick step; a non-empty return is an error message.
                string updateStatusRes = _unity.Resolve<OutboundFunction>().UpdateOrderStatus(string.Join(",", shippingorderids.ToArray()), OrderOptionStep.Pick, false, shippingorderids.Select(s => new SyncResult() { DATA_ID = s, IS_OK = "Y" }).ToList());
                if (!string.IsNullOrEmpty(updateStatusRes))
                {
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = updateStatusRes });
                    return result;
                }
                #region 5.整箱发货---支持自动扫描试产考虑多工作任务
                _unity = UnityTool.GetUnityContainer();
                _repo = _unity.Resolve<WMSCrudRepository>();
                var pickids = pds1.Take(list.Count).Select(s => s.PICK_ID).ToList();
                // The picked rows are reloaded through the new repository, so packing reads them
                // as they stand after picking and the status update.
                var spds = _repo.GetByQuery<shipping_pick_detail>(q => pickids.Contains(q.PICK_ID));

                ShippingContainerService csCService = new ShippingContainerService(_unity);
                // Customer ids are made distinct, so a customer that appears on several
                // distribution lines is packed once for all of its lines.
                var sots = list.Select(s => s.CUSTOMER_ID).Distinct().ToList();
                List<string> containerIds = new List<string>();

                foreach (var st in sots)
                {
                    var listOrder = list.Where(w => w.CUSTOMER_ID == st).ToList();
                    var keys = listOrder.Select(s => s.SHIPPING_ORDER_ID + "_" + Convert.ToInt32(s.LINE_ID))
                    .ToList();
                    var pds2 = spds.Where(w => keys.Contains(w.SHIPPING_ORDER_ID + "_" + Convert.ToInt32(w.ORDER_LINE_ID))).ToList();
                    if (pds2.Count == 0)
                    {
                        result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("Inbound_000179"), string.Join(",", keys.ToArray())) });
                        return result;
                    }
                    // Each customer gets a new container number from the SHIPPING_CONTAINER
                    // sequence.
                    string containerId = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_CONTAINER");
                    // The container service keeps state across calls: SetData, SetPickData and
                    // OnlyAttachContainer must come before Pick and AllPcReview for the same
                    // container.
                    csCService.SetData(containerId, st);
                    csCService.SetPickData(pds2);
                    csCService.OnlyAttachContainer();//只绑定容器跟订单关系

                    var listSku = listOrder.FirstOrDefault();
                    // The customer's whole quantity is picked under the first line's SKU and
                    // owners, e.g. lines of 3 and 2 give Qty 5; SkuOwnerID falls back to OWNER_ID
                    // when it is empty.
                    csCService.Pick(new ShippingContainerPickSkuDTO
                    {
                        SkuId = listSku.SKU_ID,
                        OwnerID = listSku.OWNER_ID,
                        SkuOwnerID = string.IsNullOrEmpty(listSku.SKU_OWNER_ID) ? listSku.OWNER_ID : listSku.SKU_OWNER_ID,
                        Qty = listOrder.Sum(n => n.DISTRIBUTE_QTY),
                        IsPLU = false
                    }, false);
                    // The id is recorded before review, and a review failure reports it in
                    // DATA_ID.
                    containerIds.Add(containerId);
                    try
                    {
                        // Review exceptions are caught here rather than by the outer catch, so the
                        // result names the container that failed.
                        csCService.AllPcReview("N", "Y", "Y", true);
                    }
                    catch (Exception ex)
                    {
                        result.Add(new SyncResult()
                        {
                            DATA_ID = containerId,
                            IS_OK = "N",
                            ERROR_MSG = ex.Message
                        });
                        return result;
                    }
                }
                #endregion

                //加载装车
                _unity = UnityTool.GetUnityContainer();
                // One load order in ShippingContainer mode is created with the plate number as
                // VIN_NUMBER, and every packed container becomes one detail row of it.
                var loadOrderService = new LoadOrderService(_unity);
                var loadOrderId = loadOrderService.AddLoadOrder(new LoadOrderEditDTO
                {
                    LOAD_MODE = LoadOrderMode.ShippingContainer,
                    VIN_NUMBER = vadto.PLATE_NUMBER
                });
                var loadOrderDetails = new List<LoadOrderDetailQueryDTO>();
                containerIds.ForEach(c =>
                {
                    loadOrderDetails.Add(new LoadOrderDetailQueryDTO { SHIPPING_CONTAINER_ID = c, LOAD_ORDER_ID = loadOrderId });
                });
                var resM = loadOrderService.AddLoadOrderDetails(loadOrderDetails);
                if (resM.FirstOrDefault(f => f.IS_OK == "N") != null)
                {
                    result.Add(resM.FirstOrDefault(f => f.IS_OK == "N"));
                    return result;
                }
                // Load completion and then shipping run on the single new load order; each returns
                // a list of results, and the first "N" stops the flow.
                var resM1 = loadOrderService.LoadCompleteById(new List<string>() { loadOrderId }, "30");
                if (resM1.FirstOrDefault(f => f.IS_OK == "N") != null)
                {
                    result.Add(resM1.FirstOrDefault(f => f.IS_OK == "N"));
                    return result;
                }
                var resM2 = loadOrderService.ShippingByPickId(new List<string>() { loadOrderId });
                if (resM2.FirstOrDefault(f => f.IS_OK == "N") != null)
                {
                    result.Add(resM2.FirstOrDefault(f => f.IS_OK == "N"));
                    return result;
                }
                // Success is reported only after every stage, from receiving through shipping, has
                // passed.
                result.Add(new SyncResult { IS_OK = "Y", ERROR_MSG = C.R("Inbound_000180") });
            }
            catch (Exception ex)
            {
                // Any exception from any stage ends here with only its message; the
                // expected-quantity increase committed in step 1 is not reversed on this path.
                result.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
            }
            return result;
        }
    }
}

#pragma warning restore CS8601 // Possible null reference assignment
#pragma warning restore CS8602
#pragma warning restore CS8625
#pragma warning restore CS1612
