/*
 * Manages disassembly pre-processing orders: paged and single-record queries with status names and
 * rates, creating, updating, deleting, voiding and disabling orders, their detail lines and
 * putaway rows, and a rollback of a disassembly back into stock. Every write goes through _repo
 * and is saved by _unitofWork.Commit. Several methods commit more than once, so the steps before a
 * later exception stay saved. Orders store status as the int of DisassemblyOrderStatus, while pick
 * details store the enum name as a string, so each comparison converts one side. Adding or
 * deleting a detail line recomputes the order's DISASSEMBLY_CONFIRM_QTY and shifts the matching
 * BOM detail's DISASSEMBLY_CONFIRM_QTY; the rollback reverses those quantities and sends negative
 * amounts to the inventory procedures.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework.Core.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Infrastructure;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Provider.ExceptionHandling;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using System;
using System.Collections.Generic;
using System.Linq;
namespace SCM.WMS7.Service
{
    public partial class DisassemblyService : BaseService, IService.IDisassemblyService
    {
        #region 拆装预处理单

        #region 查询

        /// <summary>
        /// 获取拆装预处理单
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public QueryResult<WmsDisassemblyOrderDto> GetDisassemblyOrderList(QueryDisassemblyOrderDto param)
        {
            // Paging later needs both the parameter and its PageInfo, so a missing one raises a
            // business exception before any query runs.
            if (param == null || param.PageInfo == null)
            {
                ThrowWMSBusinessException("param or pageInfo is null");
            }

            // The base query keeps one warehouse and sorts by DISASSEMBLY_ID descending, which is
            // string order. Each filter below is added only when its input is set, so a request
            // with no filters lists the whole warehouse.
            var queryList = _repo.GetByQuery<disassembly_order>(s =>
                                s.WH_ID == param.WhId)
                                .OrderByDescending(s => s.DISASSEMBLY_ID).AsQueryable();

            if (!StringHelper.IsEmpty(param.DisassemblyOrderId))
            {
                // This is a substring match: an input of "12" matches every order id that contains
                // 12, not only an exact id.
                queryList = queryList.Where(s => s.DISASSEMBLY_ID.Contains(param.DisassemblyOrderId));
            }

            if (!StringHelper.IsEmpty(param.CustomerId))
            {
                // The customer filter is also a substring match, here on OWNER_ID.
                queryList = queryList.Where(s => s.OWNER_ID.Contains(param.CustomerId));
            }

            // The date range is applied only when both ends are given. With only a start date, no
            // date filter is used. Both bounds are inclusive.
            if (param.StartDate != null
             && param.EndDate != null)
            {
                queryList = queryList.Where(s => s.CREATE_TIME >= param.StartDate
                                              && s.CREATE_TIME <= param.EndDate);
            }

            if (!StringHelper.IsEmpty(param.DisassemblyStatus))
            {
                // The status arrives as text and is parsed to DisassemblyOrderStatus, and the
                // enum's int is compared with the stored column. Text that does not parse fails
                // inside ToEnum before the query runs.
                queryList = queryList.Where(s => s.DISASSEMBLY_STATUS == (int)param.DisassemblyStatus.ToEnum<DisassemblyOrderStatus>());
            }

            if (!StringHelper.IsEmpty(param.DevanningOrderId))
            {
                queryList = queryList.Where(s => s.DEVANNING_ORDER_ID.Contains(param.DevanningOrderId));
            }

            // Paging runs after every filter. result.Total feeds ITotalDisplayRecords, and
            // ITotalRecords comes from a separate Count over the same filtered query, so the two
            // totals normally agree.
            var result = queryList.GetPaging(param.PageInfo);

            var sysCodeService = ServiceLoader.Load<SysCodeSetting>();
            // The code-setting lookup takes a string key, so the int status is turned to text
            // first; for example, status 3 is looked up as "3".
            Func<int, string> forDisassemblyOrderStatus = m => sysCodeService.GetDetailName(m.ToString());

            var rt = new QueryResult<WmsDisassemblyOrderDto>()
            {
                AaData = result.Source.AutoMap(d =>
                            {
                                var dto = d.MapTo<WmsDisassemblyOrderDto>();
                                dto.DisassemblyStatusName = forDisassemblyOrderStatus(d.DISASSEMBLY_STATUS);
                                // The task type name comes from the CON_WMS_TASK_TYPE dictionary.
                                // The rate is computed by CalcRate from the confirmed quantity and
                                // the planned DISASSEMBLY_QTY, in that argument order.
                                dto.TaskTypeName = _helper.GetValueByKey(d.TASK_TYPE, "CON_WMS_TASK_TYPE");
                                dto.TotalCompletionRate = CommonMethod.CalcRate(d.DISASSEMBLY_CONFIRM_QTY, d.DISASSEMBLY_QTY);
                                return dto;
                            }),
                SEcho = param.SEcho,
                ITotalDisplayRecords = result.Total,
                ITotalRecords = queryList.Count()
            };
            return rt;

        }

        /// <summary>
        /// 获取拆装预处理单--根据id
        /// </summary>
        /// <param name="disassemblyId"></param>
        /// <returns></returns>
        public WmsDisassemblyOrderDto GetDisassemblyOrderById(string disassemblyId)
        {
            // Returns null when no order has this id; it does not raise an exception.
            var model = _repo.GetByID<disassembly_order>(disassemblyId);
            return model?.MapTo<WmsDisassemblyOrderDto>();
        }

        /// <summary>
        /// 获取配方
        /// </summary>
        /// <param name="OrderId"></param>
        /// <returns></returns>
        public WmsCommodityInv GetBomSku(string OrderId)
        {
            var model = new WmsCommodityInv();
            var Order = _repo.GetByQuery<disassembly_order>(m => m.DISASSEMBLY_ID == OrderId, true, false);
            // When no order matches, the WmsCommodityInv created above is returned with none of
            // its fields set.
            if (Order.IsNotEmpty())
            {
                // SingleOrDefault throws InvalidOperationException if more than one order row
                // matches the id.
                var orderEn = Order.SingleOrDefault();
                // The order's BOM fields are copied into the SKU fields, so callers get the BOM
                // item as a commodity carrying the order's owner and picture.
                model.OWNER_ID = orderEn.OWNER_ID;
                model.SKU_ID = orderEn.BOM_ID;
                model.SKU_NAME = orderEn.BOM_NAME;
                model.LIST_PICTURE_URL = orderEn.BOM_PIC_URL;
            }
            return model;
        }

        /// <summary>
        /// 拆装预处理单编辑查询
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public QueryResult<WmsDisassemblyOrderEdit> GetDisassemblyOrderInfoList(QueryDisassemblyDetail param)
        {
            if (param == null || param.PageInfo == null)
            {
                ThrowWMSBusinessException("param or pageInfo is null");
            }
            // Unlike the list query, this one matches one exact order id and does not filter by
            // warehouse.
            var queryList = _repo.GetByQuery<disassembly_order>(s =>
                 s.DISASSEMBLY_ID == param.DisassemblyOrderId)
                .OrderByDescending(s => s.DISASSEMBLY_ID).AsQueryable();

            var result = queryList.GetPaging(param.PageInfo);

            var sysCodeService = ServiceLoader.Load<SysCodeSetting>();
            Func<int, string> forStatus = x => sysCodeService.GetDetailName(x.ToString());

            var rt = new QueryResult<WmsDisassemblyOrderEdit>()
            {
                AaData = result.Source.AutoMap(d =>
                {
                    var dto = d.MapTo<WmsDisassemblyOrderEdit>();
                    // Only the status name is added; the rates and task type name set by the list
                    // query are not filled here.
                    dto.DisassemblyStatusName = forStatus(d.DISASSEMBLY_STATUS);
                    return dto;
                }),
                SEcho = param.SEcho,
                ITotalDisplayRecords = result.Total,
                ITotalRecords = queryList.Count()
            };
            return rt;
        }

        /// <summary>
        /// 根据状态查询
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public List<string> GetIdByStatus(QueryDisassemblyOrderDto param)
        {
            // Only orders in the given warehouse, in the given status, and created by the
            // signed-in user (_operationContext.UserName) are returned.
            var queryList = _repo.GetByQuery<disassembly_order>(s =>
                s.WH_ID == param.WhId
             && s.DISASSEMBLY_STATUS == (int)param.DisassemblyStatus.ToEnum<DisassemblyOrderStatus>()
             && s.CREATE_USER == _operationContext.UserName)
             .OrderByDescending(s => s.DISASSEMBLY_ID).AsQueryable();
            if (queryList.IsNotEmpty())
            {
                // Ids come back in descending DISASSEMBLY_ID order, and an empty list is returned
                // instead of null when nothing matches.
                var result = queryList.Select(s => s.DISASSEMBLY_ID).ToList();
                return result;
            }
            else
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// 根据拆装明细的ID查询状态
        /// </summary>
        public List<int> GetOrderStatusByPickId(string pickId)
        {
            // Pick details are looked up by their own DISASSEMBLY_PICK_ID, not by order id.
            var queryList = _repo.GetByQuery<disassembly_pick_detail>(m => m.DISASSEMBLY_PICK_ID == pickId).ToList();
            if (queryList.Count > 0)
            {
                // Each pick row's status string is parsed back to the enum and returned as its
                // int, one entry per row in query order.
                return queryList.Select(s => (int)s.DISASSEMBLY_STATUS.ToEnum<DisassemblyOrderStatus>()).ToList();
            }
            else
            {
                return new List<int>();
            }
        }


        #endregion

        #region 保存

        /// <summary>
        /// 保存拆装预处理单
        /// </summary>
        /// <param name="wmsInfo"></param>
        /// <returns></returns>
        public string Save(WmsDisassemblyOrderDto wmsInfo)
        {

            // The DTO's status and id are overwritten: every new order starts as OrderCreated and
            // gets its id from the bill-number generator.
            var model = wmsInfo.MapTo<disassembly_order>();
            model.DISASSEMBLY_STATUS = (int)DisassemblyOrderStatus.OrderCreated;
            var disassemblyOrderId = _billNoGenerator.GetWmsBillNoString(Com.WmsBillNo.DisassemblyOrder);
            model.DISASSEMBLY_ID = disassemblyOrderId;
            // The warehouse comes from the operation context, not from the DTO, so orders are
            // always created in the caller's current warehouse.
            model.WH_ID = _operationContext.WhId;
            AutoFillModelData(model);
            // The insert and the commit both happen before the id is returned, so the caller gets
            // an id that is already stored.
            _repo.Insert(model);
            _unitofWork.Commit();
            return disassemblyOrderId;
        }

        #endregion

        #region 更新

        /// <summary>
        /// 更新拆装预处理单
        /// </summary>
        /// <param name="wmsInfo"></param>
        /// <returns></returns>
        public WmsDisassemblyOrderDto Update(WmsDisassemblyOrderDto wmsInfo)
        {
            // The incoming DTO is mapped to an entity only as a source of values; SetModelRowData
            // copies those values onto the tracked row loaded below.
            var saveInfoModel = wmsInfo.MapTo<disassembly_order>();

            var model = _repo.GetByID<disassembly_order>(wmsInfo.DISASSEMBLY_ID);

            // The lookup uses the DTO's DISASSEMBLY_ID. An unknown id raises a business exception
            // and nothing is written.
            if (model == null) { ThrowWMSBusinessException(C.R("CME_000009")); }

            SetModelRowData(model, saveInfoModel);
            _repo.Update(model);
            _unitofWork.Commit();

            // The result is mapped from the stored row after the commit, not from the incoming
            // DTO.
            return model.MapTo<WmsDisassemblyOrderDto>();
        }

        #endregion

        #region 删除

        /// <summary>
        /// 删除拆装预处理单
        /// </summary>
        /// <param name="disassemblyId"></param>
        public void DeleteDisassemblyOrder(string disassemblyId)
        {
            // Only the order row is removed here; no detail, pick or putaway rows are touched by
            // this method.
            var model = _repo.GetByID<disassembly_order>(disassemblyId);

            if (model == null) { ThrowBusinessException(C.R("CME_000009")); }

            _repo.Delete(model);
            _unitofWork.Commit();
        }


        /// <summary>
        /// 作废
        /// </summary>
        /// <param name="disassemblyId"></param>
        public void CancelDisassemblyOrder(string disassemblyId)
        {
            // Voiding changes only the status and the audit fields. The current status is not
            // checked, so any existing order can be voided. Detail add and delete reject voided
            // orders.
            var model = _repo.GetByID<disassembly_order>(disassemblyId);
            if (model == null) { ThrowWMSBusinessException(C.R("CME_000009")); }

            model.DISASSEMBLY_STATUS = (int)DisassemblyOrderStatus.OrderVoided;
            AutoFillModelData(model);
            _repo.Update(model);

            _unitofWork.Commit();
        }

        /// <summary>
        /// 失效
        /// </summary>
        /// <param name="disassemblyId"></param>
        public void DisableDisassemblyOrder(string disassemblyId)
        {
            // Disabling works like voiding but sets OrderDisabled, which detail add and delete
            // also reject.
            var model = _repo.GetByID<disassembly_order>(disassemblyId);
            if (model == null) { ThrowWMSBusinessException(C.R("CME_000009")); }

            model.DISASSEMBLY_STATUS = (int)DisassemblyOrderStatus.OrderDisabled;
            AutoFillModelData(model);
            _repo.Update(model);

            _unitofWork.Commit();
        }
        #endregion

        /// <summary>
        /// 检查明细中是否有条码编码支持批量的
        /// </summary>
        /// <returns></returns>
        public bool CheckDetailIsNeedBarCode(List<string> skuids, string ownerId)
        {
            // Returns true when at least one listed SKU of this owner has IS_NEED_BARCODE equal to
            // 1. An empty SKU list matches nothing and returns false.
            return _repo.GetByQuery<base_sku>(
                 s => skuids.Contains(s.SKU_ID) && s.OWNER_ID == ownerId && s.IS_NEED_BARCODE == 1)
                .IsNotEmpty();
        }

        /// <summary>
        /// 拆装拆装预处理单
        /// </summary>
        /// <param name="disassemblyId"></param>
        public void Disassembly(string disassemblyId, WmsExecutedInfo executedInfo)
        {
            // A rollback is allowed only when the order's int status equals Picked; any other
            // status raises a business exception before any data is read.
            var order = _repo.GetByID<disassembly_order>(disassemblyId);
            if (order == null) { ThrowWMSBusinessException(C.R("CME_000009")); }
            if (order.DISASSEMBLY_STATUS != (int)DisassemblyOrderStatus.Picked) { ThrowBusinessException(C.R("VAS_000145")); }

            // BOM and pick rows for the order are loaded once. The pick rows edited in the loop
            // are updated through _repo, and everything is committed together after the loop.
            var bomDetailList = _repo.GetByQuery<disassembly_bom_detail>(s => s.DISASSEMBLY_ID == disassemblyId);
            var pickDetailList = _repo.GetByQuery<disassembly_pick_detail>(s => s.DISASSEMBLY_ID == disassemblyId);

            // Only pick rows whose status string is the name Disassemlby are rolled back. If there
            // are none, a business exception is raised before any stock change.
            var queryList = pickDetailList.Where(s => s.DISASSEMBLY_STATUS == DisassemblyOrderStatus.Disassemlby.ToString()).ToList();
            if (queryList.Count == 0) { ThrowBusinessException(C.R("VAS_000149")); }
            foreach (var item in queryList)
            {
                //取消货物的数量 
                DisassemblyOrderQtyInfo model = new DisassemblyOrderQtyInfo(pickDetailList);
                model.DisassemblyedQty = CommonMethod.GetDecReduce(model.DisassemblyedQty, item.DISASSEMBLED_QTY);

                //1、解除组装的物品加回库存
                var lotAttribute = _repo.GetByID<lot_attribute>(item.LOT);
                // First, the assembled quantity of this pick row is recorded as added back into
                // stock, using the row's lot attribute and SourceTransType.RDisAssemblyAdd.
                _invTransRecord.SaveDisassemblyTrans(_unity, item, lotAttribute, SourceTransType.RDisAssemblyAdd, item.DISASSEMBLED_QTY.GetDecValue());

                //获取添加物品的数据
                var details = _repo.GetByQuery<disassembly_detail>(s => s.DISASSEMBLY_ID == disassemblyId && s.DISASSEMBLY_PICK_ID == item.DISASSEMBLY_PICK_ID);

                //明细的主键
                var lineIds = details.Select(d => d.LINE_ID).ToArray();

                //删除添加表信息
                var putawayList = _repo.GetByQuery<disassembly_putaway_detail>(s => s.DISASSEMBLY_ID == disassemblyId && lineIds.Contains(s.LINE_ID));
                if (!putawayList.IsEmpty())
                {
                    // Every matching putaway row is deleted. Rows in Processing status first have
                    // their stock reversed through the putaway-task procedure.
                    putawayList.ForEach(putaway =>
                    {
                        if (putaway.PT_STATUS_SC == PutawayStatus.Processing.ToString())
                        {
                            //尝试去取库存：
                            var inv = _unitofWork.DataContext.vinventory.AsNoTracking().Where(n =>
                                n.LOT == putaway.LOT && n.SKU_ID == putaway.SKU_ID && n.AVAILABLE_QTY > 0)
                                .ToList();
                            // Each narrowing step runs only when rows are left and the putaway
                            // names a target. For example, with three rows at locations A, A and B
                            // and TO_LOC A, two rows remain; an empty TO_LPN_ID leaves them as
                            // they are.
                            if (!inv.IsEmpty() && !putaway.TO_LOC.CheckIsNull())
                            {
                                inv = inv.Where(q => q.LOC == putaway.TO_LOC).ToList();
                            }

                            if (!inv.IsEmpty() && !putaway.TO_LPN_ID.CheckIsNull())
                            {
                                inv = inv.Where(q => q.LPN_ID == putaway.TO_LPN_ID).ToList();
                            }

                            if (!inv.IsEmpty() && !putaway.TO_CASE_ID.CheckIsNull())
                            {
                                inv = inv.Where(q => q.CASE_ID == putaway.TO_CASE_ID).ToList();
                            }

                            if (inv.IsEmpty())
                            {
                                ThrowBusinessException(C.R("拆装明细的货品:" + putaway.SKU_ID + " 库存不足"));
                            }

                            // The available stock left after narrowing is compared with the pick
                            // row's DISASSEMBLED_QTY, and a shortfall raises a business exception
                            // with the SKU in the message.
                            if (inv.Sum(s => s.AVAILABLE_QTY) < item.DISASSEMBLED_QTY)
                            {
                                ThrowBusinessException(C.R("拆装明细的货品:" + putaway.SKU_ID + " 库存不足"));
                            }

                            // The putaway row is mapped to a putaway_task_detail so the shared
                            // inventory procedure can read it. Lot, key lot, quantity and owner
                            // are set explicitly so they come from the putaway row.
                            var taskDetail = WmsAutoMapper.Mapper.Map<disassembly_putaway_detail, putaway_task_detail>(putaway);
                            taskDetail.PUTAWAY_QTY = putaway.PUTAWAY_QTY;
                            taskDetail.TO_LOT = putaway.LOT;
                            taskDetail.TO_KEY_LOT = putaway.KEY_LOT;
                            taskDetail.SKU_OWNER_ID = putaway.OWNER_ID;

                            // The putaway quantity is passed as a negative amount
                            // (decimal.MinusOne times PUTAWAY_QTY), so a putaway of 5 is sent as
                            // -5 to reverse it.
                            _invTransRecord.ExecuteSpInventory(
                                _unitofWork,
                                taskDetail,
                                "putaway_task_detail",
                                "N",
                                InvOperationType.PutawayTask,
                                decimal.MinusOne * putaway.PUTAWAY_QTY.GetDecValue()
                                );
                        }

                        // The delete happens for every putaway row, whether or not it was
                        // Processing.
                        _repo.Delete(putaway);
                    });
                }

                //拆解物品的数据（减少库存数据）
                foreach (var detail in details)
                {
                    // The detail rows get the same stock check as putaway rows, narrowed by LOC,
                    // LPN_ID and CASE_ID, but compared against each detail's own DISASSEMBLY_QTY.
                    var invQuery = _unitofWork.DataContext.vinventory.AsNoTracking().Where(n =>
                        n.LOT == detail.LOT && n.SKU_ID == detail.SKU_ID && n.AVAILABLE_QTY > 0)
                        .ToList();
                    if (!invQuery.IsEmpty() && !detail.LOC.CheckIsNull())
                    {
                        invQuery = invQuery.Where(q => q.LOC == detail.LOC).ToList();
                    }

                    if (!invQuery.IsEmpty() && !detail.LPN_ID.CheckIsNull())
                    {
                        invQuery = invQuery.Where(q => q.LPN_ID == detail.LPN_ID).ToList();
                    }

                    if (!invQuery.IsEmpty() && !detail.CASE_ID.CheckIsNull())
                    {
                        invQuery = invQuery.Where(q => q.CASE_ID == detail.CASE_ID).ToList();
                    }

                    // Every detail of this pick row is checked before any of them is removed from
                    // stock below. A shortage on one detail raises an exception before the
                    // shipping and receipt procedures run for this pick row.
                    if (invQuery.IsEmpty())
                    {
                        ThrowBusinessException(C.R("拆装明细的货品:" + detail.SKU_ID + " 库存不足"));
                    }

                    if (invQuery.Sum(s => s.AVAILABLE_QTY) < detail.DISASSEMBLY_QTY)
                    {
                        ThrowBusinessException(C.R("拆装明细的货品:" + detail.SKU_ID + " 库存不足"));
                    }
                }

                // The pick row is mapped to a shipping_pick_detail and its disassembled quantity
                // is sent negatively under the Shipping operation, reversing the stock movement
                // recorded for the pick.
                var pick = WmsAutoMapper.Mapper.Map<disassembly_pick_detail, shipping_pick_detail>(item);
                _invTransRecord.ExecuteSpInventory(
                    _unitofWork,
                    pick,
                    "shipping_pick_detail",
                    "N",
                    InvOperationType.Shipping,
                    -item.DISASSEMBLED_QTY.GetDecValue()
                    );

                // The pick row goes back to Picked: its disassembled quantity becomes PICKED_QTY
                // and DISASSEMBLED_QTY becomes 0. For example, 4 disassembled becomes 4 picked and
                // 0 disassembled.
                item.DISASSEMBLY_STATUS = DisassemblyOrderStatus.Picked.ToString();
                item.PICKED_QTY = item.DISASSEMBLED_QTY;
                item.DISASSEMBLED_QTY = 0;
                AutoFillModelData(item);
                _repo.Update(item);

                // The order's PICKED_QTY is increased by the quantity restored to this pick row,
                // using GetDecPlus.
                order.PICKED_QTY = CommonMethod.GetDecPlus(order.PICKED_QTY, item.PICKED_QTY);
                AutoFillModelData(order);
                _repo.Update(order);

                // 统计配方明细实际拆装数量
                bomDetailList.ForEach(b =>
                {
                    // For each BOM line, the quantities of this pick row's details with the same
                    // SKU are added up and taken off the BOM line's DISASSEMBLY_CONFIRM_QTY. For
                    // example, details of 2 and 3 for SKU X reduce that BOM line by 5.
                    var detailsSkuQty = details.Where(
                        p => p.SKU_ID == b.SKU_ID).Sum(p => p.DISASSEMBLY_QTY);
                    b.DISASSEMBLY_CONFIRM_QTY =
                        CommonMethod.GetDecReduce(b.DISASSEMBLY_CONFIRM_QTY, detailsSkuQty);
                    AutoFillModelData(b);
                    _repo.Update(b);
                });

                foreach (var detail in details)
                {
                    //2、拆解物品扣减库存
                    _invTransRecord.InsertDisassemblyAddInvTrans(_unity, detail, SourceTransType.RDisAssemblySub, 0);
                    //指定库存
                    var recDetail = WmsAutoMapper.Mapper.Map<disassembly_detail, receipt_detail_history>(detail);
                    // The receipt-history record gets SKU_OWNER_ID set explicitly, and its
                    // DISASSEMBLY_QTY is sent negatively under ReceiptReceiving to take the
                    // sub-items back out of stock.
                    recDetail.SKU_OWNER_ID = detail.OWNER_ID;
                    _invTransRecord.ExecuteSpInventory(
                          _unitofWork,
                          recDetail,
                          "receipt_detail_history",
                          "N",
                          InvOperationType.ReceiptReceiving,
                          -detail.DISASSEMBLY_QTY.GetDecValue()
                          );

                    //3、删除数据
                    _repo.Delete(detail);

                    //实时日志
                    _operationLogProcessor.Log(new OperationInfo()
                    {
                        BussnessId = order.DISASSEMBLY_ID,
                        OperationModule = OperationModule.DISASSEMBLY,
                        Operation = Operation.CancelDisassembly,
                    });
                }
            }

            // One commit covers all the pick, order, BOM, putaway and detail changes made through
            // _repo in the loop.
            _unitofWork.Commit();

            // With isCheckAll false, UpdateOrderStatus gives status Disassemlby to every order
            // that is not closed or voided and not already in that status, as long as any pick row
            // anywhere still has that status.
            UpdateOrderStatus(DisassemblyOrderStatus.Disassemlby, false);
        }
        #endregion

        #region 明细

        /// <summary>
        /// 获取拆装预处理明细
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public QueryResult<WmsDisassemblyDetailDto> GetDisassemblyDetailList(QueryDisassemblyDetail param)
        {
            // A missing parameter or PageInfo raises a business exception before the query.
            if (param == null || param.PageInfo == null)
            {
                ThrowWMSBusinessException("param or pageInfo is null");
            }
            // Only detail rows of the order whose ACTUAL_QTY is above zero and whose lot equals
            // param.Lot are listed, newest LINE_ID first.
            var queryList = _repo.GetByQuery<disassembly_detail>(s =>
                 s.DISASSEMBLY_ID == param.DisassemblyOrderId && s.ACTUAL_QTY > 0 && s.LOT == param.Lot)
                .OrderByDescending(s => s.LINE_ID).AsQueryable();

            var result = queryList.GetPaging(param.PageInfo);

            // SKU data is loaded for the current page's distinct SKUs only, in one call, not once
            // per row.
            var skuIds = result.Source.Select(x => x.SKU_ID).Distinct().ToList();
            var skuDic = GetBaseSku(new WmsCommodityInv()
            {
                SKU_ID_List = skuIds,
                OWNER_ID = _operationContext.OwnerId,
                WH_ID = _operationContext.WhId
            });

            var rt = new QueryResult<WmsDisassemblyDetailDto>()
            {
                AaData = result.Source.AutoMap(d =>
                {
                    var dto = d.MapTo<WmsDisassemblyDetailDto>();
                    // The lookup key is the row's own SKU and owner, while the dictionary was
                    // built for the context owner. A pair that is not in the dictionary makes the
                    // indexer throw KeyNotFoundException.
                    dto.CMD_PIC_URL = MakeUpPictureUrl(skuDic[(d.SKU_ID, d.OWNER_ID)].LIST_PICTURE_URL);
                    return dto;
                }),
                SEcho = param.SEcho,
                ITotalDisplayRecords = result.Total,
                ITotalRecords = queryList.Count()
            };
            return rt;
        }



        /// <summary>
        /// 获取拆装预处理明细
        /// </summary>
        /// <param name="disassemblyOrderId"></param>
        /// <returns></returns>
        public List<WmsDisassemblyDetailDto> GetDisassemblyDetailList(string disassemblyOrderId)
        {
            // Unlike the paged version, this returns every detail row of the order with no
            // quantity or lot filter.
            var queryList = _repo.GetByQuery<disassembly_detail>(s => s.DISASSEMBLY_ID == disassemblyOrderId);
            var result = queryList.AutoMap<disassembly_detail, WmsDisassemblyDetailDto>();
            return result;
        }

        /// <summary>
        /// 新增拆装预处理明细
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public void AddDisassemblyDetail(WmsAddDisassemblyDetailDto info)
        {
            decimal detailCount = 0;
            var queryOrderInfo = _repo.GetByQuery<disassembly_order>(s => s.DISASSEMBLY_ID == info.DisassemblyOrderId);
            // An unknown order id raises a business exception carrying the text "1".
            if (queryOrderInfo == null || queryOrderInfo.Count() == 0) { ThrowBusinessException("1"); }
            var orderInfo = queryOrderInfo.FirstOrDefault();
            // Details cannot be added to orders that are closed, voided or disabled. Every other
            // status is accepted.
            if (orderInfo.DISASSEMBLY_STATUS == (int)DisassemblyOrderStatus.OrderClosed
                || orderInfo.DISASSEMBLY_STATUS == (int)DisassemblyOrderStatus.OrderVoided
                || orderInfo.DISASSEMBLY_STATUS == (int)DisassemblyOrderStatus.OrderDisabled)
            {
                ThrowWMSBusinessException(C.R("VAS_000145"));
            }

            // The lot must exist, because its KEY_LOT is copied into the new line.
            var lotInfo = _repo.GetByID<lot_attribute>(info.Lot);
            if (lotInfo == null)
            {
                ThrowBusinessException(C.R("CME_000009"));
            }

            var targetId = _billNoGenerator.GetWmsBillNoString(Com.WmsBillNo.Disassembly);
            disassembly_detail model = new disassembly_detail()
            {
                DISASSEMBLY_ID = info.DisassemblyOrderId,
                LINE_ID = Convert.ToDecimal(targetId),
                WH_ID = orderInfo.WH_ID,
                ZONE_ID = orderInfo.ZONE_ID,
                LOC = info.Loc,
                LPN_ID = info.Lpn,
                CASE_ID = info.CaseId,
                OWNER_ID = orderInfo.OWNER_ID,
                SKU_ID = info.SkuId,
                DISASSEMBLY_QTY = info.DisassemblyQty,
                ACTUAL_QTY = info.ActualQty,
                UNIT_ID = info.UnitId,
                LOT = info.Lot,
                KEY_LOT = lotInfo.KEY_LOT,
            };
            AutoFillModelData(model);
            _repo.Insert(model);
            //commit insert DisassemblyDetail
            _unitofWork.Commit();

            var queryDeatilList = _repo.GetByQuery<disassembly_detail>(s => s.DISASSEMBLY_ID == model.DISASSEMBLY_ID);
            if (queryDeatilList.IsEmpty()) { ThrowBusinessException("1"); }
            // The order's confirm quantity is the total DISASSEMBLY_QTY of all its detail lines.
            // For example, existing lines of 3 and 4 plus a new line of 5 give 12.
            detailCount = queryDeatilList.Sum(s => s.DISASSEMBLY_QTY);
            orderInfo.DISASSEMBLY_CONFIRM_QTY = detailCount;
            AutoFillModelData(orderInfo);
            _repo.Update(orderInfo);

            //更新BOM明细中拆装预处理数量和剩余拆装预处理数量
            var bomdetail = _repo.GetByQuery<disassembly_bom_detail>(n => n.SKU_ID == info.SkuId && n.DISASSEMBLY_ID == orderInfo.DISASSEMBLY_ID);
            if (bomdetail.IsNotEmpty())
            {
                var syncBomDetail = bomdetail.FirstOrDefault();
                // The new line's quantity is taken from the same-SKU BOM line's remaining confirm
                // quantity; for example, 10 minus 5 leaves 5. Only the first matching BOM line
                // changes, and nothing changes if the SKU is not in the BOM.
                syncBomDetail.DISASSEMBLY_CONFIRM_QTY = syncBomDetail.DISASSEMBLY_CONFIRM_QTY - info.DisassemblyQty;
                AutoFillModelData(syncBomDetail);
                _repo.Update(syncBomDetail);
            }

            _unitofWork.Commit();
        }
        /// <summary>
        /// 拆装预处理单明细--编辑
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public void EditDisassemblyDetail(WmsEditDisassemblyDetailDto info)
        {
            // The line is loaded by order id and line id. The mapped DTO values are then copied
            // onto it with SetModelRowData.
            var detailPakModel = _repo.GetByID<disassembly_detail>(info.DISASSEMBLY_ID, info.LINE_ID);
            decimal detailCount = 0;

            var saveInfoModel = WmsAutoMapper.Mapper.Map<WmsEditDisassemblyDetailDto, disassembly_detail>(info);
            SetModelRowData(detailPakModel, saveInfoModel);

            AutoFillModelData(detailPakModel);
            _repo.Update(detailPakModel);
            // The edited line is committed before the sum is recomputed, so the new quantity is
            // included.
            _unitofWork.Commit();

            var queryDeatilList = _repo.GetByQuery<disassembly_detail>(s => s.DISASSEMBLY_ID == info.DISASSEMBLY_ID);
            if (queryDeatilList.IsNotEmpty())
            {
                // The order's confirm quantity is recomputed as the sum of DISASSEMBLY_QTY over
                // its lines, as in the add method. The BOM line quantities are not changed here.
                detailCount = queryDeatilList.Sum(s => s.DISASSEMBLY_QTY);
                var queryOrderInfo = _repo.GetByQuery<disassembly_order>(s => s.DISASSEMBLY_ID == info.DISASSEMBLY_ID);
                if (queryOrderInfo.IsNotEmpty())
                {
                    var orderInfo = queryOrderInfo.FirstOrDefault();
                    orderInfo.DISASSEMBLY_CONFIRM_QTY = detailCount;

                    AutoFillModelData(orderInfo);
                    _repo.Update(orderInfo);
                    _unitofWork.Commit();
                }
            }
        }

        /// <summary>
        /// 拆装预处理单明细--删除
        /// </summary>
        /// <param name="disassemblyId"></param>
        /// <param name="lineId"></param>
        public void DeleteDisassemblyDetail(string disassemblyId, string lineId)
        {
            decimal detailCount = 0;
            var queryOrderInfo = _repo.GetByQuery<disassembly_order>(s => s.DISASSEMBLY_ID == disassemblyId);
            // An unknown order id raises a business exception carrying the text "1".
            if (queryOrderInfo == null || queryOrderInfo.Count() == 0) { ThrowBusinessException("1"); }
            var orderInfo = queryOrderInfo.FirstOrDefault();
            // The same closed, voided and disabled statuses as in the add method block the delete.
            if (orderInfo.DISASSEMBLY_STATUS == (int)DisassemblyOrderStatus.OrderClosed
                || orderInfo.DISASSEMBLY_STATUS == (int)DisassemblyOrderStatus.OrderVoided
                || orderInfo.DISASSEMBLY_STATUS == (int)DisassemblyOrderStatus.OrderDisabled)
            {
                ThrowWMSBusinessException(C.R("VAS_000145"));
            }

            // The line is read before it is deleted so its SKU and quantity can be used for the
            // BOM adjustment below.
            var detailModel = _repo.GetByID<disassembly_detail>(disassemblyId, lineId);

            _repo.Delete(detailModel);
            // The delete is committed before the recount. If that was the last line, the business
            // exception below is raised after the line is already gone.
            _unitofWork.Commit();

            var queryDeatilList = _repo.GetByQuery<disassembly_detail>(s => s.DISASSEMBLY_ID == disassemblyId);
            if (queryDeatilList.IsEmpty()) { ThrowBusinessException("1"); }
            // Here the order total is the sum of the remaining lines' DISASSEMBLY_CONFIRM_QTY.
            detailCount = queryDeatilList.Sum(s => s.DISASSEMBLY_CONFIRM_QTY);
            orderInfo.DISASSEMBLY_CONFIRM_QTY = detailCount;
            AutoFillModelData(orderInfo);
            _repo.Update(orderInfo);

            //修改预处理的剩余预处理单的数量
            var bomdetail = _repo.GetByQuery<disassembly_bom_detail>(n => n.SKU_ID == detailModel.SKU_ID && n.DISASSEMBLY_ID == orderInfo.DISASSEMBLY_ID);
            if (bomdetail.IsNotEmpty())
            {
                var syncBomDetail = bomdetail.FirstOrDefault();
                // The deleted line's quantity is given back to the same-SKU BOM line; for example,
                // 5 remaining plus a deleted 5 gives 10. This mirrors the subtraction done when a
                // line is added.
                syncBomDetail.DISASSEMBLY_CONFIRM_QTY = syncBomDetail.DISASSEMBLY_CONFIRM_QTY + detailModel.DISASSEMBLY_QTY;
                AutoFillModelData(syncBomDetail);
                _repo.Update(syncBomDetail);
            }


            _unitofWork.Commit();

        }

        /// <summary>
        /// 查询货品明细
        /// </summary>
        /// <param name="pageInfo"></param>
        /// <param name="ownerId"></param>
        /// <param name="whId"></param>
        /// <param name="skuId"></param>
        /// <param name="loc"></param>
        /// <returns></returns>
        public List<WmsDALotInv> InvSelect(PageInfo pageInfo, string ownerId, string whId, string skuId = "", string loc = "")
        {
            // Stock is read from vinventory for one owner and warehouse, highest LOT first. SKU
            // and location filters are added only when given, and rows with no available quantity
            // are always left out.
            var orderInfo = _unitofWork.DataContext.vinventory.Where(w => w.OWNER_ID == ownerId && w.WH_ID == whId)
                .OrderByDescending(w => w.LOT)
                .AsQueryable();

            if (!StringHelper.IsEmpty(skuId))
            {
                orderInfo = orderInfo.Where(n => n.SKU_ID == skuId);
            }
            if (!StringHelper.IsEmpty(loc))
            {
                orderInfo = orderInfo.Where(n => n.LOC == loc);
            }
            orderInfo = orderInfo.Where(n => n.AVAILABLE_QTY > 0);

            // The join on owner and SKU keeps only stock rows that have a base_sku record, and it
            // supplies the picture URL.
            var queryInv = orderInfo.Join(_unitofWork.DataContext.base_sku, a => new { a.OWNER_ID, a.SKU_ID }, b => new { b.OWNER_ID, b.SKU_ID }, (a, b) => new
            {
                Inv = a,
                SkuDic = b,
            });

            QueryResult<WmsDALotInv> queryResult = new QueryResult<WmsDALotInv>();
            queryResult.AaData = queryInv.Select(w => new WmsDALotInv
            {
                OWNER_ID = w.Inv.OWNER_ID,
                SKU_ID = w.Inv.SKU_ID,
                LOT = w.Inv.LOT,
                LOC = w.Inv.LOC,
                ZONE = w.Inv.ZONE,
                WH_ID = w.Inv.WH_ID,
                AVAILABLE_QTY = Convert.ToInt32(w.Inv.AVAILABLE_QTY),
                CMD_PIC_URL = w.SkuDic.LIST_PICTURE_URL,
                LPN_ID = w.Inv.LPN_ID,
                CASE_ID = w.Inv.CASE_ID
            }).GetPaging(pageInfo).Source.ToList();

            return queryResult.AaData;
        }

        #endregion

        #region 添加单

        /// <summary>
        /// 获取拆装任务添加单
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public List<WmsDisassemblyPutawayDetailDto> GetPutawayList(QueryDisassemblyOrderDto param)
        {
            if (param == null || param.PageInfo == null)
            {
                ThrowWMSBusinessException("param or pageInfo is null");
            }
            // Orders in Picked, PutawayPart or Disassemlby status qualify. This query has no
            // warehouse or owner filter.
            var canPutawayStatus = new List<int>()
            {
                (int)DisassemblyOrderStatus.Picked,
                (int)DisassemblyOrderStatus.PutawayPart,
                (int)DisassemblyOrderStatus.Disassemlby
            };
            var orderQuery = _repo.GetByQuery<disassembly_order>(n => canPutawayStatus.Contains(n.DISASSEMBLY_STATUS));

            var ids = orderQuery.Select(n => n.DISASSEMBLY_ID).ToList();

            var detailQuery = _repo.GetByQuery<disassembly_detail>(n => ids.Contains(n.DISASSEMBLY_ID));

            var rt = new List<WmsDisassemblyPutawayDetailDto>();

            // The orders are grouped by id so that a repeated id keeps its first row, which makes
            // the dictionary safe to build. Every detail below belongs to one of these ids, so the
            // lookup finds its key.
            var orderDic = orderQuery.GroupBy(n => n.DISASSEMBLY_ID).ToDictionary(group => group.Key, group => group.FirstOrDefault());
            foreach (var item in detailQuery)
            {
                var model = item.MapTo<disassembly_detail>().MapTo<WmsDisassemblyPutawayDetailDto>();
                // The Chinese SKU name is found by SKU_ID alone with a separate query for each
                // detail row, and the first match is taken.
                model.SKU_NAME_CN = _repo.GetByQuery<base_sku>(p => p.SKU_ID == item.SKU_ID)?.Select(p => p.SKU_NAME_CN).FirstOrDefault();

                //fill date from order
                var order = orderDic[item.DISASSEMBLY_ID];
                model.ORDER_CATEGORY = order?.ORDER_CATEGORY;
                model.ORDER_CATEGORY_NAME = GetValueByKey(model.ORDER_CATEGORY, Dictionaries.ORDER_CATEGORY);
                model.PROCESS_STATUS = (int)DisassemblyOrderStatus.Disassemlby;
                // Every row is given the Disassemlby process status and a fixed Chinese display
                // name, whatever the order's own status is.
                model.PROCESS_STATUS_NAME = "已装配";
                model.INBOUND_TYPE = null;
                rt.Add(model);
            }

            // The full list is built in memory first and then paged, so every qualifying detail
            // row is mapped before the page is cut.
            return rt.AsQueryable().GetPaging(param.PageInfo).Source.ToList();
        }

        /// <summary>
        /// 获取补充分配任务添加单
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public QueryResult<WmsDisassemblyPutawayDetailDto> GetPutawayList(QueryDisassemblyPutawayDetailList param)
        {
            var sysCodeService = ServiceLoader.Load<SysCodeSetting>();
            Func<string, string> forPutawayStatus = m => sysCodeService.GetDetailName(m);
            Func<int, string> forDisassemblyOrderStatus = m => sysCodeService.GetDetailName(m.ToString());

            var ownerId = param.OwnerId;
            var whId = param.WhId;

            // These DTO property names are the field list passed to LoadShipping for the putaway
            // rows.
            var showFields = new List<string>()
            {
                nameof(WmsDisassemblyPutawayDetailDto.DISASSEMBLY_ID),
                nameof(WmsDisassemblyPutawayDetailDto.LINE_ID),
                nameof(WmsDisassemblyPutawayDetailDto.OWNER_ID),
                nameof(WmsDisassemblyPutawayDetailDto.SKU_ID),
                nameof(WmsDisassemblyPutawayDetailDto.SKU_NAME_CN),
                nameof(WmsDisassemblyPutawayDetailDto.PUTAWAY_QTY),
                nameof(WmsDisassemblyPutawayDetailDto.PT_STATUS_SC),
                nameof(WmsDisassemblyPutawayDetailDto.TO_LOC),
                nameof(WmsDisassemblyPutawayDetailDto.TO_LPN_ID),
                nameof(WmsDisassemblyPutawayDetailDto.TO_CASE_ID),
            };

            var queryList = _unitofWork.BaseCtx.LoadShipping<disassembly_putaway_detail>(showFields, string.Empty)
                .Where(n => !n.DISASSEMBLY_ID.Contains("DTF") && !n.DISASSEMBLY_ID.Contains("Q05") && !n.DISASSEMBLY_ID.Contains("SHQ"))
                .OrderBy(f => f.ADD_WHO).AsQueryable();

            if (!StringHelper.IsEmpty(ownerId))
            {
                queryList = queryList.Where(m => m.OWNER_ID == ownerId);
            }
            if (!StringHelper.IsEmpty(whId))
            {
                queryList = queryList.Where(m => m.WH_ID == whId);
            }

            var result = queryList.GetPaging(param.PageInfo);

            // An empty page returns a blank QueryResult, with no SEcho and no totals.
            if (result.Source.IsEmpty())
            {
                return new QueryResult<WmsDisassemblyPutawayDetailDto>();
            }

            var skuids = result.Source.Select(n => n.SKU_ID).ToList();
            var tasks = result.Source.Select(n => n.DISASSEMBLY_ID).ToArray();

            // The detail rows are matched on any page SKU together with any page order id, not
            // pair by pair.
            var detailQuery = _repo.GetByQuery<disassembly_detail>(n => skuids.Contains(n.SKU_ID) && tasks.Contains(n.DISASSEMBLY_ID));
            decimal qty_sum = 0;
            decimal confirm_sum = 0;
            if (!detailQuery.IsEmpty())
            {
                // The two sums are totals over all matched detail rows, so every row on the page
                // shows the same values. For example, details of 3 and 4 make every row show 7.
                qty_sum = detailQuery.Sum(n => n.DISASSEMBLY_QTY);
                confirm_sum = detailQuery.Sum(n => n.DISASSEMBLY_CONFIRM_QTY);
            }

            var orderQuery = _unitofWork.DataContext.disassembly_order.Where(n => tasks.Contains(n.DISASSEMBLY_ID)).AsNoTracking();

            // 任务类型
            var orderCategoryDic = _repo.GetByQuery<sys_dic>(n => n.TYPE == Dictionaries.ORDER_CATEGORY).ToDictionary(n => n.VALUE_CODE, n => n.VALUE_NAME);

            // Each putaway row is joined to its order to get the process status. A putaway row
            // with no matching order drops out of the page data, but it still counts in the
            // totals.
            var resultData = result.Source.Join(orderQuery, a => a.DISASSEMBLY_ID, b => b.DISASSEMBLY_ID, (a, b) => new
            {
                Putaway = a,
                Order = b,
                DisassemblyedQty = qty_sum,
                DisassemblyConfirmQty = confirm_sum
            }).AutoMap(n =>
            {
                var ptModel = n.Putaway.MapTo<WmsDisassemblyPutawayDetailDto>();
                ptModel.PROCESS_STATUS_NAME = forDisassemblyOrderStatus(n.Order.DISASSEMBLY_STATUS);
                ptModel.PROCESS_STATUS = n.Order.DISASSEMBLY_STATUS;
                ptModel.PT_STATUS_SC_NAME = forPutawayStatus(n.Putaway.PT_STATUS_SC);
                ptModel.DISASSEMBLY_QTY = n.DisassemblyedQty;
                ptModel.DISASSEMBLY_CONFIRM_QTY = n.DisassemblyConfirmQty;
                ptModel.TO_LPN_ID = n.Putaway.TO_LPN_ID;
                ptModel.TO_CASE_ID = n.Putaway.TO_CASE_ID;
                ptModel.INBOUND_TYPE = null;

                ptModel.ORDER_CATEGORY = n.Putaway.ORDER_CATEGORY;
                // GetValueOrDefault returns null when the category code is not in the
                // ORDER_CATEGORY dictionary.
                ptModel.ORDER_CATEGORY_NAME = orderCategoryDic.GetValueOrDefault(ptModel.ORDER_CATEGORY);

                // The remaining quantity and both rates are taken from the page-wide sums set
                // above.
                ptModel.PUTAWAY_REMAIN_QTY = CommonMethod.GetDecReduce(ptModel.DISASSEMBLY_CONFIRM_QTY, ptModel.DISASSEMBLY_QTY);
                ptModel.RemainPutawayRate = CommonMethod.CalcRate(ptModel.DISASSEMBLY_QTY, ptModel.DISASSEMBLY_CONFIRM_QTY);
                ptModel.PutawayCountComplete = CommonMethod.CalcPercent(ptModel.DISASSEMBLY_QTY, ptModel.DISASSEMBLY_CONFIRM_QTY);
                return ptModel;
            });
            var rt = new QueryResult<WmsDisassemblyPutawayDetailDto>()
            {
                AaData = resultData,
                SEcho = param.SEcho,
                ITotalDisplayRecords = result.Total,
                ITotalRecords = queryList.Count()
            };

            return rt;
        }

        /// <summary>
        /// 查询明细数据并存储至添加单
        /// </summary>
        /// <param name="disassemblyOrderId"></param>
        public decimal SavePutawayList(string disassemblyOrderId)
        {
            // Each detail line of the order gets a putaway row in Unprocessed status unless a row
            // with the same LINE_ID already exists, so repeated calls do not create duplicates.
            var detail = _repo.GetByQuery<disassembly_detail>(s => s.DISASSEMBLY_ID == disassemblyOrderId);

            var putawaySkuLots = _repo.GetByQuery<disassembly_putaway_detail>(s => s.DISASSEMBLY_ID == disassemblyOrderId);
            decimal? totalCount = 0;
            foreach (var item in detail)
            {
                var exits = putawaySkuLots.Where(s => s.LINE_ID == item.LINE_ID).FirstOrDefault();
                // The lot is read for every line because KEY_LOT is copied from it.
                var lot = _repo.GetByID<lot_attribute>(item.LOT);
                var model = new disassembly_putaway_detail
                {
                    DISASSEMBLY_ID = item.DISASSEMBLY_ID,
                    LINE_ID = item.LINE_ID,
                    WH_ID = _operationContext.WhId,
                    SKU_ID = item.SKU_ID,
                    OWNER_ID = item.OWNER_ID,
                    UNIT_ID = item.UNIT_ID,
                    PT_STATUS_SC = PutawayStatus.Unprocessed.ToString()
                };

                model.LOT = item.LOT;
                model.KEY_LOT = lot.KEY_LOT;

                if (exits == null)
                {
                    AutoFillModelData(model);
                    _repo.Insert(model);
                }

                // The total counts every detail line, including lines that already had a putaway
                // row. For example, lines of 2 and 4, one of them already present, still return 6.
                totalCount += CommonMethod.GetDecValue(item.DISASSEMBLY_QTY);
            }
            _unitofWork.Commit();
            return totalCount.GetDecValue();
        }

        /// <summary>
        /// 添加拆装任务添加单
        /// </summary>
        /// <param name="wmsInfo"></param>
        public WmsDisassemblyPutawayDetailDto AddDisassemblyPutaway(WmsDisassemblyPutawayDetailDto wmsInfo)
        {
            var queryOrderInfo = _repo.GetByQuery<disassembly_order>(s => s.DISASSEMBLY_ID == wmsInfo.DISASSEMBLY_ID);
            // An unknown order id raises a business exception before anything is written.
            if (queryOrderInfo == null || queryOrderInfo.Count() == 0) { ThrowBusinessException(C.R("CME_000009")); }
            disassembly_order order = queryOrderInfo.FirstOrDefault();

            var lot = _repo.GetByID<lot_attribute>(wmsInfo.LOT);

            // The DTO's TO_CASE_ID and TO_LPN_ID are stored as the row's CASE_ID and LPN_ID, and
            // TO_LOC is kept as the target location. The zone comes from the order.
            var model = new disassembly_putaway_detail
            {
                DISASSEMBLY_ID = wmsInfo.DISASSEMBLY_ID,
                LINE_ID = wmsInfo.LINE_ID,
                SKU_ID = wmsInfo.SKU_ID,
                OWNER_ID = wmsInfo.OWNER_ID,
                WH_ID = wmsInfo.WH_ID,
                ZONE_ID = order.ZONE_ID,
                UNIT_ID = wmsInfo.UNIT_ID,
                PT_STATUS_SC = PutawayStatus.Unprocessed.ToString(),
                PUTAWAY_QTY = wmsInfo.PUTAWAY_QTY,
                CASE_ID = wmsInfo.TO_CASE_ID,
                LPN_ID = wmsInfo.TO_LPN_ID,
                TO_LOC = wmsInfo.TO_LOC,
                LOT = wmsInfo.LOT,
                KEY_LOT = lot.KEY_LOT
            };
            AutoFillModelData(model);

            _repo.Insert(model);
            //commit insert DisassemblyPutawayDetail
            _unitofWork.Commit();

            var queryOrder = _repo.GetByQuery<disassembly_order>(s => s.DISASSEMBLY_ID == wmsInfo.DISASSEMBLY_ID);
            if (queryOrder.Count() <= 0) { ThrowBusinessException(C.R("CME_000009")); }

            order = queryOrder.FirstOrDefault();
            // Adding any putaway row sets the order to PutawayPart, whatever its status was
            // before.
            order.DISASSEMBLY_STATUS = (int)DisassemblyOrderStatus.PutawayPart;
            AutoFillModelData(order);

            _repo.Update(order);
            _unitofWork.Commit();
            // The process status is filled on the incoming DTO, and that same object is returned;
            // it is not re-read from storage.
            wmsInfo.PROCESS_STATUS = GetProcessStatusByTaskId(wmsInfo.DISASSEMBLY_ID);
            return wmsInfo;
        }

        /// <summary>
        /// 查询库存
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="ownerId"></param>
        /// <param name="whId"></param>
        /// <returns></returns>
        public List<WmsDALotInv> GetLotForJq(string skuId, string ownerId, string whId)
        {
            var sysCodeService = ServiceLoader.Load<SysCodeSetting>();
            Func<string, string> toCountingTranslation = m => sysCodeService.GetDetailName(m);

            // Stock rows of one SKU, owner and warehouse with a positive available quantity are
            // returned. Their SKU status and adjust reason codes are turned into names through the
            // code settings.
            var query = _unitofWork.DataContext.vinventory.Where(
                n => n.OWNER_ID == ownerId &&
                     n.WH_ID == whId &&
                     n.SKU_ID == skuId &&
                     n.AVAILABLE_QTY > 0
                ).AutoMap(n =>
                {
                    var dto = n.MapTo<WmsDALotInv>();
                    dto.SKU_STATUS_NAME = toCountingTranslation(dto.SKU_STATUS);
                    dto.ADJUST_REASON_NAME = toCountingTranslation(dto.ADJUST_REASON_ID);
                    return dto;
                });

            return query.ToList();
        }

        /// <summary>
        /// 查询库位
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="ownerId"></param>
        /// <param name="whId"></param>
        /// <returns></returns>
        public List<wm_location> GetLocForJq(string skuId, string ownerId, string whId)
        {
            // Loads the whole wm_location table into memory.
            var query = _unitofWork.DataContext.wm_location.ToList();
            return query;
        }

        /// <summary>
        /// 删除拆装添加单
        /// </summary>
        /// <param name="disassemblyOrderId"></param>
        /// <param name="lineId"></param>
        public void DeleteDisassemblyPutawayDetail(string disassemblyOrderId, string lineId)
        {
            var model = _repo.GetByID<disassembly_putaway_detail>(disassemblyOrderId, lineId);
            // An unknown order id and line id pair raises a business exception. Otherwise only
            // that one putaway row is deleted.
            if (model == null) { ThrowWMSBusinessException(C.R("CME_000009")); }
            _repo.Delete(model);
            _unitofWork.Commit();
        }

        public void BatchCancelAllocationPutaway(List<WmsDisassemblyPutawayDetailDto> data)
        {
            foreach (var processDto in data)
            {
                // The lines are handled one at a time, so a failure on one line stops the batch,
                // and the lines before it have already been handled.
                CancelAllocationPutaway(processDto.DISASSEMBLY_ID, (decimal)processDto.LINE_ID);
            }
        }

        /// <summary>
        /// 取消分配
        /// </summary>
        /// <param name="processId"></param>
        /// <param name="lineId"></param>
        public void CancelAllocationPutaway(string processId, decimal lineId)
        {
            // 明细记录
            var ptWorkModel = _repo.GetByID<disassembly_detail>(processId, lineId);
            // The detail line must exist before the cancel-allocation query named
            // PUTAWAY_CancelAllocation is run through the media service.
            if (ptWorkModel == null) { ThrowBusinessException(C.R("CME_000009")); }

            var model = _repo.GetByID<disassembly_putaway_detail>(processId, lineId);

            _mediaService.Execute(ServiceMediaTransfer.Query("PUTAWAY_CancelAllocation"), _operationLogProcessor);
            // The log entry takes its business id from the putaway row loaded above.
            OutBoundOperationLog(Common.WebAppLogOperationModule.PUTAWAY.ToString(), Common.WebAppLogType.PUTAWAY_CancelAllocation.ToString(), new List<string>(), model.DISASSEMBLY_ID);
        }

        /// <summary>
        /// 分配任务
        /// </summary>
        /// <param name="processId"></param>
        /// <param name="lineId"></param>
        public void AllocationPutaway(string processId, decimal lineId)
        {
            //添加明细记录
            var ptWorkModel = _repo.GetByID<disassembly_detail>(processId, lineId);
            // Both the detail line and its putaway row must exist; either one missing raises a
            // business exception.
            if (ptWorkModel == null)
            {
                ThrowBusinessException(C.R("CME_000009"));
                return;
            }

            //添加记录
            var putawayModel = _repo.GetByID<disassembly_putaway_detail>(processId, lineId);
            if (putawayModel == null)
            {
                ThrowBusinessException(C.R("CME_000009"));
                return;
            }

            // The query named PUTAWAY_AllocationPutaway is run through the media service, and an
            // outbound log entry is then written for the order.
            _mediaService.Execute(ServiceMediaTransfer.Query("PUTAWAY_AllocationPutaway"), _operationLogProcessor);

            //实时日志
            OutBoundOperationLog(Common.WebAppLogOperationModule.PUTAWAY.ToString(), Common.WebAppLogType.PUTAWAY_AllocationPutaway.ToString(), new List<string>(), putawayModel.DISASSEMBLY_ID);
        }


        public void AllocationPutawayBatch(List<WmsDisassemblyPutawayDetailDto> data)
        {
            var isHighPermission = _auth.Query("IS_HIGH_PERMISSSION").Any();//判断是否有强制分配库存功能权限
            foreach (var item in data)
            {
                // Each entry's detail rows are found by order id and line id. Entries with no rows
                // are skipped.
                var processes = _repo.GetByQuery<disassembly_detail>(w => w.DISASSEMBLY_ID == item.DISASSEMBLY_ID && w.LINE_ID == item.LINE_ID);

                if (processes.Count() == 0) { continue; }
                var removeList = new List<disassembly_detail>();

                // Rows with no location are collected for removal, going from the last index to
                // the first.
                for (var p = (processes.Count() - 1); p >= 0; p--)
                {
                    if (processes.ElementAt(p).LOC == null)
                    {
                        removeList.Add(processes.ElementAt(p));
                    }
                }

                // With the high permission, rows with an empty location string are also collected.
                // A null location can be collected twice, which does no harm because removal
                // filters by reference.
                if (isHighPermission)
                {
                    for (var p = (processes.Count() - 1); p >= 0; p--)
                    {
                        if (string.IsNullOrEmpty(processes.ElementAt(p).LOC))
                        {
                            removeList.Add(processes.ElementAt(p));
                        }
                    }
                }

                foreach (var rItem in removeList)
                {
                    // The collected rows are filtered out, leaving only rows that have a location.
                    processes = processes.Where(w => w != rItem).ToList();
                }

                // An entry whose rows all lacked a location is skipped; otherwise allocation runs
                // once for that order id and line id.
                if (processes.Count() == 0) { continue; }

                AllocationPutaway(item.DISASSEMBLY_ID, (decimal)item.LINE_ID);
            }
        }

        #endregion

        #region IO接口功能

        /// <summary>
        /// 查询库存
        /// </summary>
        /// <param name="orderHead"></param>
        /// <returns></returns>
        public List<LotAttribute> LotSelect(string orderHead)
        {

            // Lots are queried by order head, scoped to the context warehouse and owner, with BOM
            // type DA.
            var queryOrderResult = _bomReceiptInv.GetBomLotList(new BomInventory()
            {
                WH_ID = _operationContext.WhId,
                OWNER_ID = _operationContext.OwnerId,
                ORDER_HEAD = orderHead,
                BOM_TYPE = BomOrderType.DA.ToString()
            });

            return queryOrderResult.MapTo<List<LotAttribute>>();
        }

        /// <summary>
        /// 库存新增接口
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public void LotOrderInsert(ListInventory model)
        {
            // A single inventory line built from the request is sent to WmsToReplenishment, using
            // the ASN as the order head and BOM type DA.
            _bomReceiptInv.WmsToReplenishment(new BomInventory
            {
                OWNER_ID = _operationContext.OwnerId,
                WH_ID = _operationContext.WhId,
                ORDER_HEAD = model.ASN,
                BOM_TYPE = BomOrderType.DA.ToString(),
                InvList = new List<BomSkuInvInfo>()
                    {
                        new BomSkuInvInfo{
                             // The line id is converted to decimal, and the available and on-hand
                             // quantities are converted to int.
                             LINE_ID = Convert.ToDecimal(model.LINE_ID),
                             SKU_ID = model.SKU_ID,
                             AVAILABLE_QTY = model.Available_Qty.ToInt(),
                             ON_HAND_QTY = model.On_Hand_Qty.ToInt(),
                             ACTUAL_QTY = model.Actual_Qty,
                            LOT = model.LOT,
                             PACK = model.PACK,
                        }
                    }
            });
        }

        #endregion


        #region private
        /// <summary>
        /// 更改单据状态
        /// </summary>
        /// <param name="status"></param>
        private void UpdateOrderStatus(DisassemblyOrderStatus status, bool isCheckAll = true)
        {
            // Candidate orders are all orders that are not closed or voided, in any warehouse.
            var processIds = _repo.GetByQuery<disassembly_order>
                (n => n.DISASSEMBLY_STATUS != (int)DisassemblyOrderStatus.OrderClosed && n.DISASSEMBLY_STATUS != (int)DisassemblyOrderStatus.OrderVoided).Select(n => n.DISASSEMBLY_ID).ToList();

            // Pick rows are matched on the enum's name, since pick rows store status as text.
            var query = _repo.GetByQuery<disassembly_pick_detail>(n => n.DISASSEMBLY_STATUS == status.ToString() && processIds.Contains(n.DISASSEMBLY_ID));

            if (!query.IsEmpty())
            {
                // Orders already in the target status are skipped, so they get no extra audit
                // update.
                var orders = _repo.GetByQuery<disassembly_order>(n => processIds.Contains(n.DISASSEMBLY_ID) && n.DISASSEMBLY_STATUS != (int)status);

                foreach (var item in orders)
                {
                    // With isCheckAll, only orders that have at least one pick row in the target
                    // status are changed. Without it, every candidate order is changed once any
                    // pick row matches.
                    if (isCheckAll)
                    {
                        if (query.Where(n => n.DISASSEMBLY_ID == item.DISASSEMBLY_ID).IsNotEmpty())
                        {
                            item.DISASSEMBLY_STATUS = (int)status;
                            AutoFillModelData(item);
                            _repo.Update(item);
                        }
                    }
                    else
                    {
                        item.DISASSEMBLY_STATUS = (int)status;
                        AutoFillModelData(item);
                        _repo.Update(item);
                    }
                }
            }
        }

        public WmsSkuInv GetSku(SkuQuery param)
        {
            // A null request returns an empty WmsSkuInv instead of raising an exception.
            if (param == null) { return new WmsSkuInv(); }

            // The barcode is first tried as a SKU_ID for the owner; only when that finds nothing
            // is it looked up in the barcode table.
            var skus = _repo.GetByQuery<base_sku>(s => s.SKU_ID == param.Barcode && s.OWNER_ID == param.OwnerId, true, false);
            if (!skus.IsEmpty()) { return skus.First().MapTo<WmsSkuInv>(); }
            var skuBarcodes = _repo.GetByQuery<base_sku_barcode>(s => s.BARCODE == param.Barcode && s.OWNER_ID == param.OwnerId, true, false);
            if (skuBarcodes.IsEmpty()) { return new WmsSkuInv(); }
            var skuId = skuBarcodes.First().SKU_ID;
            // The SKU found through the barcode is then loaded through GetBaseSku, and its entry
            // is read by SKU and owner. If the pair is missing, the dictionary indexer throws
            // KeyNotFoundException.
            Dictionary<(string SKU_ID, string OWNER_ID), WmsSkuInv> skuDic = this.GetBaseSku(new WmsCommodityInv { SKU_ID_List = new List<string> { skuId }, OWNER_ID = param.OwnerId });
            return skuDic[(skuId, param.OwnerId)];
        }
        #endregion


    }
}
