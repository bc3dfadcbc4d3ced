/*
 * Turns a received transfer into an outbound transfer order and then passes it to the destination
 * warehouse. ReceivingTransferShippingOrder reads the receipt and the latest receipt history for
 * the SKU. It builds the order header with SetShippOrder and two lines: the goods line, and a
 * pallet line sized by SetShippingOrderDto. The order is saved and the pallet line is
 * auto-allocated. Allocation, picking and shipping then run in one transaction, each stage taking
 * the pick details of the stage before, with GeneratePickDetailList feeding the first stage.
 * OutTranferInOrer finishes the hand-off, and a failure at any stage is thrown as a
 * BusinessException.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using AutoMapper;
using Dapper;
using MySqlConnector;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Models;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.Data.EntityFramework;
using Quantum.FrameWorkCore.DataAccess;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.LuceneEx;
using Quantum.FrameWorkCore.Organization.Model.Models;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.LightDto;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.PrilaNiaQuery;
using SCM.WMS7.DTO.Tms;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Dapper;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Manager.SiteManager;
using SCM.WMS7.Service.Common.Pager;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.SCMV7FromOms;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using ShippingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;


namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
         public void ReceivingTransferShippingOrder(string ReceiptId,string skuId,decimal qty,string ToWarehouseId,string VinNumber,string palletSkuId,
             SCM.RoleManage.DTO.WHConfigQueryDTO wh, SCM.RoleManage.DTO.WHConfigQueryDTO towh)
        {
           // Every service and processor used below is resolved from this work context, which is
           // obtained for the source warehouse wh.
           Quantum.Framework.IWmsWorkContext currwork= SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);
            var _crud = currwork.Resolve<CrudRepositoryBase>();
            Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();
            // PageSize 9999 lets one page hold up to 9999 v_receipt_list rows for the receipt, but
            // only the first row is used as the order source.
            var qmodel = new SearchParameters(){
                PageInfo = {
                    PageSize = 9999
                }
             };

            qmodel.QueryModel.Items.Add(new ConditionItem("RECEIPT_ID", QueryMethod.Equal, ReceiptId));
            var rmodelList = _crud.GetByPage<v_receipt_list>(qmodel).ToList();
            if (rmodelList!=null &&rmodelList.Count>0)
            {
                var rmode = rmodelList.FirstOrDefault();
                var ownermodel = _crud.GetByID<owner>(rmode.OWNER_ID);
                // Takes the newest receipt_detail_history row, by CREATED_DATE, for this receipt
                // and SKU. Its fields seed the goods line. If there is no such row, the else
                // branch throws with skuId in the message.
                var rdetailHis = _crud.GetQueryableByQuery<receipt_detail_history>(n=>n.RECEIPT_ID==ReceiptId && n.SKU_ID==skuId).OrderByDescending(b=>b.CREATED_DATE).FirstOrDefault();
                if (rdetailHis!=null)
                {
                    //创建单头
                    ShippingOrderEditDTO  shippOrderDto = SetShippOrder(ToWarehouseId, VinNumber,  wh, towh,  rmode,  ownermodel);
                    // Replaces the R_UDF8 value that SetShippOrder copied, marking the order with
                    // the same text later passed as the wave id.
                    shippOrderDto.SO_UDF8 = "ReceTransferToOW";
                    //创建单明细
                    ShippingOrderDetailEditDTO shippOrdDto = AutoMapperTool.Map<receipt_detail_history,ShippingOrderDetailEditDTO>(rdetailHis);
                    shippOrdDto.SHIPPING_ORDER_ID = shippOrderDto.SHIPPING_ORDER_ID;
                    shippOrdDto.LINE_ID = 1;
                    shippOrdDto.ORDER_STATUS_SC = OrderStatus.New.ToString();
                    shippOrdDto.SKU_ID = skuId;
                    shippOrdDto.OWNER_ID = rmode.OWNER_ID;
                    shippOrdDto.ORIGINAL_QTY = qty;
                    shippOrdDto.ORDER_QTY = qty;
                    shippOrderDto.ShippingOrderDetailList = new List<ShippingOrderDetailEditDTO>() { shippOrdDto };

                    ShippingOrderDetailEditDTO palletshipDto = SetShippingOrderDto(rmode.OWNER_ID, skuId , palletSkuId , qty , _crud);
                    palletshipDto.SHIPPING_ORDER_ID = shippOrderDto.SHIPPING_ORDER_ID;
                    palletshipDto.LINE_ID =  2;
                    shippOrderDto.ShippingOrderDetailList.Add(palletshipDto);
                    List<object> list = new List<object>() { shippOrderDto };
                    // The order is passed as the single element of an object list. Each entry of
                    // the returned list is read as a List<object> whose second element holds a
                    // message.
                    var result = _outboundInfoService.SaveShippingOrder("", list, currwork, wh, false, false, execResult2nd, true);
                    string strResult=string.Empty;

                    // Joins all non-null messages. Any text at all means the save failed, and the
                    // method throws before any stock is allocated.
                    if (result!=null && result.Count>0)
                    {
                        foreach (List<object> obj in result)
                        {
                            strResult += obj[1]?.ToString();
                        }
                    }

                    if (!string.IsNullOrEmpty(strResult))
                    {
                       throw new BusinessException(string.Format( C.R("WebApi2ndService_000015"), strResult));
                    }

                    //分配库存
                    var detailAllocateError = _outboundInfoService.DetailAutoAllocate(shippOrderDto.SHIPPING_ORDER_ID, palletshipDto.LINE_ID.ToString());
                    if (!string.IsNullOrEmpty(detailAllocateError?.ToString()))
                    {
                        throw new BusinessException(detailAllocateError.ToString());
                    }

                    LogEx.LogInfo("_outboundInfoService.DetailAutoAllocate");

                    // The processor chain runs only when StringHelper.IsEmpty accepts the save
                    // result. Otherwise the else branch throws with the same joined messages.
                    if (StringHelper.IsEmpty(result))
                    {
                        // All three processors are configured the same way, with auto-commit
                        // turned off. Their writes are then committed only by the explicit
                        // uow.Commit and transaction.Commit at the end of the try block, and are
                        // undone together when the catch block rolls back.
                        var allocator = currwork.Resolve<AllocationProcessor>();
                        allocator.IsUsedNewUpdateOrder = true;
                        allocator.DisabledAutoCommit();
                        allocator.SetIsProcessIgnoreStatus(true);
                                   
                        var pickcator = currwork.Resolve<PickProcessor>();
                        pickcator.IsUsedNewUpdateOrder = true;
                        pickcator.DisabledAutoCommit();
                        pickcator.SetIsProcessIgnoreStatus(true);

                        var shippingcator = currwork.Resolve<ShippingProcessor>();
                        shippingcator.IsUsedNewUpdateOrder = true;
                        shippingcator.DisabledAutoCommit();
                        shippingcator.SetIsProcessIgnoreStatus(true);


                        UnitOfWorkWrap<scmwmsContext> uow = currwork.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                        using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
                        {
                            try
                            {
                                // Reads back the saved detail rows, so both lines carry what was
                                // actually stored, not the DTO values.
                                var details = _crud.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == shippOrderDto.SHIPPING_ORDER_ID, true);

                                var piklist = new List<ShippingPickDetailQueryDTO>();
                                List<SCM.WMS7.Model.Models.shipping_pick_detail> addlst = null;
                                foreach (var detail in details)
                                {
                                    // Pallet lines skip the allocator and take the pick details
                                    // already created by DetailAutoAllocate. Every other line
                                    // becomes allocation input through GeneratePickDetailList.
                                    if (detail.SKU_ID == palletSkuId)
                                    {
                                        addlst = _crud.GetByQuery<shipping_pick_detail>(s => s.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID &&
                                        s.OWNER_ID == detail.OWNER_ID && s.SKU_ID == palletSkuId, false);
                                    }
                                    else
                                    {
                                        piklist.Add(GeneratePickDetailList(detail));
                                    }
                                }

                                LogEx.LogInfo($"pickDetail:{piklist?.Count()}");

                                ((OutboundFlowAbstratorProcessor)allocator).SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true, IsCheckOrderStatus = false });
                                allocator.SetProcessData(piklist);
                                allocator.Exceute(shippOrderDto.SHIPPING_ORDER_ID);
                                // The allocator's pick details, with the pallet pick rows
                                // appended, form the picking input. This step must follow Exceute,
                                // because PickDetails is filled by it.
                                var pickdetail = allocator.PickDetails;
                                if (addlst != null) pickdetail.AddRange(addlst);

                                LogEx.LogInfo($"pickDetail:{pickdetail?.Count()}");

                                // Picking needs Init on the order before SetProcessData and
                                // Exceute. Its PickDetails then become the input for shipping, so
                                // the order of the three stages cannot change.
                                pickcator.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true, IsCheckOrderStatus = false });
                                pickcator.Init(shippOrderDto.SHIPPING_ORDER_ID);
                                pickcator.SetProcessData(pickdetail);
                                pickcator.Exceute(shippOrderDto.SHIPPING_ORDER_ID);

                                LogEx.LogInfo($"pickDetail:{pickcator.PickDetails?.Count()}");

                                shippingcator.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true, IsCheckOrderStatus = false });
                                shippingcator.Init(shippOrderDto.SHIPPING_ORDER_ID);
                                shippingcator.SetProcessData(pickcator.PickDetails);
                                shippingcator.Exceute(shippOrderDto.SHIPPING_ORDER_ID);
                                LogEx.LogInfo($"shippingProcessor.Exceute,完成");
                                // The unit of work is committed before the database transaction.
                                // Both commits happen only after all three stages have finished
                                // without an exception.
                                uow.ResetCommit();
                                uow.Commit();
                                LogEx.LogInfo($"_unitofWork.Commit()");
                                transaction.Commit();
                                LogEx.LogInfo($"transaction.Commit()");
                            }  
                            catch (Exception ex)
                            {
                                // Any exception from a stage resets the unit of work and rolls the
                                // transaction back. It is then rethrown as a BusinessException
                                // that carries only ex.Message.
                                uow.Reset();
                                transaction.Rollback();
                                throw new BusinessException(string.Format(C.R("WebApi2ndService_000016"), ex.Message));
                            }
                        }

                        var newWaveId = "ReceTransferToOW";
                        // Runs after the transaction has committed. If it reports errors, the
                        // exception is thrown, but the shipped order is already stored.
                        string remsg2 = OutTranferInOrer(new List<string>() { shippOrderDto.SHIPPING_ORDER_ID }, _crud, wh, newWaveId);
                        if (!string.IsNullOrEmpty(remsg2))
                        {
                            throw new BusinessException(string.Format(C.R("WebApi2ndService_000017"), remsg2));
                        }
                    }
                    else
                    {
                        string result2 = "";
                        // Same concatenation of the second element of each result entry as after
                        // the save, here used as the message of the exception.
                        foreach (List<object> obj in result)
                        {
                            result2 += obj[1]?.ToString();
                        }
                        throw new BusinessException(string.Format(C.R("WebApi2ndService_000018"), result2));

                    }

                }
                else
                {
                    // No receipt history row was found for this receipt and SKU. The message names
                    // the SKU.
                    throw new BusinessException(string.Format(C.R("WebApi2ndService_000019"), skuId));
                }

            }
            else
            {
               // The receipt id matched no v_receipt_list row, so nothing is created.
               throw new BusinessException(string.Format(C.R("WebApi2ndService_000020"), ReceiptId));
            }


        }

        /// <summary>
        /// Builds one allocation input row from a saved order line, with status New. The line's own
        /// LOC, LOT, KEY_LOT, LPN_ID and CASE_ID are copied, and ALLOCATED_QTY equals ORDER_QTY,
        /// with a null ORDER_QTY or PACK_QTY becoming 0. For example, a line with ORDER_QTY 12
        /// yields ALLOCATED_QTY 12.
        /// </summary>
        private static ShippingPickDetailQueryDTO GeneratePickDetailList(shipping_order_detail detail)
        {
            return new ShippingPickDetailQueryDTO()
            {
                SHIPPING_ORDER_ID = detail.SHIPPING_ORDER_ID,
                ORDER_LINE_ID = detail.LINE_ID,
                ORDER_STATUS_SC = OrderStatus.New.ToString(),
                OWNER_ID = detail.OWNER_ID,
                SKU_ID = detail.SKU_ID,
                SKU_NAME = detail.SKU_NAME,
                ALLOCATED_QTY = detail.ORDER_QTY ?? 0,
                PACK_ID = detail.PACK_ID,
                PACK_QTY = detail.PACK_QTY??0,
                UOM_ID = detail.UOM_ID,
                EA_UOM_ID = detail.EA_UOM_ID,
                LOC = detail.LOC,
                LOT = detail.LOT,
                KEY_LOT = detail.KEY_LOT,
                LPN_ID = detail.LPN_ID,
                CASE_ID = detail.CASE_ID,
            };
        } 
        
        /// <summary>
        /// Builds the transfer order header from the receipt view row. CommonMethod.MapData copies
        /// fields first, and the assignments that follow set or override the fields the order
        /// needs.
        /// </summary>
        private ShippingOrderEditDTO  SetShippOrder(string ToWarehouseId, string VinNumber,  SCM.RoleManage.DTO.WHConfigQueryDTO wh, SCM.RoleManage.DTO.WHConfigQueryDTO towh, v_receipt_list rmode, owner ownermodel)
        {
            var shippOrderDto = new ShippingOrderEditDTO();
            shippOrderDto = CommonMethod.MapData<v_receipt_list, ShippingOrderEditDTO>(rmode, shippOrderDto, null, "CARRIER_");
            // The order id is the owner's SO_ALPHA_PREFIX followed by the next "SHIPPING_ORDER"
            // number for warehouse wh. For example, prefix P and generated number 1001 give P1001.
            // A null prefix leaves just the number, because string concatenation treats null as
            // empty.
            shippOrderDto.SHIPPING_ORDER_ID = ownermodel.SO_ALPHA_PREFIX + NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_ORDER", wh);
            shippOrderDto.WH_ID = rmode.WH_ID;
            shippOrderDto.OWNER_ID = rmode.OWNER_ID;
            // Fixed values: order type ShippTransferToOW, status New, source FromManual, priority
            // Middle, and every Y/N flag set to N.
            shippOrderDto.ORDER_TYPE_SC = "ShippTransferToOW";
            shippOrderDto.ORDER_STATUS_SC = OrderStatus.New.ToString();

            // The VIN passed in is stored as the trailer number.
            shippOrderDto.TRAILER_NUMBER = VinNumber;
            // Links the order back to its receipt: SO_ID holds the external receipt id and
            // EXTERNAL_ORDER_ID2 holds the receipt id. The destination is taken from towh.WH_ID
            // and the ToWarehouseId argument.
            shippOrderDto.SO_ID = rmode.EXTERNAL_RECEIPT_ID;
            shippOrderDto.EXTERNAL_ORDER_ID2 = rmode.RECEIPT_ID;
            shippOrderDto.DEST_WH_ID = towh.WH_ID;
            shippOrderDto.DEST_WH_GID = ToWarehouseId;
            shippOrderDto.ORDER_FROM_SC = "FromManual";
            // Local server time, not UTC.
            shippOrderDto.ORDER_DATE = DateTime.Now;
            shippOrderDto.PRIORITY = "Middle";
            shippOrderDto.IS_BILLING = "N";
            shippOrderDto.IS_WAVE = "N";
            shippOrderDto.IS_CANCEL = "N";
            shippOrderDto.IS_EDI_SYNC = "N";
            shippOrderDto.IS_EDI_SYNC_T = "N";
            shippOrderDto.IS_INVOICE_PRINT = "N";
            shippOrderDto.IS_RECEIPT_PRINT = "N";
            // The twenty receipt user fields are copied one to one into the order user fields. The
            // caller later replaces SO_UDF8.
            shippOrderDto.SO_UDF1 = rmode.R_UDF1;
            shippOrderDto.SO_UDF2 = rmode.R_UDF2;
            shippOrderDto.SO_UDF3 = rmode.R_UDF3;
            shippOrderDto.SO_UDF4 = rmode.R_UDF4;
            shippOrderDto.SO_UDF5 = rmode.R_UDF5;
            shippOrderDto.SO_UDF6 = rmode.R_UDF6;
            shippOrderDto.SO_UDF7 = rmode.R_UDF7;
            shippOrderDto.SO_UDF8 = rmode.R_UDF8;
            shippOrderDto.SO_UDF9 = rmode.R_UDF9;
            shippOrderDto.SO_UDF10 = rmode.R_UDF10;
            shippOrderDto.SO_UDF11 = rmode.R_UDF11;
            shippOrderDto.SO_UDF12 = rmode.R_UDF12;
            shippOrderDto.SO_UDF13 = rmode.R_UDF13;
            shippOrderDto.SO_UDF14 = rmode.R_UDF14;
            shippOrderDto.SO_UDF15 = rmode.R_UDF15;
            shippOrderDto.SO_UDF16 = rmode.R_UDF16;
            shippOrderDto.SO_UDF17 = rmode.R_UDF17;
            shippOrderDto.SO_UDF18 = rmode.R_UDF18;
            shippOrderDto.SO_UDF19 = rmode.R_UDF19;
            shippOrderDto.SO_UDF20 = rmode.R_UDF20;
            shippOrderDto.SO_REMARK = rmode.R_REMARK;

            // Carrier, transport, vessel, port, container and trailer details are carried over
            // unchanged from the receipt.
            shippOrderDto.CARRIER_ID = rmode.CARRIER_ID;
            shippOrderDto.VEHICLE_NUMBER = rmode.VEHICLE_NUMBER;
            shippOrderDto.TRANSPORT_MODE_GID = rmode.TRANSPORT_MODE_GID;
            shippOrderDto.TRANSPORT_MODE_ID = rmode.TRANSPORT_MODE_ID;
            shippOrderDto.PAYMENT_TERM_SC = rmode.PAYMENT_TERM_SC;
            shippOrderDto.INCO_TERMS_SC = rmode.INCO_TERMS_SC;


            shippOrderDto.SHIP_NAME = rmode.SHIP_NAME;
            shippOrderDto.VOYAGE = rmode.VOYAGE;


            shippOrderDto.SRC_PORT = rmode.SRC_PORT;
            shippOrderDto.DEST_PORT = rmode.DEST_PORT;

            shippOrderDto.CONTAINER_TYPE_SC = rmode.CONTAINER_TYPE_SC;
            shippOrderDto.CONTAINER_QTY = rmode.CONTAINER_QTY;


            shippOrderDto.TRAILER_OWNER = rmode.TRAILER_OWNER;
            shippOrderDto.DRIVER_NAME = rmode.DRIVER_NAME;
            shippOrderDto.LOADING_TYPE_SC = rmode.LOADING_TYPE_SC;
            shippOrderDto.PLACE_DISCHARGE = rmode.PLACE_DISCHARGE;
            shippOrderDto.PLACE_DELIVERY = rmode.PLACE_DELIVERY;
            return shippOrderDto;
        } 
        
        
        /// <summary>
        /// Builds the pallet line. The sku row is looked up by the goods SKU, skuId, but the line
        /// itself gets palletskuId. PACK_ID comes from the goods SKU's pack, so that sku row must
        /// exist for the owner.
        /// </summary>
        private ShippingOrderDetailEditDTO  SetShippingOrderDto(string ownerId, string  skuId , string palletskuId , decimal  qty , CrudRepositoryBase _crud)
        {
            ShippingOrderDetailEditDTO shipp = new ShippingOrderDetailEditDTO();
            var skuinfo = _crud.GetByQuery<SCM.WMS7.Model.Models.sku>(s => s.OWNER_ID == ownerId && s.SKU_ID == skuId).FirstOrDefault();
            // Uses the first pack_detail row of that pack whose PACK_LEVEL is "4".
            var pack = _crud.GetByQuery<pack_detail>(q => q.PACK_ID == skuinfo.PACK_ID).Where(s => s.PACK_LEVEL == "4").FirstOrDefault();
            // Stays 1 when no such pack row exists or its PACK_QTY is not above 0.
            decimal desqty = 1;
            if (pack != null)
            {
                //标准包装
                if (pack.PACK_QTY.GetValueOrDefault() > 0)
                {
                    // Rounds up so a part-filled unit still counts. For example, qty 25 with
                    // PACK_QTY 10 gives 2.5, which becomes 3, and qty 20 gives exactly 2.
                    desqty = Math.Ceiling(CommonMethod.GetDecValue(qty/pack.PACK_QTY));
                }
            }
            shipp.SKU_ID = palletskuId;
            shipp.OWNER_ID = ownerId;
            shipp.PACK_ID = skuinfo.PACK_ID;
            shipp.ORIGINAL_QTY = desqty;
            shipp.ORDER_QTY = desqty;
            return shipp;
        }

        /// <summary>
        /// Hands the shipped transfer orders on to their destination warehouse: the in-transit records
        /// and the receipts there (OutboundInfoService.CreateIntransitAndReceipt, which reads the orders
        /// itself). Returns the collected error messages, empty when every order went through.
        /// </summary>
        private string OutTranferInOrer(List<string> shippingOrderIds, CrudRepositoryBase crud, WHConfigQueryDTO wh, string waveId)
        {
            // The service is resolved from a work context obtained again for wh, and
            // CreateIntransitAndReceipt receives only the order ids.
            var failures = UnityTool.GetUnityContainer(ref wh).Resolve<OutboundInfoService>().CreateIntransitAndReceipt(shippingOrderIds);
            // Failure messages are joined with ";", so two failures "a" and "b" give "a;b". An
            // empty failure list gives "", which the caller treats as success.
            return string.Join(";", failures.Select(f => f.ERROR_MSG));
        }
    }
}
