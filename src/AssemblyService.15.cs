/*
 * Assembly-order maintenance and allocation: it edits detail lines, deletes orders or BOM lines,
 * picks the main component, lists stock for manual allocation, and allocates stock automatically.
 * Most operations start by loading the order into the shared _assemblyOrder field and rejecting it
 * unless it exists and has status New. Changes are queued through _repo and persisted by
 * _unitofWork.Commit, often inside an explicit database transaction. Automatic allocation matches
 * BOM lines against available inventory, then builds, numbers and allocates pick details before
 * moving the order to Allocated.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api.V51;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.VAS;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service
{
    public partial class AssemblyService : BaseVasService, IAssemblyService, IHasGenerateLot
    {
        public string SaveDetail(AssemblyDetailEditDTO assemblyDetailDto)
        {
            // A null DTO skips all work and returns this empty string.
            string assemblyID = string.Empty;
            if (assemblyDetailDto != null)
            {
                assemblyID = assemblyDetailDto.ASSEMBLY_ID;
                var item = _repo.GetByID<assembly_order>(assemblyID);
                if (item == null)
                {
                    throw new BusinessException(C.R("VAS_000007"));
                }

                // The detail is found by order ID plus line ID, and the DTO values are mapped onto
                // that loaded entity rather than onto a new one.
                var detail = _repo.Get<assembly_detail>(s => s.ASSEMBLY_ID == assemblyDetailDto.ASSEMBLY_ID && s.LINE_ID == assemblyDetailDto.LINE_ID, false);

                WmsAutoMapper.Mapper.Map<AssemblyDetailEditDTO, assembly_detail>(assemblyDetailDto, detail);
                AutoFillModelData(detail);
                _repo.Update(detail);

                _operationLogProcessor.Log(new OperationInfo
                {
                    BussnessId = assemblyDetailDto.ASSEMBLY_ID,
                    OperationModule = OperationModule.ASSEMBLY,
                    Operation = Operation.EditDetail
                });
                _unitofWork.Commit();
            }
            return assemblyID;
        }

        /// <summary>
        /// Overwrites nothing itself, but callers store the result in _assemblyOrder, so each call
        /// replaces the order the other methods read.
        /// </summary>
        private assembly_order GetassOrder(string assemblyId)
        {
            return _repo.Get<assembly_order>(n => n.ASSEMBLY_ID == assemblyId);
        }

        /// <summary>
        /// 获取详情
        /// </summary>
        /// <param name="assemblyId"></param>
        /// <param name="lineIds"></param>
        /// <returns></returns>
        private List<assembly_bom_detail> GetDetails(string assemblyId, List<decimal> lineIds = null)
        {
            // A null list returns every BOM line of the order; a non-null list filters to those
            // LINE_IDs, so an empty list returns nothing.
            if (lineIds != null)
            {
                return _repo.GetByQuery<assembly_bom_detail>(n => n.ASSEMBLY_ID == assemblyId && lineIds.Contains(n.LINE_ID));
            }
            else
            {
                return _repo.GetByQuery<assembly_bom_detail>(n => n.ASSEMBLY_ID == assemblyId);
            }
        }
        /// <summary>
        /// 删除组装单
        /// </summary>
        /// <param name="AssemblyIds"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteAssemblyOrder(List<string> AssemblyIds)
        {
            List<SyncResult> results = new List<SyncResult>();
            // Each ID is handled in its own try block, so one failure is recorded as IS_OK "N"
            // with its message and the loop continues; the result has one entry per input ID, in
            // input order.
            foreach (string AssemblyId in AssemblyIds)
            {
                try
                {
                    _assemblyOrder = GetassOrder(AssemblyId);
                    if (_assemblyOrder == null)
                    {
                        throw new BusinessException(C.R("VAS_000007"));
                    }
                    // Only orders still in status New can be deleted.
                    if (_assemblyOrder.ASSEMBLY_STATUS != AssemblyOrderStatus.New)
                    {
                        throw new BusinessException(String.Format("{0}," + C.R("VAS_000021"), _assemblyOrder.ASSEMBLY_ID));
                    }

                    var trans = _unitofWork.DataContext.Database.BeginTransaction();
                    try
                    {
                        // Maps each entity type to the column that holds the order ID, so
                        // CommonMethod.Delete can remove status rows, BOM lines and the order
                        // header for this ID.
                        var relations = new Dictionary<Type, string>
                        {
                            {typeof(assembly_status),"ORDER_ID"},
                            {typeof(assembly_bom_detail),"ASSEMBLY_ID"},
                            {typeof(assembly_order),"ASSEMBLY_ID"}
                        };

                        CommonMethod.Delete(_unity, relations, AssemblyId);
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        trans.Rollback();
                        throw ex;
                    }

                    results.Add(new SyncResult
                    {
                        DATA_ID = AssemblyId,
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    results.Add(new SyncResult
                    {
                        DATA_ID = AssemblyId,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            return results;
        }

        /// <summary>
        /// 删除详情
        /// </summary>
        /// <param name="assemblyId"></param>
        /// <param name="lineIds"></param>
        public void DeleteAssemblyBomDetail(string assemblyId, List<decimal> lineIds)
        {
            _assemblyOrder = GetassOrder(assemblyId);
            if (_assemblyOrder == null)
            {
                throw new BusinessException(C.R("VAS_000007"));
            }
            if (_assemblyOrder.ASSEMBLY_STATUS != AssemblyOrderStatus.New)
            {
                throw new BusinessException(String.Format("{0}," + C.R("VAS_000021"), _assemblyOrder.ASSEMBLY_ID));
            }
            // Orders with ASSEMBLY_MODE "10" reject BOM line deletion.
            if (_assemblyOrder.ASSEMBLY_MODE == "10")
            {
                throw new BusinessException(String.Format("{0}," + C.R("VAS_000022"), _assemblyOrder.ASSEMBLY_ID));
            }
            // The deletes are only queued here; the Commit inside the transaction below writes
            // them together with the log entry.
            foreach (var item in GetDetails(assemblyId, lineIds))
            {
                _repo.Delete(item);
            }
            var trans = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                _operationLogProcessor.Log(new OperationInfo
                {
                    BussnessId = assemblyId,
                    BussnessLineIds = string.Join(",", lineIds.ToArray()),
                    OperationModule = OperationModule.ASSEMBLY,
                    Operation = Operation.DeleteDetail
                });
                _unitofWork.Commit();

                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw ex;
            }

        }

        /// <summary>
        /// 设置主组件
        /// </summary>
        /// <param name="assemblyId"></param>
        /// <param name="lineIds"></param>
        public void UpdateBomDetailIsMainAssembly(string assemblyId, List<decimal> lineIds)
        {
            _assemblyOrder = GetassOrder(assemblyId);
            if (_assemblyOrder == null)
            {
                throw new BusinessException(C.R("VAS_000007"));
            }
            if (_assemblyOrder.ASSEMBLY_STATUS != AssemblyOrderStatus.New)
            {
                throw new BusinessException(String.Format("{0}," + C.R("VAS_000021"), _assemblyOrder.ASSEMBLY_ID));
            }
            var trans = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                // Only the first line ID becomes the main component, so the list must hold at
                // least one entry or indexing throws ArgumentOutOfRangeException.
                var model = GetDetails(assemblyId, new List<decimal>() { lineIds[0] }).FirstOrDefault();
                if (model != null)
                {
                    model.IS_MAIN_CONPONENT = "Y";
                    _repo.Update(model);
                    // The first commit writes the "Y" flag; the loop then sets every other BOM
                    // line of the order to "N", and both commits share one transaction, so a
                    // failure rolls back both.
                    _unitofWork.Commit();

                    foreach (var item in GetDetails(assemblyId))
                    {
                        if (item.LINE_ID != lineIds[0])
                        {
                            item.IS_MAIN_CONPONENT = "N";
                            _repo.Update(item);
                        }
                    }
                }
                // The log is written even when the first line ID matches no BOM line, and it lists
                // all passed IDs, e.g. "#VAS_000024#3,5".
                _operationLogProcessor.UdfLog(new UdfOperationInfo()
                {
                    BussnessId = assemblyId,
                    OperationModule = OperationModule.ASSEMBLY,
                    OperationLog = "#VAS_000024#" + string.Join(",", lineIds.ToArray())    //设相组件从#VAS_000024#读取语言包lineid1,lineid2
                });
                _unitofWork.Commit();
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw ex;
            }
        }

        #region  手工分配库存

        /// <summary>
        /// 按照分配类型 获取分配的库存数据
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="skuProperty"></param>
        /// <returns></returns>
        private List<ShippingWhDetailQueryDTO> GetMunualAllocateInvList(string ownerId, string skuId, string skuProperty, string sqlWhere = "")
        {
            // The third template argument is either just sqlWhere, or an SKU_PROPERTY filter with
            // single quotes doubled (A'B becomes 'A''B') followed by sqlWhere; the ORDER BY puts
            // the most recently produced lots first.
            var Dt = CommonMethod.GetDataDt(_unitofWork.DataContext, DBSql.GetOutBoundSql("GETMANUALALLOCATE",
                _unitofWork.DataContext.Database, new string[] { ownerId, skuId,
                (string.IsNullOrEmpty(skuProperty)?" "+sqlWhere:" AND LOT_ATTRIBUTE.SKU_PROPERTY ='"+skuProperty.Replace("'", "''")+"' "+sqlWhere)+
                " ORDER BY  LOT_ATTRIBUTE.PRODUCE_DATE DESC " }), false);
            return _outboundcommonMethod.DataTableToList<ShippingWhDetailQueryDTO>(Dt);
        }

        /// <summary>
        /// 获取手工分配库存列表
        /// </summary>
        /// <returns></returns>
        public List<ShippingWhDetailQueryDTO> GetManualAllocateInvData(AssemblyBDAllocateEditDTO BDAllocateEditDto)
        {
            // num feeds PACK_QTY below, so every row gets a pack quantity of 1.
            int num = 1;
            string AllocatedErrorMsg = string.Empty;

            NextNumGenService generator = _unity.Resolve<NextNumGenService>();
            OutboundCommonMethod outboundCommon = this._unity.Resolve<OutboundCommonMethod>(); //出库方法
            OutboundFunction outboundFunction = this._unity.Resolve<OutboundFunction>();
            List<ShippingWhDetailQueryDTO> invData = new List<ShippingWhDetailQueryDTO>();
            // The BOM line is loaded by its composite key of assembly ID and line ID.
            assembly_bom_detail oassBOMDetail = _repo.GetByID<assembly_bom_detail>(BDAllocateEditDto.ASSEMBLY_ID, BDAllocateEditDto.LINE_ID);
            string skuProperty = string.Empty;
            string sqlWhere = "";//要添加SQL条件
            // skuProperty and sqlWhere are both empty here, so the query applies no SKU_PROPERTY
            // filter and no extra condition.
            foreach (var item in GetMunualAllocateInvList(oassBOMDetail.OWNER_ID, oassBOMDetail.SKU_ID, skuProperty, sqlWhere))
            {
                // Each row gets a fresh 32-hex-digit GUID, and the assembly ID is placed in
                // SHIPPING_ORDER_ID so the rows fit the shipping-order DTO shape.
                item.GUID = Guid.NewGuid().ToString("N");
                item.ORDER_STATUS_SC = OrderStatus.New;
                item.WH_ID = oassBOMDetail.WH_ID;
                item.SHIPPING_ORDER_ID = oassBOMDetail.ASSEMBLY_ID;
                item.ALLOCATED_QTY = decimal.Zero;
                item.ORDER_LINE_ID = oassBOMDetail.LINE_ID;
                item.SKU_NAME = oassBOMDetail.SKU_NAME;
                item.PACK_ID = "STD";
                item.PACK_QTY = num;
                item.UOM_ID = "EA";
                item.EA_UOM_ID = "EA";
                item.DOOR = "";
                item.STOP = "";
                item.ROUTE = "";
                // The target case and LPN default to where the stock currently sits.
                item.TO_CASE_ID = item.CASE_ID; //默认箱号
                item.TO_LPN_ID = item.LPN_ID;       //默认去向载具
                invData.Add(item);
            }
            return invData;
        }
        #endregion

        #region  库存分配
        /// <summary>
        /// 库存分配
        /// </summary>
        /// <returns></returns>
        public void InventoryAllocate(string assemblyId)
        {
            Init(assemblyId);
            CheckExist();
            CheckOrderStatus();

            var skuIds = BomDetails.Select(n => n.SKU_ID).Distinct().ToArray();

            // AsNoTracking means the quantity changes MatchInventory makes to these rows stay in
            // memory and are not saved.
            var dbSet = _unitofWork.DataContext.vinventory.AsNoTracking();

            // Rows are grouped per SKU so each BOM line can look up its candidate stock by SKU_ID.
            var invs = dbSet.Where(n => n.OWNER_ID == _assemblyOrder.OWNER_ID && skuIds.Contains(n.SKU_ID) && n.AVAILABLE_QTY > 0)
                .GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());//库存可用总数量大于0

            CheckInvAvailableQty(skuIds, invs);

            var detailInvKeys = new Dictionary<assembly_bom_detail, Dictionary<InvKey, decimal>>();//每个出库订单明细的库存匹配数据信息

            var totalInvKeyCount = 0;
            foreach (var bDetail in BomDetails)
            {
                var needAllocateQty = bDetail.ASSEMBLY_BOM_QTY.GetValueOrDefault();
                // Indexing invs needs at least one stocked row for the line's SKU, or it throws
                // KeyNotFoundException. The same list is shared by every BOM line with that SKU,
                // and MatchInventory shrinks it, so a later line only sees what earlier lines
                // left.
                var invKeyQty = MatchInventory(needAllocateQty, invs[bDetail.SKU_ID]);
                totalInvKeyCount += invKeyQty.Count;

                detailInvKeys.Add(bDetail, invKeyQty);
            }

            // One ID per matched inventory key is requested in a single call; totalInvKeyCount
            // must equal the sum of all per-line key counts for the slicing below.
            var assPickDetailIDs = _unity.Resolve<NextNumGenService>().GenNextNumStr("ASSEMBLY_PICK_DETAIL", totalInvKeyCount, null, CommonMethod.GetCurrentWhConfig(_unity));
            var IDIndex = 0;
            foreach (var pair in detailInvKeys)
            {
                var detail = pair.Key;

                var invKeyQty = pair.Value;

                var assPickDetails = GeneratePickDetails(detail, invKeyQty);

                // Slices the IDs by position, e.g. a line with 2 keys takes IDs 0–1 and the next
                // line with 3 keys takes IDs 2–4.
                var allocatedItems = Allocate(detail, assPickDetails, assPickDetailIDs.Skip(IDIndex).Take(invKeyQty.Count).ToList());
                IDIndex += invKeyQty.Count;
                UpdateDetail(detail, allocatedItems);
            }
            UpdateOrderStatus(AssemblyOrderStep.Allocated, isPrevent: true);
            // Pick details, BOM line quantities and the status change are persisted by this single
            // commit.
            _unitofWork.Commit();
        }

        /// <summary>
        /// Builds one pick-detail DTO per matched inventory key, carrying that key's quantity, with
        /// source and target case and LPN set to the same values.
        /// </summary>
        private List<ShippingPickDetailQueryDTO> GeneratePickDetails(assembly_bom_detail detail, Dictionary<InvKey, decimal> invKeyQty)
        {
            return invKeyQty.Select(n => new ShippingPickDetailQueryDTO
            {
                SHIPPING_ORDER_ID = _assemblyOrder.ASSEMBLY_ID,
                ORDER_LINE_ID = detail.LINE_ID,
                OWNER_ID = _assemblyOrder.OWNER_ID,
                SKU_OWNER_ID = _assemblyOrder.SKU_OWNER_ID,
                SKU_ID = detail.SKU_ID,
                SKU_NAME = detail.SKU_NAME,
                LOC = n.Key.LOC,
                LOT = n.Key.LOT,
                LPN_ID = n.Key.LPN_ID,
                CASE_ID = n.Key.CASE_ID,
                KEY_LOT = n.Key.KEY_LOT,
                ALLOCATED_QTY = n.Value,
                TO_CASE_ID = n.Key.CASE_ID,
                TO_LPN_ID = n.Key.LPN_ID,
                EDI_SYNC_FLG = "N",
                PACK_ID = "STD",
                PACK_QTY = 1,
                UOM_ID = "EA",
                EA_UOM_ID = "EA"
            }).ToList();
        }

        /// <summary>
        /// 匹配
        /// </summary>
        /// <param name="totalQty"></param>
        /// <param name="invs"></param>
        /// <returns></returns>
        private Dictionary<InvKey, decimal> MatchInventory(decimal totalQty, List<vinventory> invs)
        {
            var invKeyQty = new Dictionary<InvKey, decimal>();

            var completedInvs = new List<vinventory>();
            // Consumes rows in list order. Example: needing 10 from rows with 4 and 8 available
            // takes 4 (row drops to 0), then 6 (row keeps 2) and stops, returning {key1: 4, key2:
            // 6}.
            foreach (var inv in invs)
            {
                decimal qty = default(decimal);
                // The strict comparison sends an exact match to the else branch, so a row whose
                // quantity equals the remaining need is zeroed and marked complete.
                if (inv.AVAILABLE_QTY > totalQty)
                {
                    qty = totalQty;
                    inv.AVAILABLE_QTY -= qty;
                    totalQty = default(decimal);
                }
                else
                {
                    qty = inv.AVAILABLE_QTY.GetValueOrDefault();
                    inv.AVAILABLE_QTY = default(decimal);
                    totalQty -= qty;
                }
                // Exhausted rows are collected and removed only after the loop, because removing
                // from a list while enumerating it with foreach throws.
                if (inv.AVAILABLE_QTY == default(decimal))
                {
                    completedInvs.Add(inv);
                }
                invKeyQty.Add(new InvKey
                {
                    LOC = inv.LOC,
                    LOT = inv.LOT,
                    LPN_ID = inv.LPN_ID,
                    CASE_ID = inv.CASE_ID,
                    KEY_LOT = inv.KEY_LOT
                }, qty);
                // A need of 0 (or a null BOM quantity) still adds one 0 entry for the first row
                // before this break. If the rows run out first, the result covers less than the
                // requested quantity.
                if (totalQty == decimal.Zero)
                {
                    break;
                }
            }
            foreach (var ci in completedInvs)
            {
                invs.Remove(ci);
            }
            return invKeyQty;
        }

        private void UpdateDetail(assembly_bom_detail d, List<assembly_pick_detail> items)
        {
            // A null ALLOCATED_QTY is set to 0 first, because adding to a null nullable decimal
            // would leave it null.
            d.ALLOCATED_QTY = d.ALLOCATED_QTY ?? 0;
            d.ALLOCATED_QTY += items.Sum(item => item.ALLOCATED_QTY);
        }
        #endregion
    }
}
