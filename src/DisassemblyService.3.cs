/*
 * Disassembly orders are imported, edited, deleted, reopened and allocated against inventory here,
 * each action checking the order's status before it writes. Bulk actions loop over ids or DTOs and
 * return one SyncResult per item, so one failing item does not stop the rest. Single-order actions
 * wrap their repository writes and operation-log entries in Commit, while CancelCloseOrder and
 * ModifySyncFlag call _unitofWork.Commit once per order themselves. Several methods first call
 * Init(id) and then CheckExist or CheckOrderStatus, which work on the order that Init loaded.
 * Automatic allocation picks stock either by a direct inventory query or through the SKU's
 * allocation rule, and then passes it to ActualDistribution.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.DataAccess.EFCoreEx;
using Quantum.Framework.Core.CommonModels;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class DisassemblyService : BaseService, IDisassemblyService
    {
        /// <summary>
        /// Saves each imported order (as AssemblyService.BatchSaveAssemblyOrder does): owner and
        /// SKU must be known, the SKU name and (from the production line) the disassembly and
        /// put-away locations are filled in when empty, an order whose EXTERNAL_DISASSEMBLY_ID is
        /// known keeps that order's id, and AddDisassemblyOrder saves it; a failing row is
        /// recorded and the next one goes on.
        /// </summary>
        public List<SyncResult> BatchSaveDisassemblyOrder(List<DisassemblyOrderEditDTO> disassemblyDtoList)
        {
            // Owners, SKUs, existing orders and production lines for the whole batch are loaded in
            // four queries up front, so the loop below only searches these in-memory lists.
            var results = new List<SyncResult>();
            var ownerIds = disassemblyDtoList.Select(p => p.OWNER_ID).Distinct().ToList();
            var skuIds = disassemblyDtoList.Select(p => p.SKU_ID).Distinct().ToList();
            var externalOrderIds = disassemblyDtoList.Select(p => p.EXTERNAL_DISASSEMBLY_ID).Distinct().ToList();
            var productionLineIds = disassemblyDtoList.Select(p => p.PRODUCTION_LINE).Distinct().ToList();
            var skus = _repo.GetByQuery<sku>(p => skuIds.Contains(p.SKU_ID), true).ToList();
            var owners = _repo.GetByQuery<owner>(p => ownerIds.Contains(p.OWNER_ID), true).ToList();
            var disassemblys = _repo.GetByQuery<disassembly_order>(p => externalOrderIds.Contains(p.EXTERNAL_DISASSEMBLY_ID), true).ToList();
            var productionLines = _repo.GetByQuery<production_line>(p => productionLineIds.Contains(p.PRODUCTION_LINE_ID), true).ToList();
            foreach (var dto in disassemblyDtoList)
            {
                try
                {
                    if (!owners.Any(p => p.OWNER_ID == dto.OWNER_ID))
                    {
                        throw new BusinessException(C.R("VAS_000115"));
                    }
                    // A SKU counts as known only under the row's own owner, so a SKU id that
                    // exists solely under another owner is rejected.
                    var sku = skus.FirstOrDefault(p => p.OWNER_ID == dto.OWNER_ID && p.SKU_ID == dto.SKU_ID);
                    if (sku == null)
                    {
                        throw new BusinessException(C.R("VAS_000116"));
                    }
                    if (string.IsNullOrEmpty(dto.SKU_NAME))
                    {
                        dto.SKU_NAME = sku.SKU_NAME;
                    }
                    var productionLine = productionLines.FirstOrDefault(p => p.PRODUCTION_LINE_ID == dto.PRODUCTION_LINE);
                    if (productionLine != null)
                    {
                        // Values already given in the row win; the line's PRODUCTION_LOC and
                        // COMPLETE_LOC only fill blanks. A row whose PRODUCTION_LINE matches no
                        // loaded line keeps both locations as they came.
                        dto.DISASSEMBLY_LOC = string.IsNullOrEmpty(dto.DISASSEMBLY_LOC) ? productionLine.PRODUCTION_LOC : dto.DISASSEMBLY_LOC;
                        dto.DISASSEMBLY_PUTAWAY_LOC = string.IsNullOrEmpty(dto.DISASSEMBLY_PUTAWAY_LOC) ? productionLine.COMPLETE_LOC : dto.DISASSEMBLY_PUTAWAY_LOC;
                    }
                    var disassemblyEntity = disassemblys.FirstOrDefault(p => p.EXTERNAL_DISASSEMBLY_ID == dto.EXTERNAL_DISASSEMBLY_ID);
                    // The non-empty check keeps a row with no external id from taking over some
                    // stored order whose external id also happens to be empty or null.
                    if (!string.IsNullOrEmpty(dto.EXTERNAL_DISASSEMBLY_ID) && disassemblyEntity != null)
                    {
                        // With DISASSEMBLY_ID set, AddDisassemblyOrder takes its update branch
                        // instead of creating a new order.
                        dto.DISASSEMBLY_ID = disassemblyEntity.DISASSEMBLY_ID;
                    }
                    AddDisassemblyOrder(dto, new AssemblyOrderParameter());
                    // DATA holds the same DTO object, so the result carries the filled-in name and
                    // locations and, for new orders, the DISASSEMBLY_ID written back by
                    // AddDisassemblyOrder.
                    results.Add(new SyncResult() { DATA = dto, IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    results.Add(new SyncResult() { DATA = dto, IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return results;
        }

        #region 操作
        public string AddDisassemblyOrder(DisassemblyOrderEditDTO dto, AssemblyOrderParameter param, bool IsBde = false)
        {
            // A null param is swapped for default parameters before it reaches
            // AddDisassemblyOrder2.
            if (param == null)
                param = new AssemblyOrderParameter();

            if (dto != null)
            {
                Commit(() =>
                {
                    disassembly_order disassemblyorder = new disassembly_order();
                    // A non-empty DISASSEMBLY_ID means edit the stored order; an empty one means
                    // create a new order.
                    if (!string.IsNullOrEmpty(dto.DISASSEMBLY_ID))
                    {
                        //更新拆分单
                        disassemblyorder = GetDisassemblyOrder(dto.DISASSEMBLY_ID);
                        // Init loads the order for CheckExist and CheckOrderStatus, which look at
                        // that loaded order rather than at disassemblyorder.
                        Init(dto.DISASSEMBLY_ID);
                        CheckExist();
                        if (IsStandardMode)
                        {
                            //标准模式下，只有新建状态的单据才允许被修改；
                            CheckOrderStatus(DisassemblyOrderStatus.New);
                        }
                        else
                        {
                            //VAS模式下，只有新建、配货中、已配货、拣货中、已拣货、拆分中状态可以修改
                            CheckOrderStatus(DisassemblyOrderStatus.New, DisassemblyOrderStatus.PartAllocated, DisassemblyOrderStatus.Allocated,
                                DisassemblyOrderStatus.PartPicked, DisassemblyOrderStatus.Picked, DisassemblyOrderStatus.PartDisassemlby);
                        }

                        // A missing SKU_OWNER_ID is derived from OWNER_ID before mapping, so the
                        // mapped entity always gets one.
                        if (string.IsNullOrEmpty(dto.SKU_OWNER_ID))
                        {
                            dto.SKU_OWNER_ID = CommonMethod.ConvertSkuOwner(dto.OWNER_ID, _unity);
                        }
                        WmsAutoMapper.Mapper.Map(dto, disassemblyorder);
                        // Mapping may copy a zero or unset status from the DTO, so such a status
                        // is set back to New.
                        if (disassemblyorder.DISASSEMBLY_STATUS <= 0)
                        {
                            disassemblyorder.DISASSEMBLY_STATUS = DisassemblyOrderStatus.New;
                        }
                        AutoFillModelData(disassemblyorder);
                        _repo.Update(disassemblyorder);
                        List<disassembly_bom_detail> details = _repo.GetByQuery<disassembly_bom_detail>(s => s.DISASSEMBLY_ID == dto.DISASSEMBLY_ID);
                        if (details != null && details.Count > 0 && IsStandardMode)
                        {
                            //标准模式下，修改拆分单数量时，需要更新详情里面的组件数量；
                            details.ForEach(bom =>
                            {
                                // Component quantity follows the header quantity, for example
                                // DISASSEMBLY_QTY 5 with BOM_QTY 2 gives DISASSEMBLY_BOM_QTY 10.
                                // In VAS mode the detail rows are left as they are.
                                bom.DISASSEMBLY_BOM_QTY = disassemblyorder.DISASSEMBLY_QTY * bom.BOM_QTY;
                                AutoFillModelData(bom);
                                _repo.Update(bom);
                            });
                        }
                        _operationLogProcessor.Log(new OperationInfo()
                        {
                            BussnessId = dto.DISASSEMBLY_ID,
                            OperationModule = OperationModule.DISASSEMBLY,
                            Operation = SCM.WMS7.Service.OperationLog.Operation.Edit,
                        });
                    }
                    else
                    {
                        // 新增时，将数据库新产生的拆分单单据编号更新到dto
                        dto.DISASSEMBLY_ID = AddDisassemblyOrder2(dto, param, IsBde);
                    }
                });
            }
            // Returns null for a null dto; otherwise returns the edited id or the newly created
            // one.
            return dto?.DISASSEMBLY_ID;
        }

        /// <summary>
        /// Unlike AddDisassemblyOrder, this runs no mode or status check and does not recompute BOM
        /// quantities; a DTO with an empty id writes nothing and its id is returned as is.
        /// </summary>
        public string UpdateDisassemblyOrder(DisassemblyOrderEditDTO dto)
        {
            if (dto != null)
            {
                Commit(() =>
                {
                    disassembly_order disassemblyorder = new disassembly_order();
                    if (!string.IsNullOrEmpty(dto.DISASSEMBLY_ID))
                    {
                        //更新拆分单
                        disassemblyorder = GetDisassemblyOrder(dto.DISASSEMBLY_ID);
                        if (disassemblyorder == null)
                        {
                            ThrowBusinessException(C.R("VAS_000007"));
                        }
                        WmsAutoMapper.Mapper.Map(dto, disassemblyorder);
                        AutoFillModelData(disassemblyorder);
                        _repo.Update(disassemblyorder);
                        _operationLogProcessor.Log(new OperationInfo()
                        {
                            BussnessId = dto.DISASSEMBLY_ID,
                            OperationModule = OperationModule.DISASSEMBLY,
                            Operation = SCM.WMS7.Service.OperationLog.Operation.Edit,
                        });
                    }
                });
            }
            return dto?.DISASSEMBLY_ID;
        }

        public List<SyncResult> DeleteDisassemblyOrder(List<string> disassemblyIds)
        {
            List<SyncResult> results = new List<SyncResult>();
            // Each id is handled on its own: the status check runs before Commit, and the delete
            // runs inside it.
            foreach (string disassemblyId in disassemblyIds)
            {
                disassembly_order order = GetDisassemblyOrder(disassemblyId);
                // Only orders still in New status may be deleted.
                CheckDisassemblyOrder(order, () => order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.New, C.R("VAS_000128"));

                string msg;
                Commit(() =>
                {
                    // Rows are removed in this order: the status records (keyed by ORDER_ID), then
                    // the BOM details, then the order header.
                    CommonMethod.Delete(_unity, new Dictionary<Type, string>()
                    {
                        { typeof(disassembly_status), "ORDER_ID" },
                        { typeof(disassembly_bom_detail), "DISASSEMBLY_ID" },
                        { typeof(disassembly_order), "DISASSEMBLY_ID" }
                    }, disassemblyId);
                }, out msg);
                // An empty message from Commit means success; any other message is recorded as the
                // error for this id.
                if (string.IsNullOrEmpty(msg))
                {
                    results.Add(new SyncResult() { DATA_ID = disassemblyId, IS_OK = "Y" });
                }
                else
                {
                    results.Add(new SyncResult() { DATA_ID = disassemblyId, IS_OK = "N", ERROR_MSG = msg });
                }
            }
            return results;
        }

        public void DeleteDisassemblyBomDetail(string disassemblyId, List<decimal> lineIds)
        {
            disassembly_order order = GetDisassemblyOrder(disassemblyId);
            // Detail lines can be removed only while the order is New, and never from a
            // Standard-mode order, whose details follow its BOM.
            CheckDisassemblyOrder(order, () => order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.New, C.R("VAS_000128"));
            if (order.DISASSEMBLY_MODE == DisassemblyOrderMode.Standard)
            {
                ThrowBusinessException(string.Format("{0}," + C.R("VAS_000129"), order.DISASSEMBLY_ID));
            }

            // Only the lines whose ids are in lineIds are picked up and deleted.
            GetDisassemblyBOMDetails(disassemblyId, lineIds).ForEach(detail => { _repo.Delete(detail); });

            Commit(() =>
            {
                Commit(() =>
                {
                    // The log records every deleted line id as a comma-separated list.
                    _operationLogProcessor.Log(new OperationInfo()
                    {
                        BussnessId = disassemblyId,
                        BussnessLineIds = string.Join(",", lineIds.ToArray()),
                        OperationModule = OperationModule.DISASSEMBLY,
                        Operation = SCM.WMS7.Service.OperationLog.Operation.DeleteDetail,
                    });
                });
            });

        }

        /// <summary>
        /// 修改拆分单据详情主组件标识
        /// </summary>
        /// <param name="disassemblyId">拆分号</param>
        /// <param name="lineIds">详情行号</param>
        public void UpdateBomDetailIsMainDisassembly(string disassemblyId, List<decimal> lineIds)
        {
            var order = GetDisassemblyOrder(disassemblyId);
            CheckDisassemblyOrder(order, () => order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.New, C.R("VAS_000128"));

            // All details of the order are loaded, passing null instead of the line ids, because
            // each line's flag gets rewritten.
            List<disassembly_bom_detail> details = GetDisassemblyBOMDetails(disassemblyId, null);
            details.ForEach(detail =>
            {
                // Only lineIds[0] is used: that line becomes the main component and every other
                // line is set to "N". An empty lineIds makes this indexing throw.
                if (detail.LINE_ID == lineIds[0])
                {
                    detail.IS_MAIN_CONPONENT = "Y";
                }
                else
                {
                    detail.IS_MAIN_CONPONENT = "N";
                }
            });

            Commit(() =>
            {
                // All details are saved together and the change is logged with the given line ids
                // in the same commit.
                _repo.Update<List<disassembly_bom_detail>>(details);
                _operationLogProcessor.UdfLog(new UdfOperationInfo
                {
                    BussnessId = disassemblyId,
                    OperationModule = OperationModule.DISASSEMBLY,
                    OperationLog = "#VAS_000131#" + string.Join(",", lineIds.ToArray())
                });
            });
        }
        #endregion

        /// <summary>
        /// 人工配货库存查询
        /// </summary>
        /// <param name="BDAllocateEditDto">拆分单配货信息</param>
        public List<ShippingWhDetailQueryDTO> GetManualAllocateInvData(DisassemblyBDAllocateEditDTO BDAllocateEditDto)
        {
            // Inventory rows come from the GETMANUALALLOCATE outbound query for the order's owner
            // and SKU, newest PRODUCE_DATE first. Each row is then shaped into a shipping-detail
            // line for the order.
            int line = 1;
            List<ShippingWhDetailQueryDTO> list = new List<ShippingWhDetailQueryDTO>();
            disassembly_order order = _repo.GetByID<disassembly_order>(BDAllocateEditDto.DISASSEMBLY_ID);
            string lotSku = string.Empty;
            string paramSql = string.Empty;
            DataTable dt = CommonMethod.GetDataDt(_unitofWork.DataContext, DBSql.GetOutBoundSql("GETMANUALALLOCATE", _unitofWork.DataContext.Database,
                 order.OWNER_ID,
                 order.SKU_ID,
                 (string.IsNullOrEmpty(lotSku) ? $" {paramSql}" : $" AND LOT_ATTRIBUTE.SKU_PROPERTY ='{lotSku}' {paramSql}") + " ORDER BY  LOT_ATTRIBUTE.PRODUCE_DATE DESC "));
            foreach (ShippingWhDetailQueryDTO item in _outboundCommonMethod.DataTableToList<ShippingWhDetailQueryDTO>(dt))
            {
                // Each row gets a fresh GUID, status New and zero allocated quantity. Warehouse,
                // order id and SKU name come from the order header.
                item.GUID = System.Guid.NewGuid().ToString("N");
                item.ORDER_STATUS_SC = OrderStatus.New;
                item.WH_ID = order.WH_ID;
                item.SHIPPING_ORDER_ID = order.DISASSEMBLY_ID;
                item.ALLOCATED_QTY = 0;
                item.ORDER_LINE_ID = line;
                item.SKU_NAME = order.SKU_NAME;
                // The pack and units are fixed to STD and EA, and door, stop and route are left
                // empty.
                item.PACK_ID = "STD";
                item.PACK_QTY = line;
                item.UOM_ID = "EA";
                item.EA_UOM_ID = "EA";
                item.DOOR = "";
                item.STOP = "";
                item.ROUTE = "";
                // The target case and LPN start out equal to the source case and LPN.
                item.TO_CASE_ID = item.CASE_ID;
                item.TO_LPN_ID = item.LPN_ID;
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// 判断备货明细是否存在
        /// </summary>
        private void CheckExistStockup()
        {
            // Allocation is refused once any stock-up detail exists for the order; relatedData is
            // assumed to hold the order loaded by Init.
            if (!StringHelper.IsEmpty(relatedData.GetStockups()))
            {
                throw new BusinessException(C.R("已存在备货明细不允许进行分配"));
            }
        }

        /// <summary>
        /// Reopens closed orders (as AssemblyService.CancelCloseOrder does): back to Putaway when
        /// the Putaway step really ended, otherwise to Disassemlby, and the Closed step's times are
        /// cleared; each order commits on its own and a failure is recorded against its id.
        /// </summary>
        public List<SyncResult> CancelCloseOrder(List<string> disassemblyIdList)
        {
            List<SyncResult> result = new List<SyncResult>();
            foreach (string disassemblyId in disassemblyIdList)
            {
                var syncResult = new SyncResult() { IS_OK = "N", DATA_ID = disassemblyId };
                try
                {
                    // Init, CheckExist and CheckOrderStatus work on this order; only a Closed
                    // order can be reopened.
                    Init(disassemblyId);
                    CheckExist();
                    _isCheckStatusLegal = false;
                    CheckOrderStatus(DisassemblyOrderStatus.Closed);
                    // A Putaway record with a real end time (neither null nor DateTime.MinValue)
                    // shows put-away had finished.
                    var statusRecord = DisassemblyStatusList.FirstOrDefault(p => p.STATUS == DisassemblyOrderStatus.Putaway && p.EXECUTE_E_DATE != null && p.EXECUTE_E_DATE != DateTime.MinValue);
                    if (statusRecord != null)
                        UpdateOrderStatus(DisassemblyOrderStatus.Putaway, true);
                    else
                        UpdateOrderStatus(DisassemblyOrderStatus.Disassemlby, true);
                    statusRecord = DisassemblyStatusList.FirstOrDefault(p => p.STATUS == DisassemblyOrderStatus.Closed);
                    // Clearing the Closed record's begin and end times lets that step run again
                    // when the order is later closed.
                    statusRecord.EXECUTE_B_DATE = null;
                    statusRecord.EXECUTE_E_DATE = null;
                    AutoFillModelData(statusRecord);
                    _repo.Update(statusRecord);
                    // Each order is committed on its own. On failure Reset discards that order's
                    // pending changes, so they do not carry into the next order's commit.
                    _unitofWork.Commit();
                    syncResult.IS_OK = "Y";
                }
                catch (Exception ex)
                {
                    _unitofWork.Reset();
                    syncResult.ERROR_MSG = ex.Message;
                }
                result.Add(syncResult);
            }
            return result;
        }

        /// <summary>
        /// Automatic allocation of the order with no lots named (the overload below with lots
        /// null).
        /// </summary>
        public List<SyncResult> AutoAllocate(string disassemblyId)
        {
            return AutoAllocate(disassemblyId, null);
        }

        /// <summary>
        /// Resets IS_EDI_SYNC from "Y" to "N" on each order, so it is sent again (as
        /// AssemblyService.ModifySyncFlag does); each order commits on its own and a failure is
        /// recorded against its id.
        /// </summary>
        public List<SyncResult> ModifySyncFlag(List<string> idList)
        {
            List<SyncResult> resultList = new List<SyncResult>();
            foreach (var disassemblyId in idList)
            {
                SyncResult result = new SyncResult { IS_OK = "N", DATA_ID = disassemblyId };
                try
                {
                    Init(disassemblyId);
                    CheckExist();
                    // Only an order already marked as synced ("Y") can be reset; any other value
                    // is reported as an error.
                    if (_disassemblyOrder.IS_EDI_SYNC != "Y")
                    {
                        throw new BusinessException(C.R("VAS_000120"));
                    }
                    _disassemblyOrder.IS_EDI_SYNC = "N";
                    _unitofWork.Commit();
                    result.IS_OK = "Y";
                }
                catch (Exception ex)
                {
                    // The error message is prefixed with the order id.
                    result.ERROR_MSG = disassemblyId + "," + ex.Message;
                }
                resultList.Add(result);
            }
            return resultList;
        }

        /// <summary>
        /// 按物料人工配货
        /// </summary>
        public List<SyncResult> AutoAllocate(string disassemblyId, string lots)
        {
            #region 自动解包
            List<SyncResult> results = new List<SyncResult>();

            disassembly_order order = GetDisassemblyOrder(disassemblyId);
            Init(disassemblyId);
            // Allocation is allowed only for orders in New or PartAllocated status, and only when
            // no stock-up detail exists.
            CheckDisassemblyOrder(order, () => order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.New && order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.PartAllocated, C.R("VAS_000132"));
            CheckExistStockup();

            List<string> skuIds = new List<string>();
            if (!string.IsNullOrEmpty(order.SKU_ID))
            {
                skuIds.Add(order.SKU_ID);
            }
            // Looks up allocation rules for the order's single SKU. A SKU present in the returned
            // dictionary has a rule route, and the value is that route number.
            Dictionary<string, string> skuRuleDictionary = GetSkuRuleDictionary(order.OWNER_ID, skuIds, order);
            //解包规则主组件
            Dictionary<string, List<disassembly_order>> mainDisDictionary = new Dictionary<string, List<disassembly_order>>();
            //解包规则
            Dictionary<string, List<disassembly_order>> skuDisDictionary = new Dictionary<string, List<disassembly_order>>();
            // The one order lands in exactly one of the two dictionaries, so only one of the two
            // allocation branches below ever runs.
            if (skuRuleDictionary != null && skuRuleDictionary.Keys.Contains(order.SKU_ID))
            {
                mainDisDictionary.Add(order.SKU_ID, new List<disassembly_order>() { order });
            }
            else
            {
                skuDisDictionary.Add(order.SKU_ID, new List<disassembly_order>() { order });
            }

            if (skuDisDictionary != null && skuDisDictionary.Any())
            {
                //无解包规则分配库存
                List<vinventory> invList = new List<vinventory>();
                if (!string.IsNullOrEmpty(lots))
                {
                    // With no rule, every row of this owner and SKU with positive AVAILABLE_QTY is
                    // a candidate; a non-empty lots also narrows the rows to that EXTERNAL_LOT.
                    invList = _unitofWork.DataContext.vinventory.AsNoTracking().Where(n => n.OWNER_ID == order.OWNER_ID && n.SKU_ID == order.SKU_ID && n.EXTERNAL_LOT == lots && n.AVAILABLE_QTY > 0).ToList();
                }
                else
                {
                    invList = _unitofWork.DataContext.vinventory.AsNoTracking().Where(n => n.OWNER_ID == order.OWNER_ID && n.SKU_ID == order.SKU_ID && n.AVAILABLE_QTY > 0).ToList();
                }
                ActualDistribution(invList, order, disassemblyId, ref results);
            }

            if (mainDisDictionary != null && mainDisDictionary.Any())
            {
                //主组件多出的数量重新进行分配
                foreach (KeyValuePair<string, List<disassembly_order>> dic in mainDisDictionary)
                {
                    string routeNO = skuRuleDictionary?[dic.Key];
                    // PublicAllocateFunc turns the route into allocation rule details, each paired
                    // with a query string that selects candidate inventory for it.
                    var dicDictionary = _outboundCommonMethod.PublicAllocateFunc(routeNO, dic.Value.First(), 0, _unity, _unitofWork, LoginUser.UserID, null, null, "", "Allocate", null, null, null) as Dictionary<allocate_rule_detail, string>;
                    if (dicDictionary != null && dicDictionary.Any())
                    {
                        List<vinventory> newInvs = new List<vinventory>();
                        foreach (KeyValuePair<allocate_rule_detail, string> allocate in dicDictionary)
                        {
                            List<string> filterInvList;
                            List<vinventory> dataInvs = CommonMethod.GetDataObjectList<vinventory>(_unitofWork.DataContext, allocate.Value);
                            if (dataInvs != null && dataInvs.Any())
                            {
                                // Keys are built from LPN, case, lot and location. Rows already
                                // gathered from an earlier rule detail are skipped, so the same
                                // stock is not offered twice.
                                filterInvList = newInvs.Select(p => CommonMethod.GenerateUniqueKey(p.LPN_ID, p.CASE_ID, p.LOT, p.LOC)).Distinct().ToList();
                                List<vinventory> dInvs = dataInvs.Where(p => !filterInvList.Contains(CommonMethod.GenerateUniqueKey(p.LPN_ID, p.CASE_ID, p.LOT, p.LOC))).ToList();
                                newInvs.AddRange(dInvs);
                            }
                        }
                        // The lot filter is applied after all rule details are merged, so the
                        // rules still decide which stock is picked and in what order.
                        if (!string.IsNullOrEmpty(lots))
                        {
                            newInvs = newInvs.Where(p => p.EXTERNAL_LOT == lots).ToList();
                        }
                        if (newInvs != null && newInvs.Any())
                        {
                            // ActualDistribution runs only when at least one candidate row is
                            // left, and adds its outcomes to results.
                            ActualDistribution(newInvs, order, disassemblyId, ref results);
                        }
                    }
                }
            }

            // results holds whatever ActualDistribution reported; it stays empty when no candidate
            // inventory was found.
            return results;
            #endregion
        }
    }
}
