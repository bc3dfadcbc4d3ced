/*
 * Reverses picking for a set of pick records by moving the picked stock to a given location and
 * pallet, one shipping order at a time, and also serves a barcode lookup and a pair of
 * factory-return pallet operations. For each order, CancelPickDetailToLoc removes container lines,
 * cancels the pick and then the allocation, and then saves a confirmed inventory move from the
 * pick locations to the target. An order that fails is rolled back and recorded while the loop
 * continues; all collected errors are thrown together at the end. QueryFactoryReturnByLpn returns
 * lot data for a pallet that shipped on a recent factory-return order, and InsertFactoryReturn
 * stores the resulting transfer record through the shared repository and unit of work.
 */
namespace SCM.WMS7.Service.CustomsDeclaration
{
    using Quantum.Framework;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.ApplicationService;
    using SCM.WMS7.Service.IService;
    using SCM.WMS7.Service.Inbound;
    using SCM.WMS7.Service.Log;
    using SCM.WMS7.Service.Message;
    using SCM.WMS7.Service.Outbound;
    using SCM.WMS7.Service.PortalSite;
    using SCM.WMS7.Service.Tools;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Text;
    using Quantum.FrameWorkCore.CommonModels;
    using Quantum.FrameWorkCore.Log;
    using Quantum.FrameWorkCore.Mail;
    using Quantum.FrameWorkCore.UserSession;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.JsonEx;
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        public void CancelPickDetailToLoc(List<String> pickIdList, String toLoc, String toLpn, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            // wh is passed by reference, so the call may set it; later steps read wh.WH_GID and
            // pass wh to number generation and status updates.
            var unity = UnityTool.GetUnityContainer(ref wh);
            var repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            var uow = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();

            // Matching uses Contains, so duplicate IDs in pickIdList do not produce duplicate pick
            // rows.
            var pickDetailList = repo.GetByQuery<shipping_pick_detail>(n => pickIdList.Contains(n.PICK_ID));
            if (pickDetailList.Count == 0)
            {
                throw new BusinessException(C.R("无数据可取消拣货到货位!"));
            }

            // The whole request is rejected if even one pick is not in the Picked status; nothing
            // has been changed at this point.
            if (pickDetailList.Any(n => n.ORDER_STATUS_SC != OrderStatus.Picked))
            {
                throw new BusinessException("非拣货状态不能取消拣货到货位");
            }

            var containerDetailList = repo.GetByQuery<shipping_container_detail>(n => pickIdList.Contains(n.PICK_ID));
            if (containerDetailList.Any())
            {
                var containerIdList = containerDetailList.Select(p => p.SHIPPING_CONTAINER_ID).Distinct().ToList();
                // Containers whose status is New, PartPick or Pick are allowed through. A
                // container in any other status blocks the whole request.
                var canDeleteContainerList = repo.GetByQuery<shipping_container>(n => containerIdList.Contains(n.SHIPPING_CONTAINER_ID)).Where(p => !new List<int>
                                                                                                                                                    {
                                                                                                                                                        ShippingContainerStatus.New,
                                                                                                                                                        ShippingContainerStatus.PartPick,
                                                                                                                                                        ShippingContainerStatus.Pick
                                                                                                                                                    }.Contains(p.STATUS.Value))
                                                                                                         .ToList();
                // The message built below has one entry per blocking container, listing the pick
                // IDs it holds and the container ID.
                if (canDeleteContainerList != null && canDeleteContainerList.Any())
                {
                    StringBuilder sbContainerInfo = new StringBuilder();
                    foreach (var container in canDeleteContainerList)
                    {
                        var detailList = containerDetailList.Where(p => p.SHIPPING_CONTAINER_ID == container.SHIPPING_CONTAINER_ID).Select(p => p.PICK_ID).Distinct().ToList();
                        sbContainerInfo.Append(string.Format(C.R("OutboundInfoService_000170"), string.Join(", ", detailList), container.SHIPPING_CONTAINER_ID));
                    }

                    throw new BusinessException(string.Format(C.R("OutboundInfoService_000171"), sbContainerInfo.ToString()));
                }
            }

            // User and session are captured once, before the loop, so the background event-log
            // task below can use them after the request scope has moved on.
            var tranUser = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();

            var results = new List<SyncResult>();
            var outboundFunction = unity.Resolve<OutboundFunction>();
            var containerService = unity.Resolve<ShippingContainerService>();
            var invInfoService = unity.Resolve<InvInfoService>();
            var inboundFunction = unity.Resolve<InboundFunction>();

            // Lot attribute rows are loaded once for all picks and matched in memory per pick when
            // the move lines are built.
            var lots = pickDetailList.Select(p => p.LOT).ToList();
            var lotList = repo.GetByQuery<lot_attribute>(n => lots.Contains(n.LOT));

            // Picks are grouped by shipping order and each order is handled independently. For
            // example, picks P1 and P2 on order A and P3 on order B give two groups, and a failure
            // on A does not stop B.
            var orderPickGroup = pickDetailList.GroupBy(p => p.SHIPPING_ORDER_ID).ToDictionary(k => k.Key, v => v.ToList());
            foreach (var orderPickItem in orderPickGroup)
            {
                var pickList = orderPickItem.Value;
                var pickIds = pickList.Select(p => p.PICK_ID).ToList();
                // Marks where this order's entries start in the shared results list, so the
                // failure check below looks only at this order.
                var resultStart = results.Count;
                try
                {
                    var orderID = orderPickItem.Key;
                    // The owner of the first pick is used for the whole move header, including the
                    // owner lookup and serial checks.
                    var ownerID = pickList.FirstOrDefault().OWNER_ID;

                    // A new move number is generated for each order, so one request can create
                    // several inventory moves.
                    var moveID = NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE", wh);
                    var ownerSerial = repo.GetByID<owner>(new object[] { ownerID });

                    // The header total is the sum of picked quantities. For example, picks of 3
                    // and 5 give TOTAL_MOVE_QTY 8.
                    InvMoveEditDTO invmovedto = new InvMoveEditDTO
                    {
                        WH_ID = wh.WH_GID,
                        OWNER_ID = ownerID,
                        MOVE_ID = moveID,
                        MOVE_STATUS_SC = InvMoveStatus.Confirmed,
                        MOVE_MODE_SC = "OrderMove",
                        MOVE_TYPE_SC = "CancelPicked",
                        EXTERNAL_MOVE_ID2 = orderID,
                        MOVE_DATE = DateTime.Now,
                        SERIAL_CONTROL = ownerSerial.SERIAL_CONTROL,
                        SKU_OWNER_ID = ownerID,
                        TOTAL_MOVE_QTY = pickList.Sum(n => n.PICKED_QTY),
                    };

                    List<InvMoveDetailEditDTO> invmovedtoList = new List<InvMoveDetailEditDTO>();
                    // Line numbers restart at 1 for each order's move.
                    int line_id = 1;
                    foreach (var pick in pickList)
                    {
                        // Both the move quantity and the confirmed quantity equal the picked
                        // quantity, so the whole picked amount goes to toLoc and toLpn.
                        var moveQty = CommonMethod.GetDecValue(pick.PICKED_QTY);
                        var lotDetail = lotList.FirstOrDefault(n => n.LOT.Equals(pick.LOT));

                        var invMove = new InvMoveDetailEditDTO
                        {
                            CASE_ID = pick.CASE_ID,
                            LOC = pick.LOC,
                            LPN_ID = pick.LPN_ID,
                            TO_CASE_ID = pick.TO_CASE_ID,
                            TO_LOC = toLoc,
                            TO_LPN_ID = toLpn,
                            SKU_ID = pick.SKU_ID,
                            SKU_NAME = pick.SKU_NAME,
                            MOVE_QTY = moveQty,
                            LOT = pick.LOT,
                            OWNER_ID = pick.OWNER_ID,
                            SKU_OWNER_ID = pick.OWNER_ID,
                            MOVE_ID = moveID,
                            LINE_ID = line_id,
                            MOVE_CONFIRM_QTY = moveQty,
                            PACK_ID = pick.PACK_ID,
                            PACK_QTY = pick.PACK_QTY,
                            IS_SERIAL = inboundFunction.checkSerailControl(unity, ownerID, pick.SKU_ID),
                            MOVE_STATUS_SC = InvMoveStatus.New
                        };

                        // When a lot record is found, its attributes are mapped onto the move
                        // line. Otherwise the line keeps only the fields set above.
                        if (lotDetail != null)
                            WmsAutoMapper.Mapper.Map(lotDetail, invMove);
                        invmovedtoList.Add(invMove);
                        line_id++;
                    }

                    // Only container lines belonging to this order's picks are removed, grouped by
                    // container so each container is handled in one call.
                    var deleteContainerDetailList = containerDetailList.Where(p => pickIds.Contains(p.PICK_ID)).ToList();
                    if (deleteContainerDetailList != null && deleteContainerDetailList.Any())
                    {
                        foreach (var item in deleteContainerDetailList.GroupBy(p => p.SHIPPING_CONTAINER_ID).ToDictionary(k => k.Key, v => v.ToList()))
                        {
                            var containerList1 = WmsAutoMapper.Mapper.Map<List<shipping_container_detail>, List<ShippingContainerDetailQueryDTO>>(item.Value);
                            var tempPickIds = containerList1.Select(d => d.PICK_ID).Distinct().ToList();
                            var pickList1 = pickList.Where(p => tempPickIds.Contains(p.PICK_ID)).ToList();
                            // Status checking on the container service is switched off before each
                            // delete. The earlier status check has already screened these
                            // containers.
                            containerService.IsCheckStatus = false;
                            containerService.DeleteShippingContainerDetail(item.Key, containerList1, pickList1);
                        }
                    }

                    //撤销明细出库数量
                    foreach (var pickDetail in pickList)
                    {
                        // Each cancel call receives a fresh shipping_pick_detail mapped from the
                        // pick, so the entries in pickList are not changed by this step and can be
                        // reused for the allocation cancel below.
                        results.Add(outboundFunction.ExecuteCancelPickinfo(unity, uow, WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(pickDetail, new shipping_pick_detail()), tranUser.UserID));
                    }

                    // The pick cancellation is committed before the order's pick status is
                    // updated, and the allocation cancellation follows as a separate commit.
                    uow.Commit();
                    outboundFunction.UpdateStatusPross(orderID, OrderOptionStep.Pick, true, results, tranUser, userssid, wh);

                    foreach (var pickDetail in pickList)
                    {
                        results.Add(outboundFunction.ExecuteCancelAllocate(unity, uow, WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(pickDetail, new shipping_pick_detail()), tranUser.UserID));
                    }

                    uow.Commit();
                    outboundFunction.UpdateStatusPross(orderID, OrderOptionStep.Allocate, true, results, tranUser, userssid, wh);

                    // This check runs after both commits. If any result for this order failed, the
                    // pick and allocation cancels already stay committed, but the inventory move
                    // below is not saved.
                    if (results.Skip(resultStart).Any(n => n.IS_OK == "N"))
                    {
                        throw new BusinessException(string.Format(C.R("OutboundInfoService_000172"), string.Join(",", results.Skip(resultStart).Where(n => n.IS_OK == "N").Select(p => p.ERROR_MSG).ToList())));
                    }


                    // The move header is saved as confirmed first, and then its lines are
                    // completed, which moves the stock to the target location and pallet.
                    invInfoService.SaveInvMoveComfirm(invmovedto, unity, uow, InvMoveStatus.Confirmed, true);

                    invInfoService.SaveInvMoveComplated(invmovedtoList, unity, uow, "N", "Y");

                    uow.Commit();

                    // The event log is written on a background task and does not hold up or roll
                    // back the order's processing.
                    ScopedTask.Run(taskUnity =>
                    {
                        MessageTool.SaveEventLog("WMS", C.R("库存移动新建"), JsonConvert.JsonSerializer(invmovedto), tranUser, userssid);
                    });

                    // Two operation records are written for the order, one for each of the two
                    // message keys.
                    _outboundInfoService.ShippingOrderOperationNew(orderID, "OutboundInfoService_000140", string.Empty, "OutboundInfoService_000161", "SHIPPING_ORDER");
                    _outboundInfoService.ShippingOrderOperationNew(orderID, "OutboundInfoService_000140", string.Empty, "OutboundInfoService_000146", "SHIPPING_ORDER");
                }
                catch (Exception ex)
                {
                    // On any failure the order is logged, the unit of work is reset to drop
                    // uncommitted changes, and a failed result is added. Steps already committed
                    // for this order stay in place.
                    LogEx.LogInfo("订单" + orderPickItem.Key + "取消拣货到货位异常," + JsonConvert.JsonSerializer(ex));
                    uow.Reset();
                    results.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message ?? "" });
                }
                
            }

            // After all orders, every failure message from every order is joined into one
            // exception. Orders that succeeded remain committed.
            if (results != null && results.Count > 0)
            {
                if (results.Any(p => p.IS_OK == "N"))
                {
                    throw new BusinessException(string.Join(",", results.Where(n => n.IS_OK == "N").Select(p => p.ERROR_MSG).ToList()));
                }

            }
        }
        //根据skuId取条码
        public sku_barcode GetSkuBarCodeBySku(string skuID)
        {
            // Looks up a barcode row by exact SKU ID.
            return _repo.Get<sku_barcode>(d => d.SKU_ID == skuID);
        }

        #region  废弃转产出
        public object QueryFactoryReturnByLpn(string lpn)
        {
            // Sets a three-day window from now, used both for earlier transfers of the pallet and
            // for eligible factory-return orders.
            DateTime dateStr = DateTime.Now.AddDays(-3);
            // A pallet with a transfer record created within the window is refused, so the same
            // pallet cannot be transferred twice in that period.
            var rework_lot_transfer = _repo.GetByQuery<rework_lot_transfer>(d => d.LPN_ID == lpn && d.CREATED_DATE >= dateStr);
           
            if (rework_lot_transfer != null && rework_lot_transfer.Any())
            {
                throw new Exception("该托盘已存在转移记录，请检查!");
            }

            // Candidate orders are factory returns with status code 60 or higher and an order date
            // inside the window.
            var tt = _repo.GetByQuery<shipping_order>(d => d.ORDER_TYPE_SC == "FactoryReturn" && d.ORDER_STATUS_SC >= 60 && d.ORDER_DATE >= dateStr);

            if (tt == null || !tt.Any())
            {
                throw new Exception("未匹配到订单信息");
            }
            // The order ID sequence is not materialized here and is used as the Contains list in
            // the next query.
            var orderIDs = tt.Select(d => d.SHIPPING_ORDER_ID);

            var detail = _repo.GetByQuery<shipping_detail_history>(d => orderIDs.Contains(d.SHIPPING_ORDER_ID) && d.LPN_ID == lpn);
            // Exactly one shipped-history row must match the pallet across the candidate orders.
            // Zero rows or several rows both raise the same error.
            if (detail == null || !detail.Any() || detail.Count > 1)
            {
                throw new Exception("托盘未匹配到批次数据，请查证");
            }
            var lotData = detail.FirstOrDefault();
            // Returns an anonymous object with the history row's quantity, dates and lot
            // attributes 02 to 15, and with ADD_DAY fixed to "N".
            return new
            {
                LPN_ID = lpn,
                OWNER_ID=lotData.OWNER_ID,
                SKU_ID = lotData.SKU_ID,
                SKU_NAME=lotData.SKU_NAME,
                SHIPPED_QTY= lotData.SHIPPED_QTY,
                PRODUCTION_DATE= lotData.PRODUCE_DATE,
                EXPIRE_DATE= lotData.EXPIRE_DATE,
                SKU_PROPERTY=lotData.SKU_PROPERTY,
                ADD_DAY="N",
                LOT_ATTR02 = lotData.LOT_ATTR02,
                LOT_ATTR03 = lotData.LOT_ATTR03,
                LOT_ATTR04 = lotData.LOT_ATTR04,
                LOT_ATTR05 = lotData.LOT_ATTR05,
                LOT_ATTR06 = lotData.LOT_ATTR06,
                LOT_ATTR07 = lotData.LOT_ATTR07,
                LOT_ATTR08 = lotData.LOT_ATTR08,
                LOT_ATTR09 = lotData.LOT_ATTR09,
                LOT_ATTR10 = lotData.LOT_ATTR10,
                LOT_ATTR11 = lotData.LOT_ATTR11,
                LOT_ATTR12 = lotData.LOT_ATTR12,
                LOT_ATTR13 = lotData.LOT_ATTR13,
                LOT_ATTR14 = lotData.LOT_ATTR14,
                LOT_ATTR15 = lotData.LOT_ATTR15
            };
        }
        /// <summary>
        /// A GUID is assigned only when none is supplied, and then common fields are filled before
        /// the insert. The record is committed immediately and a fixed success message is returned.
        /// </summary>
        public string InsertFactoryReturn(rework_lot_transfer rework_Lot_Transfer)
        {
            if (string.IsNullOrEmpty(rework_Lot_Transfer.GUID))
            {
                rework_Lot_Transfer.GUID = Guid.NewGuid().ToString();
            }

            AutoFillModelData(rework_Lot_Transfer);
            _repo.Insert(rework_Lot_Transfer);
            _unitofWork.Commit();
            return "组托成功";
        }
        #endregion
    }
}
