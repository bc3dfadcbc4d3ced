/*
 * Handles stock and messaging for a disassembly (解冻) order. CreateDisassemblyData posts one
 * confirmed quantity from a pick detail: it records an inventory transaction, ships the stock out
 * through a mapped shipping pick detail, moves the pick counters, and writes the new detail
 * quantities back onto the BOM lines. Confirm and cancel event logs, and the completion message
 * for orders from OMS, are written on background tasks from the shared _disassemblyOrder, _wh and
 * _user fields. Batch creation runs under one database transaction and skips OMS lines that
 * already have an order. Cancellation checks each id and reports per id through a SyncResult.
 */
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.BaseClass.BaseModel;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.VasAutoRule;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 解冻
    /// </summary>
    public partial class DisassemblyService : BaseService, IService.IDisassemblyService
    {
        /// <summary>
        /// 创建解冻明细、移动配货明细，同时更新配货明细解冻中间态
        /// </summary>
        /// <param name="nowBomDatas">已确认解冻商品</param>
        /// <param name="orgPickDetail">原始解冻配货明细</param>
        /// <param name="currentPickedLot">当前解冻配货批次</param>
        /// <param name="currentDisassemblyQty">当前解冻数量</param>
        private void CreateDisassemblyData(List<disassembly_bom_detail> nowBomDatas,
            disassembly_pick_detail orgPickDetail, lot_attribute currentPickedLot, decimal currentDisassemblyQty
            )
        {
            //创建解冻明细并移动配货明细
            var datas = CreateDisassemblyDetail(Order, nowBomDatas, _disassemblyDetails, orgPickDetail, currentPickedLot, currentDisassemblyQty, true);
            //处理解冻订单商品实际解冻完成数量
            if (orgPickDetail.PICKED_QTY > 0)
            {
                // Only a pick detail that still holds picked stock is posted. The transaction
                // record, the mapping and the inventory call all happen before PICKED_QTY and
                // DISASSEMBLED_QTY are changed below, so they see the counters as they were before
                // this quantity.
                _invTransRecord.SaveDisassemblyTrans(_unity, orgPickDetail, currentPickedLot, SourceTransType.DisassemblySub, currentDisassemblyQty);
                //Disassembly转ShippingPickDetail进行SpInvenotry出库操作
                var pickDetail = WmsAutoMapper.Mapper.Map<disassembly_pick_detail, shipping_pick_detail>(orgPickDetail);
                // The stock leaves through the shipping path (InvOperationType.Shipping) for
                // exactly currentDisassemblyQty, using the shipping_pick_detail mapped from the
                // disassembly pick detail. No target lot is given.
                _invTransRecord.ExecuteSpInventory(
                   _unitofWork,
                   pickDetail,
                   nameof(shipping_pick_detail),
                   "N",
                   InvOperationType.Shipping,
                   currentDisassemblyQty,
                   null    //BOM减BOM出货暂时无toLot信息
                  );
                // The quantity moves from picked to disassembled, and the status follows what is
                // left. Example: PICKED_QTY 10 and current 4 leave 6 picked, so the status is
                // PartDisassemlby; a current quantity of 10 leaves 0, so the status is
                // Disassemlby.
                orgPickDetail.PICKED_QTY -= currentDisassemblyQty;
                orgPickDetail.DISASSEMBLED_QTY += currentDisassemblyQty;
                orgPickDetail.DISASSEMBLY_STATUS = orgPickDetail.PICKED_QTY > 0 ? DisassemblyOrderStatus.PartDisassemlby.ToString() : DisassemblyOrderStatus.Disassemlby.ToString();
                AutoFillModelData(orgPickDetail);
            }
            else
            {
                //强制完成：强制完成配货明细后，工作量为0时,仍需将配货明细状态改为完成
                if (int.TryParse(orgPickDetail.DISASSEMBLY_STATUS, out int tempStatus) && tempStatus > 0 && tempStatus < DisassemblyOrderStatus.Disassemlby)
                {
                    // Reached when PICKED_QTY is zero or less. A numeric status strictly between 0
                    // and Disassemlby is closed to Disassemlby. A status of "0", a non-numeric
                    // status, or one already at or past Disassemlby is left as it is.
                    orgPickDetail.DISASSEMBLY_STATUS = DisassemblyOrderStatus.Disassemlby.ToString();
                    AutoFillModelData(orgPickDetail);
                }
            }
            //当前解冻商品解冻明细汇总
            var nowDetailDic = datas.GroupBy(g => g.SKU_ID).ToDictionary(k => k.Key, v => (v.Sum(s => s.DISASSEMBLY_QTY)));//key:SKUId

            //回写计划明细解冻数量
            if (nowDetailDic.Any())
            {
                // nowDetailDic holds, per SKU, the summed DISASSEMBLY_QTY of the details just
                // created. Each BOM line takes at most its remaining quantity (BOM minus
                // confirmed) from its SKU's sum. Whatever is not taken stays in the dictionary for
                // later BOM lines with the same SKU.
                foreach (var item in nowBomDatas)
                {
                    if (nowDetailDic.ContainsKey(item.SKU_ID))
                    {
                        var qty = nowDetailDic[item.SKU_ID];
                        if (qty != 0)
                        {
                            var spQty = qty;//实际可回写值
                            // Example: SKU A sums to 7, and two A lines have 5 and 4 remaining.
                            // The first line takes 5 and leaves 2 in the dictionary. The second
                            // takes those 2 and leaves 0, so any further A line is skipped by the
                            // qty != 0 test.
                            if (qty > item.DISASSEMBLY_BOM_QTY - item.DISASSEMBLY_CONFIRM_QTY)
                            {
                                spQty = item.DISASSEMBLY_BOM_QTY - item.DISASSEMBLY_CONFIRM_QTY;//明细剩余值
                                                                                               //多出来的已经解冻的数据，将该商品容器中间表值清零
                                nowDetailDic[item.SKU_ID] -= (item.DISASSEMBLY_BOM_QTY - item.DISASSEMBLY_CONFIRM_QTY);
                            }
                            else
                            {
                                // The line can absorb the whole sum, so nothing is left for later
                                // lines of this SKU.
                                nowDetailDic[item.SKU_ID] = 0;
                            }
                            // The confirmed quantity grows only by spQty, the part this line could
                            // take, so it never passes DISASSEMBLY_BOM_QTY through this method.
                            item.DISASSEMBLY_CONFIRM_QTY = CommonMethod.GetDecPlus(item.DISASSEMBLY_CONFIRM_QTY, spQty);
                            AutoFillModelData(item);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The disassembly confirm event (拆卸确认) of the order, as AssemblyService sends its
        /// assembly confirm: the order as it is now, logged on a background task.
        /// </summary>
        private void SendDisassemblyMessage()
        {
            SaveDisassemblyEventLog(C.R("拆卸确认"));
        }

        /// <summary>
        /// The disassembly cancel event (拆卸取消) of the order, as AssemblyService sends its
        /// assembly cancel.
        /// </summary>
        private void SendCancelDisassemblyMessage()
        {
            SaveDisassemblyEventLog(C.R("拆卸取消"));
        }

        private void SaveDisassemblyEventLog(string eventCode)
        {
            // The user, the session and the serialized order are read on the calling thread,
            // before the background task starts.
            var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var userssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
            // The order is serialized here, before the task starts, so the log holds the order as
            // it is at this call. Changes made afterwards are not included.
            string data = Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(WmsAutoMapper.Mapper.Map<DisassemblyOrderEditDTO>(_disassemblyOrder), false);
            ScopedTask.Run(taskUnity =>
            {
                // The warehouse comes from the background task's own scope (taskUnity), not from
                // the service's _wh field.
                MessageTool.SaveEventLog("WMS", eventCode, data, user, userssid, wh: taskUnity.GetWh());
            });
        }

        /// <summary>
        /// 发送作业完成的明细给OMS
        /// </summary>
        private void SendFinishDetailMessageToOms(bool IsForword)
        {
            // Orders that IsFromOms rejects send nothing at all.
            if (!IsFromOms())
            {
                return;
            }
            // taskUnity is not used. WriteOmsMessage reads _disassemblyOrder, _wh and _user when
            // the task runs, so it sees whatever those fields hold at that time.
            ScopedTask.Run(taskUnity =>
            {
                WriteOmsMessage(IsForword);
            });
        }
        /// <summary>
        /// 往OMS发送硅刻MESSAGE
        /// </summary>
        private void WriteOmsMessage(bool IsForword)
        {
            // The child container is built from _wh, and the repository resolved from it does the
            // reads below, apart from _unitofWork. The three reads sit outside the try block; only
            // building and logging the message is covered by the catch.
            using (var scope = UnityTool.GetCreateChildContainer(ref _wh))
            {
                var repo = scope.Resolve<CrudRepositoryBase>();
                //明细
                var disassemblyDetails = repo.GetByQuery<disassembly_detail>(p => p.DISASSEMBLY_ID == _disassemblyOrder.DISASSEMBLY_ID, true, false);
                var boms = repo.GetByQuery<disassembly_bom_detail>(p => p.DISASSEMBLY_ID == _disassemblyOrder.DISASSEMBLY_ID, true, false);
                var picks = repo.GetByQuery<disassembly_pick_detail>(p => p.DISASSEMBLY_ID == _disassemblyOrder.DISASSEMBLY_ID, true, false);

                try
                {

                    // 40:工单终结（完成 10:强制完成 20:工作完成 30:日计划生成）
                    int status = 20;
                    // The status is 20 by default. It becomes 30 when the confirmed total over all
                    // BOM lines reaches the BOM total, for example 100 of 100; 60 of 100 stays 20.
                    // With no BOM lines both sums are 0, so the status is 30. A false IsForword
                    // overrides either value with 10.
                    if (boms.Sum(p => p.DISASSEMBLY_CONFIRM_QTY) >= boms.Sum(n => n.DISASSEMBLY_BOM_QTY))
                    {
                        status = 30;
                    }
                    //强制关闭
                    if (!IsForword)
                    {
                        //强制完成
                        status = 10;
                    }
                    //Head
                    var heads = new List<OmsAssemblyOrDisassemblyOrderDetailArgs>();
                    // There is exactly one head entry. WorkCompleteQty is the DISASSEMBLED_QTY
                    // summed over every pick detail of the order; Sum skips null values.
                    // OMS_LINE_ID.Value throws if the order has no OMS line id, and the catch
                    // below turns that into a log entry.
                    var head = new OmsAssemblyOrDisassemblyOrderDetailArgs
                    {
                        LineId = _disassemblyOrder.OMS_LINE_ID.Value,
                        OwnerId = _disassemblyOrder.OWNER_ID,
                        SkuId = _disassemblyOrder.SKU_ID,
                        WorkCompleteQty = picks.Sum(p => p.DISASSEMBLED_QTY).Value,
                    };
                    heads.Add(head);

                    //Item
                    var details = new List<OmsDisassemblyDetailArgs>();
                    // One OMS detail is built for each disassembly_detail row, copying its fields
                    // one to one. With no rows, the details list goes out empty.
                    if (disassemblyDetails != null && disassemblyDetails.Any())
                    {
                        foreach (var item in disassemblyDetails)
                        {
                            var detail = new OmsDisassemblyDetailArgs
                            {
                                WorkOrderId = _disassemblyOrder.OMS_ORDER_ID,
                                LineId = _disassemblyOrder.OMS_LINE_ID.Value,
                                WmsId = item.DISASSEMBLY_ID,
                                WmsLineId = item.LINE_ID,
                                WhId = item.WH_ID,
                                DisassemblyPickId = item.DISASSEMBLY_PICK_ID,
                                PtStatusSc = item.PT_STATUS_SC,
                                DisassemblyDetailStatus = item.DISASSEMBLY_DETAIL_STATUS,
                                OwnerId = item.OWNER_ID,
                                SkuId = item.SKU_ID,
                                SkuName = item.SKU_NAME,
                                DisassemblyQty = item.DISASSEMBLY_QTY,
                                Loc = item.LOC,
                                LpnId = item.LPN_ID,
                                CaseId = item.CASE_ID,
                                Lot = item.LOT,
                                KeyLot = item.KEY_LOT,
                                LotAttr01 = item.LOT_ATTR01,
                                LotAttr02 = item.LOT_ATTR02,
                                LotAttr03 = item.LOT_ATTR03,
                                LotAttr04 = item.LOT_ATTR04,
                                LotAttr05 = item.LOT_ATTR05,
                                LotAttr06 = item.LOT_ATTR06,
                                LotAttr07 = item.LOT_ATTR07,
                                LotAttr08 = item.LOT_ATTR08,
                                LotAttr09 = item.LOT_ATTR09,
                                LotAttr10 = item.LOT_ATTR10,
                                LotAttr11 = item.LOT_ATTR11,
                                LotAttr12 = item.LOT_ATTR12,
                                LotAttr13 = item.LOT_ATTR13,
                                LotAttr14 = item.LOT_ATTR14,
                                LotAttr15 = item.LOT_ATTR15,
                                LotAttr16 = item.LOT_ATTR16,
                                LotAttr17 = item.LOT_ATTR17,
                                LotAttr18 = item.LOT_ATTR18,
                                LotAttr19 = item.LOT_ATTR19,
                                LotAttr20 = item.LOT_ATTR20,
                                LotAttr21 = item.LOT_ATTR21,
                                LotAttr22 = item.LOT_ATTR22,
                                LotAttr23 = item.LOT_ATTR23,
                                LotAttr24 = item.LOT_ATTR24,
                                LotAttr25 = item.LOT_ATTR25,
                                LotAttr26 = item.LOT_ATTR26,
                                LotAttr27 = item.LOT_ATTR27,
                                LotAttr28 = item.LOT_ATTR28,
                                LotAttr29 = item.LOT_ATTR29,
                                LotAttr30 = item.LOT_ATTR30,
                                FactoryCode = item.FACTORY_CODE,
                                StorageLocation = item.STORAGE_LOCATION,
                                SkuProperty = item.SKU_PROPERTY,
                                ReceiptLineId = item.RECEIPT_LINE_ID,
                                ReceiptId = item.RECEIPT_ID,
                                ExternalLot = item.EXTERNAL_LOT,
                                ProduceDate = item.PRODUCE_DATE,
                                ExpireDate = item.EXPIRE_DATE,
                                PackId = item.PACK_ID,
                                VendorId = item.VENDOR_ID,
                                ReceiptDate = item.RECEIPT_DATE,

                                DisassemblyDudf1 = item.DISASSEMBLY_DUDF1,
                                DisassemblyDudf2 = item.DISASSEMBLY_DUDF2,
                                DisassemblyDudf3 = item.DISASSEMBLY_DUDF3,
                                DisassemblyDudf4 = item.DISASSEMBLY_DUDF4,
                                DisassemblyDudf5 = item.DISASSEMBLY_DUDF5,
                                DisassemblyDudf6 = item.DISASSEMBLY_DUDF6,
                                DisassemblyDudf7 = item.DISASSEMBLY_DUDF7,
                                DisassemblyDudf8 = item.DISASSEMBLY_DUDF8,
                                DisassemblyDudf9 = item.DISASSEMBLY_DUDF9,
                                DisassemblyDudf10 = item.DISASSEMBLY_DUDF10,
                                DisassemblyDremark = item.DISASSEMBLY_DREMARK,
                                CreatedDate = item.CREATED_DATE,
                                CreatedBy = item.CREATED_BY,
                                UpdatedDate = item.UPDATED_DATE,
                                UpdatedBy = item.UPDATED_BY,
                                SkuOwnerId = item.SKU_OWNER_ID
                            };
                            details.Add(detail);
                        }
                    }
                    // The entries are positional: document type, status, OMS order id, the
                    // Disassemlby status, the user id, then the JSON for the heads, an empty
                    // assembly-detail list, and the disassembly details. The empty list keeps its
                    // slot between the heads and the details.
                    var param = new List<string>
                     {
                          "DISASSEMBLY_ORDER",//单据类型
                          status.ToString(),             //20：工作完成 30：日计划生成 10：强制完成
                          _disassemblyOrder.OMS_ORDER_ID,//工单ID
                          DisassemblyOrderStatus.Disassemlby.ToString(), //单据完成,
                          _user.UserID,
                          Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(heads,false),
                          Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(new List<OmsAssemblyDetailArgs>(),false),
                          Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(details,false)
                     };
                    //日志中心打印
                    MessageTool.SaveEventLog(
                        C.R("VAS_000092"),
                        C.R("VAS_000093"),
                        Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(param, false),
                        _user, Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID(), null, null, _wh.WH_GID, _disassemblyOrder.OMS_ORDER_ID, _wh
                        );
                }
                catch (Exception e)
                {
                    // The failure is only logged, with the order id, the OMS order id, the message
                    // and the inner exception. Nothing is rethrown, so the background task ends
                    // normally.
                    LogEx.LogError(string.Format(C.R("VAS_000178"), _disassemblyOrder.DISASSEMBLY_ID, _disassemblyOrder.OMS_ORDER_ID, e.Message, e.InnerException));
                }
            }
        }
        /// <summary>
        /// 是否来源于OMS工单
        /// </summary>
        /// <returns></returns>
        private bool IsFromOms()
        {
            // Only orders whose source is OMS or WEB and that carry a non-empty OMS_ORDER_ID count
            // as coming from OMS. Any other source returns false.
            if (_disassemblyOrder.ORDER_FROM_SC.Equals(VasFrom.OMS.ToString())
                ||
                _disassemblyOrder.ORDER_FROM_SC.Equals(VasFrom.WEB.ToString())
                )
            {
                return !string.IsNullOrEmpty(_disassemblyOrder.OMS_ORDER_ID);
            }
            return false;
        }

        #region
        /// <summary>
        /// 检查是否需要反算BOM数量
        /// </summary>
        public bool CheckDisassemblyBomQtyNeedBackCalc(string disassemblyOrderId)
        {
            // Init and CheckExist run first, so the flag is read for the order named by
            // disassemblyOrderId. The result is the inverse of IsCanModifyDisassemblyBomQty.
            Init(disassemblyOrderId);
            CheckExist();

            return !IsCanModifyDisassemblyBomQty;
        }
        #endregion
        #region
        /// <summary>
        /// 批量创建解冻单
        /// </summary>
        /// <param name="disassemblyOrderList">提交创建的解冻数据</param>
        /// <returns></returns>
        public List<string> BatchCreateDisassemblyOrder(List<DisassemblyOrderEditDTO> disassemblyOrderList, AssemblyOrderParameter param)
        {
            var result = new List<string>();
            // First() throws on an empty list. Existing orders are looked up only for the first
            // item's OMS order id, so an item with a different OMS order id never finds a match
            // and is created.
            var omsOrderId = disassemblyOrderList.First().OMS_ORDER_ID;
            // The transaction is opened before the existence query, and every order created in the
            // loop belongs to it.
            var tran = _unitofWork.DataContext.Database.BeginTransaction();
            var existOrders = _repo.GetByQuery<disassembly_order>(n => n.OMS_ORDER_ID == omsOrderId, true, false);//提交数据中已经存在的解冻数据
            try
            {
                foreach (var item in disassemblyOrderList)
                {
                    // A match needs both the OMS order id and the OMS line id. An existing order
                    // contributes its id and is not created again. existOrders is read once before
                    // the loop, so it only holds orders that existed at that time.
                    var existOrder = existOrders.FirstOrDefault(n => n.OMS_ORDER_ID == item.OMS_ORDER_ID && n.OMS_LINE_ID == item.OMS_LINE_ID);
                    if (existOrder == null)
                    {
                        result.Add(AddDisassemblyOrder2(item, param, false));
                    }
                    else
                    {
                        result.Add(existOrder.DISASSEMBLY_ID);
                        LogEx.LogInfo(string.Format(C.R("VAS_000179"), item.OMS_ORDER_ID, item.OMS_LINE_ID, existOrder.DISASSEMBLY_ID));
                    }
                }
                // The unit of work pushes its changes inside the open transaction, and tran.Commit
                // then makes them final together. Any exception rolls back every order in the
                // batch and is rethrown as a BusinessException carrying the original message.
                _unitofWork.Commit();
                tran.Commit();
            }
            catch (Exception ex)
            {
                tran.Rollback();
                throw new BusinessException(string.Format(C.R("VAS_000180"), ex.Message));
            }
            finally
            {
                tran.Dispose();
            }
            // The returned ids follow the input order, one per item, whether the order was created
            // or already existed.
            return result;
        }
        #endregion
        #region
        /// <summary>
        /// 解冻单，手动：作废，OMS:取消,从WMS系统执行作废，不推送OMS系统
        /// </summary>
        /// <param name="ids">取消的数据</param>
        /// <returns></returns>
        public List<SyncResult> DisassemblyOrderCancel(List<string> ids, DisassemblyOrderEditDTO udfDto = null)
        {
            var rs = new List<SyncResult>();
            // The orders are loaded once for all ids. Each id then yields exactly one SyncResult,
            // which starts with IS_OK "N"; a repeated id yields repeated results.
            var orders = _repo.GetByQuery<disassembly_order>(n => ids.Contains(n.DISASSEMBLY_ID), true, false);
            foreach (var id in ids)
            {
                var n = new SyncResult() { DATA_ID = id, IS_OK = "N" };
                var order = orders.FirstOrDefault(d => d.DISASSEMBLY_ID == id);
                if (order == null)
                {
                    n.ERROR_MSG = C.R("VAS_000097");
                    rs.Add(n);
                    continue;
                }
                // Only an order still in New status can be cancelled. Any later status is reported
                // with an error and left unchanged.
                if (order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.New)
                {
                    n.ERROR_MSG = C.R("VAS_000098");
                    rs.Add(n);
                    continue;
                }
                //解冻订单：WMS取消时，把OMS取消的记录中途态改为已同步
                var orderCancelStatus = _repo.Get<disassembly_status>(s => s.ORDER_ID == id && s.STATUS == 160, false);//160:解冻单取消(OMS) 
                // Cancellation also requires the order's status record with STATUS 160. Without
                // it, the id fails and nothing is written.
                if (orderCancelStatus == null)
                {
                    n.ERROR_MSG = C.R("VAS_000099");
                    rs.Add(n);
                    continue;
                }
                // The order update and the status record update go through one Commit call. A
                // non-empty errMsg is the only sign of failure here, and it is added to that id's
                // error message.
                Commit(() =>
                {
                    #region 维护解冻订单
                    order.DISASSEMBLY_STATUS = DisassemblyOrderStatus.Canceled;
                    if (udfDto != null)
                    {
                        // When udfDto is given, its fields are applied onto the order entity
                        // before it is saved.
                        SCM.WMS7.DTO.AutoMapper.Extend(order, udfDto);
                    }
                    AutoFillModelData(order); _repo.Update(order);
                    #endregion
                    #region
                    // The status record is stamped as executed and updated by the current user,
                    // with begin, end and update times taken at this moment.
                    orderCancelStatus.EXECUTE_BY = _user.UserID;
                    orderCancelStatus.EXECUTE_B_DATE = DateTime.Now;
                    orderCancelStatus.EXECUTE_E_DATE = DateTime.Now;
                    orderCancelStatus.UPDATED_DATE = DateTime.Now;
                    orderCancelStatus.UPDATED_BY = _user.UserID;
                    _repo.Update(orderCancelStatus);
                    #endregion
                },
                out string errMsg
                );
                if (!string.IsNullOrEmpty(errMsg))
                {
                    n.ERROR_MSG = C.R("VAS_000181：") + errMsg;
                }
                else
                {
                    n.IS_OK = "Y";
                }
                rs.Add(n);
            }
            return rs;
        }
        #endregion
        /// <summary>
        /// 检查是否同意计费订单
        /// </summary>
        /// <param name="order"></param>
        private void CheckSyncBillingOrder(disassembly_order order)
        {
            //当无需计费时，解冻订单的IS_BILLING为null
            if ("Y" != order.IS_BILLING)
            {
                // Anything other than exactly "Y" throws, including null, "N" and lowercase "y".
                // No billing sync happens for such an order.
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("VAS_000183"), order.DISASSEMBLY_ID));
            }
        }

        /// <summary>
        /// 获取配货明细的继承批次
        /// </summary>
        /// <returns></returns>
        public List<lot_attribute> GetMultiInheritedLot()
        {
            // Repeated lots in PickDetails have no effect on the Contains filter, so each matching
            // lot_attribute row is returned once. An empty PickDetails gives an empty id list,
            // which matches no rows.
            var lotIds = PickDetails.Select(p => p.LOT).ToList();
            return _repo.GetByQuery<lot_attribute>(p => lotIds.Contains(p.LOT), true, false);
        }
    }
}
