/*
 * Handles a warehouse's move orders, replenishment advices, shipping orders and event logs. Move
 * confirmation, kit-move confirmation and automatic picking all follow the same pattern. They take
 * a named lock bound to the warehouse, open a ReadCommitted transaction, save the unit of work and
 * then commit the transaction; on failure the Rollback helper resets and rolls back.
 * AutoPickingMoveBySku relies on instance state such as _bomId, _skuLot, _moveEdit and
 * _moveDetails being filled first. It sets _createInvMoveOperation, which
 * AutoPickingProcessInvMove and ProcessInvMove read to build and confirm the orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FunctionStatusProxyService;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.Sony;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service.CustomsDeclaration
{

    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        /// <summary>
        /// 调拨执行: confirms the move's picks that match pickQuery and the lot, under the move's
        /// lock; a failure is rolled back and returned as IS_OK "N".
        /// </summary>
        public SyncResult InvMoveConfirm(string moveId, InvMovePickDetailQueryDTO pickQuery, LotAttributeDTO skuLot)
        {
            var move = _repo.GetByID<inv_move>(moveId);
            // The existence check runs before the try block, so a missing move throws to the
            // caller instead of coming back as an IS_OK "N" result.
            if (move == null)
                throw new BusinessException("移动单" + moveId + ",数据不存在或已删除");
            InvMoveService invMoveService = _unity.Resolve<InvMoveService>();
            // The move is loaded into the resolved InvMoveService before DetailsConfirmMain runs,
            // since that call works on the service's loaded order.
            invMoveService.SetData(moveId, 0);
            pickQuery.MOVE_ID = moveId;
            // The lock key "InvMoveConfirm" plus the move id is the same one InvMoveBomConfirm
            // takes, so both confirmations of one move run one at a time.
            using (var lockObj = QuantumLockManagerProxy.GetQuantumLockManager("InvMoveConfirm", move.MOVE_ID))
            {
                lockObj.SetWhId(CommonMethod.GetWhGid(_unity));
                lockObj.Lock();
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        invMoveService.CheckProcessReuslt(invMoveService.DetailsConfirmMain(pickQuery, skuLot));
                        // Saving the unit of work first writes the pending changes inside the open
                        // transaction; tran.Commit then makes them permanent together.
                        _unitofWork.Commit();
                        tran.Commit();
                        return new SyncResult { IS_OK = "Y", DATA_ID = moveId };
                    }
                    catch (Exception e)
                    {
                        LogEx.LogError(e);
                        Rollback(_unitofWork, tran);
                        return new SyncResult { IS_OK = "N", DATA_ID = moveId, ERROR_MSG = e.Message };
                    }
                }
            }
        }

        /// <summary> 
        /// 套装出库
        /// </summary>
        /// <param name="moveId"></param>
        /// <param name="pickQuery"></param>
        /// <param name="skuLot"></param>
        /// <returns></returns>
        public SyncResult InvMoveBomConfirm(string moveId, InvMovePickDetailQueryDTO pickQuery, LotAttributeDTO skuLot)
        {
            SyncResult result = null;
            var move = _repo.GetByID<inv_move>(moveId);
            if (move == null)
                throw new BusinessException("移动单" + moveId + ",数据不存在或已删除");

            InvMoveService invMoveService = _unity.Resolve<InvMoveService>();
            // Everything from here up to the lock runs unlocked and outside the transaction:
            // loading the kit, checking the quantities and building the new pick lines.
            invMoveService.SetData(moveId, 0);

            //移动明细条件转查询类
            pickQuery.MOVE_ID = moveId;
            // SKU_ID is cleared so the model-derived condition does not narrow the search to one
            // SKU; the component SKU list is added as an IN condition further down instead.
            pickQuery.SKU_ID = string.Empty;

            // The kit id joins the move's owner and LOT_ATTR01 with "_", for example owner "O1"
            // and LOT_ATTR01 "K9" give "O1_K9".
            string bomId = move.SKU_OWNER_ID + "_" + skuLot.LOT_ATTR01;
            //套装明细
            var bomDetails = _repo.GetByQuery<bom_detail>(n => n.BOM_ID == bomId);

            //子件列表
            var skuIds = bomDetails.Select(n => n.COMPONENT_SKU_ID).ToList();
            //查询条件-移动明细
            var statusArray = new[] { InvMoveStatus.New, InvMoveStatus.PartConfirmed };

            LotAttributeDTO lotAttribute = skuLot.ToConvertValue<LotAttributeDTO>();
            List<string> lotIds = new List<string>();
            // Lot ids are looked up only when a converted lot attribute exists and
            // CheckModelIsNull returns true; an empty lookup then stops the confirmation instead
            // of silently matching every lot.
            if (lotAttribute != null && CommonMethod.CheckModelIsNull(lotAttribute))
            {
                //批次属性查询
                lotIds = CommonMethod.GetLotListByLotAttribute(skuIds, lotAttribute, _unity);
                if (lotIds.Count == 0)
                    throw new BusinessException("批次属性条件未查询出结果".R());
            }

            //拼接条件-移动明细
            SearchParameters pickCondition = new SearchParameters();
            // At most 999 pick lines are read in one page, so a move with more matching lines is
            // only partly seen here.
            pickCondition.PageInfo.PageSize = 999;
            pickCondition.GetSqlWhereByModel<InvMovePickDetailQueryDTO, inv_move_pick_detail>(pickQuery);

            if (lotIds.Any())
                pickCondition.QueryModel.Items.Add(new ConditionItem { Field = "LOT", Method = QueryMethod.IN, Value = lotIds.ToArray() });
            // Only lines of the kit's components with status New or PartConfirmed qualify; the LOT
            // filter is added only when lot ids were found.
            pickCondition.QueryModel.Items.Add(new ConditionItem { Field = "SKU_ID", Method = QueryMethod.IN, Value = skuIds.ToArray() });
            pickCondition.QueryModel.Items.Add(new ConditionItem { Field = "MOVE_STATUS_SC", Method = QueryMethod.IN, Value = statusArray });

            //查询条件的移计划拣货明细
            List<inv_move_pick_detail> pickDetailList = _repo.GetByPage<inv_move_pick_detail>(pickCondition).ToList();
            if (!pickDetailList.Any())
                throw new BusinessException("Inv_000146".R());

            //判断明细库存是否满足套装分配数
            List<inv_move_pick_detail> pickDetails = new List<inv_move_pick_detail>();//当前套装条件下子集列表

            // MOVE_QTY in the query is the number of kits, not of single items.
            decimal qty = pickQuery.MOVE_QTY;//套装数量
            foreach (var bomDetail in bomDetails)
            {
                //当前套装条件下子集列表
                pickDetails = pickDetailList.Where(n => n.SKU_ID == bomDetail.COMPONENT_SKU_ID).ToList();
                if (!pickDetails.Any())
                    throw new BusinessException("套装" + bomId + ",子件" + bomDetail.COMPONENT_SKU_ID + "," + "Inv_000146".R());
                //计划拣货明细数量
                var moveQty = pickDetails.Sum(n => n.MOVE_QTY);
                //子件拣货数量
                var needQty = bomDetail.BOM_QTY * qty;
                // Each component needs BOM_QTY times the kit count. For example, BOM_QTY 2 and 3
                // kits need 6; open lines summing to 5 throw Inv_000147 before anything is
                // written.
                if (moveQty < needQty)
                    throw new BusinessException("套装" + bomId + ",子件" + bomDetail.COMPONENT_SKU_ID + "," + "Inv_000147".R());
            }

            //重新分配将可用库存分给新建移动单
            List<inv_move_pick_detail> newPickDetails = new List<inv_move_pick_detail>();
            // A second pass runs only after every component has passed the check. It builds one
            // new pick detail per component from its open lines, with the component quantity and
            // status New.
            foreach (var bomDetail in bomDetails)
            {
                //当前套装条件下子集列表
                pickDetails = pickDetailList.Where(n => n.SKU_ID == bomDetail.COMPONENT_SKU_ID).ToList();

                //拣货明细指定套装出库查询类
                InvMovePickDetailQueryDTO pickDetail = new InvMovePickDetailQueryDTO();
                //拷贝属性
                pickDetail.Extend(pickQuery);
                //套装对应子件数量
                pickDetail.MOVE_QTY =  bomDetail.BOM_QTY * qty;
                pickDetail.MOVE_STATUS_SC = InvMoveStatus.New.ToString();
                var newPickInfo = invMoveService.GeneralPickInfo(pickDetail, pickDetails);
                // GeneralPickInfo may return null; such components add no new line.
                if (newPickInfo != null)
                    newPickDetails.Add(newPickInfo);
            }

            //这些全部已分配的明细后期会审核，为确认状态，需要改编分配状态，确认时再改回确认状态
            var newList = pickDetailList.Where(n => n.MOVE_STATUS_SC == InvMoveStatus.Confirmed).ToList();
            // Lines of the original move now in Confirmed are switched to Allocated before they
            // are handed to the confirm step below.
            newList.ForEach(n => n.MOVE_STATUS_SC = InvMoveStatus.Allocated);//此处为原单

            //更新原单
            using (var lockObj = QuantumLockManagerProxy.GetQuantumLockManager("InvMoveConfirm", move.MOVE_ID))
            {
                lockObj.SetWhId(CommonMethod.GetWhGid(_unity));
                lockObj.Lock();

                //事务启动
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        //存储库位更改
                        if (!string.IsNullOrEmpty(pickQuery.TO_LOC))
                        {
                            // A TO_LOC given in the query replaces the destination on every line
                            // being confirmed.
                            foreach (var n in newList)
                            {
                                n.TO_LOC = pickQuery.TO_LOC;
                            }
                        }

                        // The confirm step works on the lines set here, so this call must come
                        // before ConfirmMain.
                        invMoveService.SetPickDetails(newList);

                        //同步确认登记接口
                        var importRes = invMoveService.ConfirmMain();
                        // CheckProcessReuslt is applied to ConfirmMain's result, so a failed
                        // confirmation reaches the catch block and nothing is inserted.
                        invMoveService.CheckProcessReuslt(importRes);

                        if (newPickDetails != null)
                        {
                            // The new pick lines are inserted in the same transaction as the
                            // confirmation, so both are kept or both are rolled back.
                            _repo.BatchInsert(newPickDetails.ToArray());

                            //提交事务
                            _unitofWork.Commit();
                        }
                        tran.Commit();

                        result = new SyncResult
                        {
                            IS_OK = "Y",
                            DATA_ID = moveId
                        };
                    }
                    catch (Exception e)
                    {
                        //记录日志
                        LogEx.LogError(e);
                        //回滚事务
                        Rollback(_unitofWork, tran);
                        result = new SyncResult
                        {
                            IS_OK = "N",
                            DATA_ID = moveId,
                            ERROR_MSG = e.Message
                        };
                    }
                }
            }
            // result is always set by one of the two branches inside the transaction block.
            return result;
        }
        #region 自动拣货后返回移动ID
        /// <summary>
        /// 按SKU拣货返回移动单ID
        /// </summary>
        /// <param name="moveType">移动单类型</param>
        /// <returns>移动单ID</returns>
        public string AutoPickingMoveBySku(string moveType)
        {
            string moveId = string.Empty;
            // The move type is kept in a field for the order-building code that runs later.
            _moveType = moveType;

            //生成创建移动单对象
            using (var lockObj = QuantumLockManagerProxy.GetQuantumLockManager("OneClickInvMove", _fromLoc, skuId: string.IsNullOrEmpty(_skuLot.LOT_ATTR01) ? _invMovePickDetailParam.SKU_ID : _skuLot.LOT_ATTR01, otherInfoStr: _skuLot.SKU_PROPERTY ?? "")
                )
            {
                // The lock is keyed on the source location and on LOT_ATTR01 when present, else
                // the requested SKU. It also includes SKU_PROPERTY, so auto-picks of the same
                // stock wait for each other; it is bound to the warehouse before Lock.
                lockObj.SetWhId(_whModel.WH_GID);
                lockObj.Lock();

                // The literal "NULL" is handled the same as an empty kit code.
                if (!string.IsNullOrEmpty(_bomId) && _bomId != "NULL")
                {
                    //套装明细
                    var bomDetails = _repo.GetByQuery<bom_detail>(n => n.BOM_ID == _invMovePickDetailParam.OWNER_ID + "_" + _bomId, true, true);
                    if (!bomDetails.Any()) //验证有效性
                        throw new BusinessException("套装明细不存在");

                    GeneralBomInvMoveInfo(bomDetails);
                }
                else
                {
                    // Clearing _bomId here is what sends AutoPickingProcessInvMove down the
                    // single-order path; a leftover "NULL" would otherwise be taken as a kit code.
                    _bomId = string.Empty;
                    //设置配置库存
                    SetInv();

                    //检查是否可用拣货数量
                    CheckSkuInv();

                    //生成移动订单
                    GeneralInvMoveInfo();
                }

                //创建操作参数
                _createInvMoveOperation = new CreateInvMoveOperation
                {
                    IsCreateMoveOrder = true,
                    MoveOrderStatus = InvMoveStatus.Confirmed
                };//确认移动单


                using (var tran = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        // moveId can hold several ids joined by commas when a kit produces more
                        // than one order.
                        moveId = AutoPickingProcessInvMove();

                        //提交事务
                        _unitofWork.Commit();
                        tran.Commit();
                    }
                    catch (Exception e)
                    {
                        //记录日志
                        LogEx.LogError(e);
                        //回滚事务
                        Rollback(_unitofWork, tran);
                        // After rollback the exception is rethrown, unlike the confirm methods,
                        // which return an IS_OK "N" result.
                        throw e;
                    }
                }
            }
            return moveId;
        }

        /// <summary>
        /// 自动拣货处理移动单
        /// </summary>
        /// <returns></returns>
        string AutoPickingProcessInvMove()
        {
            // Without a kit, one order is built from all of _moveDetails. With a kit, one order is
            // built per distinct LOT_ATTR14. For example, lines with LOT_ATTR14 "A", "A" and "B"
            // give two orders and the result "id1,id2".
            List<string> moveIds = new List<string>();

            //自动拣货
            if (string.IsNullOrEmpty(_bomId))
            {
                this.ProcessInvMove();
                // If ProcessInvMove returned early, the id added is whatever _moveEdit already
                // held.
                moveIds.Add(_moveEdit.MOVE_ID);
            }
            else
            {
                foreach (var item in _moveDetails.GroupBy(n => n.LOT_ATTR14))
                {
                    // MOVE_ID is cleared so each group's SetData call gets _moveEdit without the
                    // previous group's id.
                    _moveEdit.MOVE_ID = string.Empty;
                    ProcessInvMove(item.ToList());
                    moveIds.Add(_moveEdit.MOVE_ID);
                }
            }
            return string.Join(",", moveIds);
        }

        /// <summary>
        /// Creates the move order _moveEdit with the given lines (all of _moveDetails by default)
        /// and, when _createInvMoveOperation asks for a confirmed order, confirms them against the
        /// stock at once. _moveEdit.MOVE_ID then holds the new order's id.
        /// </summary>
        private void ProcessInvMove(List<InvMoveDetailEditDTO> details = null)
        {
            // Nothing is created unless an operation asking for a new order has been set;
            // AutoPickingMoveBySku sets one before calling in.
            if (_createInvMoveOperation == null || !_createInvMoveOperation.IsCreateMoveOrder)
            {
                return;
            }
            details = details ?? _moveDetails;
            var moveService = _unity.Resolve<InvMoveService>();
            moveService.SetData(_moveEdit, true);
            _moveEdit.MOVE_ID = moveService.Order.MOVE_ID;
            // Every line is stamped with the new order's id before AddDetails, so lines passed
            // from a group end up on the order created for that group.
            details.ForEach(n => n.MOVE_ID = _moveEdit.MOVE_ID);
            var detailResults = moveService.AddDetails(details);
            // Distinct error messages of all failed lines are joined with "," and thrown, which
            // makes the caller roll back the whole transaction.
            if (detailResults.Any(n => n.IS_OK == "N"))
            {
                throw new BusinessException(string.Join(",", detailResults.Where(n => n.IS_OK == "N").Select(n => n.ERROR_MSG).Distinct().ToList()));
            }
            if (_createInvMoveOperation.MoveOrderStatus == InvMoveStatus.Confirmed)
            {
                // Only a Confirmed target status triggers the step that confirms the lines against
                // stock.
                moveService.AddComplatedDetailsBySearchInvDatas(details);
            }
        }
        #endregion

        /// <summary>
        /// 关闭补货建议
        /// </summary>
        /// <param name="Ids"></param>
        /// <returns></returns>
        public List<SyncResult> CloseReplenishmentAdviceOrder(string Ids)
        {
            List<SyncResult> result = new List<SyncResult>();
            // Ids is split on ",", so an empty string yields one empty id, which fails as not
            // found. All advices are read in one query.
            List<string> idList = Ids.Split(",").ToList();
            var advices = _repo.GetByQuery<replenishment_advice_order>(s => idList.Contains(s.REPLENISHMENT_ADVICE_ID));
            // Each distinct id gets its own transaction and result entry, so a failure rolls back
            // only that id; duplicates in Ids produce one entry.
            foreach (var id in idList.Distinct().ToList())
            {
                //事务启动
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    var sync = new SyncResult();
                    try
                    {
                        var adviceOrder = advices.Where(s => s.REPLENISHMENT_ADVICE_ID == id).FirstOrDefault();
                        if (adviceOrder == null)
                            throw new BusinessException("补货建议单" + id + "不存在!");
                        // Status "150" is the value this method writes; an advice already at "150"
                        // is reported as an error rather than closed again.
                        if ("150" == adviceOrder.REPLENISHMENT_ADVICE_STATUS)
                            throw new BusinessException("补货建议单" + id + "已是关闭状态!");
                        adviceOrder.REPLENISHMENT_ADVICE_STATUS = "150";
                        //修改补货头数据信息
                        _repo.Update(adviceOrder);
                        var adviceDetails = _repo.GetByQuery<replenishment_advice_order_detail>(s => s.REPLENISHMENT_ADVICE_ID == id);
                        if (adviceDetails.Any())
                        {
                            foreach (var detail in adviceDetails)
                            {
                                detail.STATUS = "150";
                                //修改补货行数据信息
                                _repo.Update(detail);
                            }
                        }
                        // The header and all of its detail lines are saved together before the
                        // transaction commits.
                        _unitofWork.Commit();
                        tran.Commit();
                        sync.DATA_ID = id;
                        sync.IS_OK = "Y";
                        result.Add(sync);
                    }
                    catch (Exception e)
                    {
                        //记录日志
                        sync.DATA_ID = id;
                        // The failed entry is added to the result before the rollback; Rollback
                        // logs its own errors, so the loop moves on to the next id.
                        sync.IS_OK = "N";
                        sync.ERROR_MSG = e.Message;
                        result.Add(sync);
                        LogEx.LogError(e);
                        //回滚事务
                        Rollback(_unitofWork, tran);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 保存消息类型信息
        /// </summary>
        /// <param name="typeName"></param>
        /// <param name="messageDto"></param>
        /// <returns></returns>
        public string SaveEventLogmessage(string typeName, object messageDto)
        {
            // Success returns an empty string and any failure returns the exception message, so
            // callers must check the text rather than catch exceptions.
            string mes = string.Empty;
            try
            {
                var login = SCM.WMS7.Service.Common.Utility.GetLoginUser();
                var sessionId = SCM.WMS7.Service.Common.Utility.GetUserSessionID();
                string whId = CommonMethod.GetWhGid(_unity);
                // The message object is stored as JSON together with the login user, session id
                // and warehouse id.
                MessageTool.SaveEventLog("WMS", typeName, messageDto.JsonSerializer(), login, sessionId, whGid: whId);
            }
            catch (Exception ex)
            {
                mes = ex.Message;
            }
            return mes;
        }

        /// <summary>
        /// 回滚事务
        /// </summary>
        /// <param name="unitOfWork"></param>
        /// <param name="tran"></param>
        void Rollback(UnitOfWork<scmwmsContext> unitOfWork, IDbContextTransaction tran)
        {
            try
            {
                // The unit of work is reset before the transaction is rolled back, so pending
                // tracked changes are not saved again by a later Commit.
                unitOfWork.Reset();
                tran.Rollback();
            }
            catch (Exception excp)
            {
                // Errors during rollback are logged and swallowed so the caller's catch block can
                // still build its result.
                LogEx.LogError(excp);
            }
        }

        #region 客户化接口

        /// <summary> ShippingOrder打印时过滤识别码 </summary>
        /// <param name="orderIds"></param>
        /// <returns></returns>
        public List<string> FilterPrintedData(List<string> orderIds, string printId)
        {
            // All orders are read in one query; the loop then keeps the input order, including
            // duplicate ids.
            var orders = _repo.GetByIDs<shipping_order>(n => n.SHIPPING_ORDER_ID, orderIds, false)
                              .ToList();
            List<string> result = new List<string>();
            foreach (var orderId in orderIds)
            {
                var order = orders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId);
                //没有相关打印日志直接返回
                if (!IsPrinted(order?.PRINT_RECORD, printId))
                {
                    result.Add(orderId);
                    continue;
                }
                // Orders already printed under this printId are dropped from the result and only
                // logged.
                LogEx.LogError($"{"PRINT_ID".R()}【{printId}】,{"SHIPPING_ORDER_ID".R()}【{orderId}】,已打印");
            }
            return result;
        }

        /// <summary>
        /// PRINT_RECORD is split on "|" into entries; the text before the first ":" in each entry
        /// is compared with printId.
        /// </summary>
        bool IsPrinted(string printRecord, string printId)
        {
            // For example, record "P1:a|P2:b" with printId "P2" gives true; a null or empty record
            // gives false.
            if (string.IsNullOrEmpty(printRecord)) return false;
            var result = false;
            var printArray = printRecord.Split("|");
            foreach (var item in printArray)
            {
                var temp = item.Split(":");
                if (temp[0] == printId)
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Carrier and consignee details of an open shipping order, found by its external id, are
        /// overwritten from the DTO; empty DTO values keep the stored ones.
        /// </summary>
        public void UpdateShippedOrderForCarrier(ShippingOrderEditDTO orderEditDto)
        {
            _order = _repo.Get<shipping_order>(n => n.EXTERNAL_ORDER_ID == orderEditDto.EXTERNAL_ORDER_ID, false);
            // _order is a shared field; CheckExist is called on it before any of its fields are
            // read.
            this.CheckExist();

            // Only orders whose status is at most New may be changed.
            if (_order.ORDER_STATUS_SC > OrderStatus.New)
                throw new BusinessException("出库订单" + _order.EXTERNAL_ORDER_ID + ",不是开放状态");

            var tradePartner = _repo.GetByID<shipping_trade_partner>(_order.SHIPPING_ORDER_ID);
            if (tradePartner != null)
            {
                // The address falls back to the DTO's CUSTOMER_ADDRESS_BAR, not to the stored
                // address; the other fields fall back to their stored values.
                tradePartner.CUSTOMER_ADDRESS = UpdateSelectValue(orderEditDto.CUSTOMER_ADDRESS, orderEditDto.CUSTOMER_ADDRESS_BAR);
                tradePartner.CUSTOMER_CONTACT = UpdateSelectValue(orderEditDto.CUSTOMER_CONTACT, tradePartner.CUSTOMER_CONTACT);
                tradePartner.CUSTOMER_PHONE = UpdateSelectValue(orderEditDto.CUSTOMER_PHONE, tradePartner.CUSTOMER_PHONE);
                tradePartner.CUSTOMER_ZIP = UpdateSelectValue(orderEditDto.CUSTOMER_ZIP, tradePartner.CUSTOMER_ZIP);
                tradePartner.CUSTOMER_EMAIL = UpdateSelectValue(orderEditDto.CUSTOMER_EMAIL, tradePartner.CUSTOMER_EMAIL);
                tradePartner.CUSTOMER_STATE = UpdateSelectValue(orderEditDto.CUSTOMER_STATE, tradePartner.CUSTOMER_STATE);
                tradePartner.CUSTOMER_CITY = UpdateSelectValue(orderEditDto.CUSTOMER_CITY, tradePartner.CUSTOMER_CITY);
                tradePartner.CUSTOMER_COUNTY = UpdateSelectValue(orderEditDto.CUSTOMER_COUNTRY, tradePartner.CUSTOMER_COUNTY);
                tradePartner.CARRIER_ID = UpdateSelectValue(orderEditDto.CARRIER_ID, tradePartner.CARRIER_ID);
                tradePartner.CARRIER_NAME = UpdateSelectValue(orderEditDto.CARRIER_NAME, tradePartner.CARRIER_NAME);
            }

            var transport = _repo.GetByID<shipping_transport>(_order.SHIPPING_ORDER_ID);
            if (transport != null)
            {
                transport.DEST_PORT = UpdateSelectValue(orderEditDto.DEST_PORT, transport.DEST_PORT);
                transport.SRC_PORT = UpdateSelectValue(orderEditDto.SRC_PORT, transport.SRC_PORT);
                transport.TRANSPORT_MODE_GID = UpdateSelectValue(orderEditDto.TRANSPORT_MODE_GID, transport.TRANSPORT_MODE_GID);
                transport.TRANSPORT_MODE_ID = UpdateSelectValue(orderEditDto.TRANSPORT_MODE_ID, transport.TRANSPORT_MODE_ID);
                transport.VEHICLE_NUMBER = UpdateSelectValue(orderEditDto.VEHICLE_NUMBER, transport.VEHICLE_NUMBER);
            }
            // Edits are saved before ShippingOrderOperation runs, and that operation's own changes
            // are saved by the second Commit. No explicit transaction wraps the two.
            _unitofWork.Commit();
            _outboundCommonMethod.ShippingOrderOperation(_order.SHIPPING_ORDER_ID, "Processor_BillingVoucher_000011".R(), "Processor_000069".R(), "CustomsDeclaration_000206".R(), _unity, _unitofWork);
            _unitofWork.Commit();
        }

        string UpdateSelectValue(string newValue, string oldValue)
        {
            // Both null and "" keep the old value, for example ("", "A") returns "A" and ("B",
            // "A") returns "B".
            if (string.IsNullOrEmpty(newValue)) return oldValue;
            return newValue;
        }


        public void CalculateData(List<string> ids, string BusinessType)
        {
            // The match is exact and case-sensitive; any other business type does nothing and
            // raises no error.
            switch (BusinessType)
            {
                case "Inbound":
                    CalculateReceipt(ids);
                    break;
                case "Outbound":
                    CalculateShippingOrder(ids);
                    break;
                default:
                    break;
            }
        }
        #endregion
    }

}
