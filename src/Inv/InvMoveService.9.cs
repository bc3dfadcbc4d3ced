/*
 * Supports inventory move orders: it snapshots what a candidate putaway location already holds,
 * computes advised locations and allocates them in one transaction, reads order headers and lines
 * without tracking, and splits an order so the unfinished part can become a new order. The
 * changing methods follow one pattern. They validate through CheckExist and CheckOrderStatus, open
 * a ReadCommitted transaction, and commit the unit of work. On failure they reset the unit of
 * work, roll back and rethrow. They work on the shared _order and Details state, and they call
 * CheckExist before touching it.
 */
namespace SCM.WMS7.Service.Inv
{
    using System;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.Service.Common;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using Quantum.Framework;
    using Quantum.FrameWorkCore.CommonModels;
    using SCM.WMS7.Service.IService;
    using System.Collections.Generic;
    using SCM.WMS7.Model.Models;
    using Quantum.Applications.Kernels.Net.Linq;
    using System.Linq;
    using Quantum.Applications.Kernels.Net;
    using System.Data;
    using SCM.WMS7.Service.Common.EFEx;
    using Microsoft.EntityFrameworkCore;
    using SCM.WMS7.Service.Tools;
    using Quantum.FrameWorkCore.DataAccess;
    using System.Linq.Dynamic.Core;
    using SCM.WMS7.DTO.Expand;
    using SCM.WMS7.DTO.Edit;
    using Quantum.FrameWorkCore.EFEx;
    using System.Linq.Expressions;
    using Quantum.FrameWorkCore.ExceptionEx;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.Query;
    using Quantum.FrameWorkCore.Log;
    using Quantum.Framework.Service.EF;
    using SCM.WMS.Base;
    using SCM.RoleManage.DTO;
    using Microsoft.EntityFrameworkCore.Storage;

    public partial class InvMoveService : IInvMoveService
    {
        /// <summary>
        /// 根据入库区域查找建议库位
        /// </summary>
        /// <param name="loc"></param>
        /// <param name="detail"></param>
        /// <param name="item"></param>
        /// <param name="skumodel"></param>
        /// <param name="loginUser"></param>
        /// <param name="userssid"></param>
        /// <param name="whModel"></param>
        /// <returns></returns>
        private PutawayLocValid GetPutawayLocValid(string loc, inv_move_detail detail, putaway_rule_detail item, sku skumodel, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO whModel)
        {
            // The caller's login identity is set before the child scope is created, so the work
            // done inside that scope runs under this user.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);

            //重置ef上下文
            using (var childScope = UnityTool.GetCreateChildContainer(ref whModel))
            {
                // Repositories come from the child scope's work context, not from the service's
                // own _unitofWork.
                var scu = childScope.WorkContext as IWmsWorkContext;

                #region 实例化仓储
                CrudRepository<sku> skuRepository = scu.Resolve<CrudRepository<sku>>();
                CrudRepository<location> locationRepository = scu.Resolve<CrudRepository<location>>();
                CrudRepository<inv_lot_loc_lpn_case> invRepository = scu.Resolve<CrudRepository<inv_lot_loc_lpn_case>>();
                #endregion

                #region 获取数据
                var locInfo = AutoMapperTool.Map<location, SCM.WMS7.DTO.Edit.LocationEditDTO>(locationRepository.GetByID(loc));
                // Only rows with positive quantity are counted, so empty inventory records do not
                // add cases, LPNs or SKUs to the snapshot.
                var locInvList = invRepository.GetByQuery(n => n.LOC == loc && n.INV_QTY > 0).ToList();
                #region sku
                var skuInfoList = new List<sku>();
                // Grouping by owner lets each SKU lookup filter on one owner and that owner's SKU
                // ids, giving one query per owner. For example, rows for owner A (SKUs 1, 2) and
                // owner B (SKU 1) give two queries.
                var groupBySkuIds = locInvList.GroupBy(n => n.SKU_OWNER_ID);
                foreach (var group in groupBySkuIds)
                {
                    var ownerId = group.Key;
                    var skuIds = group.Select(n => n.SKU_ID).ToArray();
                    skuInfoList.AddRange(skuRepository.GetByQuery(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID)).ToList());
                }
                #endregion
                #endregion

                // The counts use distinct case and LPN ids. Several rows in the same case count
                // once, and a null id also counts once.
                var model = new SCM.WMS7.DTO.Other.PutawayLocValid
                {
                    LOC = locInfo.LOC,
                    location = locInfo,
                    //当前库位原信息
                    LOC_CASE_COUNT = locInvList.Where(d => d.LOC == loc).Select(d => d.CASE_ID).Distinct().Count(),
                    LOC_LPN_COUNT = locInvList.Where(d => d.LOC == loc).Select(d => d.LPN_ID).Distinct().Count(),
                    LOC_SKU_LIST = locInvList.Where(d => d.LOC == loc).Select(d => d.SKU_ID).Distinct().ToList(),
                    LOC_KEY_LOT_LIST = locInvList.Where(d => d.LOC == loc).Select(d => d.KEY_LOT).Distinct().ToList(),
                    NOW_LOC_INV_DATAS = AutoMapperTool.Map<List<inv_lot_loc_lpn_case>, List<VInvLotLocLpnCaseQueryDTO>>(locInvList),
                };

                // These lists collect, without duplicates, the SKU classes and SKU_GROUP1 values
                // at the location that differ from the incoming SKU. If the incoming class is A
                // and the location holds A, B and B, the class list is [B].
                List<string> skuClassId = new List<string>();
                List<string> skuGroup1 = new List<string>();
                foreach (var locInv in locInvList)
                {
                    // Inventory rows whose SKU record was not found are skipped and add nothing to
                    // either list.
                    var locSku = skuInfoList.FirstOrDefault(n => n.OWNER_ID == locInv.SKU_OWNER_ID && n.SKU_ID == locInv.SKU_ID);
                    if (locSku != null)
                    {
                        //CLASS
                        if (locSku.SKU_CLASS_ID != skumodel.SKU_CLASS_ID && !skuClassId.Contains(locSku.SKU_CLASS_ID)) skuClassId.Add(locSku.SKU_CLASS_ID);
                        //GROUP1
                        if (locSku.sku_rule is not null && locSku.sku_rule.SKU_GROUP1 != skumodel.sku_rule?.SKU_GROUP1 && !skuGroup1.Contains(locSku.sku_rule.SKU_GROUP1)) skuGroup1.Add(locSku.sku_rule.SKU_GROUP1);
                    }
                }
                model.LOC_SKU_CLASS_LIST = skuClassId;
                model.LOC_SKU_GROUP_LIST = skuGroup1;
                // LOC_QTY sums all SKUs at the location.
                model.LOC_QTY = locInvList.Sum(q => q.INV_QTY);
                // Weight and volume multiply the incoming SKU's unit gross weight and volume by
                // that total. With 10 units and a GROSS_WGT of 2, LOC_WEIGHT is 20.
                model.LOC_WEIGHT = skumodel.GROSS_WGT.GetDecValue() * model.LOC_QTY;
                model.LOC_VOLUME = skumodel.VOLUME.GetDecValue() * model.LOC_QTY;
                model.LOC_LPN_TYPE = locInfo.LPN_TYPE_SC;

                return model;
            }
        }

        /// <summary>
        /// 计算分配库位
        /// </summary>
        public void CalculationAdviseLocAndAllocate()
        {
            try
            {
                // Validation runs before the transaction opens. It requires an existing order in
                // New status with valid detail lines.
                CheckExist(); CheckOrderStatus(InvMoveStatus.New); CheckMoveDetail();
            }
            catch (Exception ex) { throw ex; }

            // Advising locations and allocating share one transaction, so the advised locations
            // are undone if allocation fails.
            var trans = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                CalculationAdviseLoc();
                var reslist = AllocateMain();
                // Allocation returns one result per item. The first result marked "N" becomes the
                // thrown message, which sends control to the rollback path.
                if (reslist.Any(a => a.IS_OK == "N"))
                {
                    throw new BusinessException(reslist.First(f => f.IS_OK == "N").ERROR_MSG);
                }
                trans.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    // Resetting the unit of work discards pending tracked changes before the
                    // database rollback. An error during rollback is only logged, and the original
                    // exception is still rethrown.
                    _unitofWork.Reset();
                    trans.Rollback();
                }
                catch (Exception exro) { LogEx.LogDebug(exro.Message); }
                throw ex;
            }
            finally
            {
                trans.Dispose();
            }
        }

        #region GET
        /// <summary>
        /// 获取移库单主表数据
        /// </summary>
        /// <param name="searchParam"></param>
        /// <returns></returns>
        public InvMoveEditDTO GetMoveDto(SearchParameters searchParam)
        {
            // QueryModel is applied as a dynamic filter. With no match, the null entity is passed
            // to the mapper.
            var entity = _unitofWork.DataContext.inv_move.AsNoTracking().Where(searchParam.QueryModel).FirstOrDefault();
            return WmsAutoMapper.Mapper.Map<inv_move, InvMoveEditDTO>(entity);
        }
        /// <summary>
        /// 获取移库单明细表数据
        /// </summary>
        /// <param name="searchParam"></param>
        /// <returns></returns>
        public List<InvMoveDetailEditDTO> GetMoveDetailsDto(SearchParameters searchParam)
        {
            var entity = _unitofWork.DataContext.inv_move_detail.AsNoTracking().Where(searchParam.QueryModel).ToList();
            return WmsAutoMapper.Mapper.Map<List<inv_move_detail>, List<InvMoveDetailEditDTO>>(entity);
        }
        #endregion
        #region  SET

        /// <summary>
        /// 分割入库
        /// </summary>
        public InvMoveEditDTO SplitMoveData(bool isSaveNew = false)
        {
            var trans = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                CheckExist();
                // A split that saves a new order is allowed only from PartConfirmed. A plain split
                // also accepts New, PartAllocated and Allocated.
                if (isSaveNew) CheckOrderStatus(new int[] { InvMoveStatus.PartConfirmed });
                else CheckOrderStatus(new int[] { InvMoveStatus.New, InvMoveStatus.PartAllocated, InvMoveStatus.Allocated, InvMoveStatus.PartConfirmed });
                var invTransRecord = _unity.Resolve<InvTransRecord>();

                // The new header is a copy of the current order with an empty MOVE_ID, New status,
                // zeroed totals and cleared assign, confirm and creation audit fields.
                var moveDto = WmsAutoMapper.Mapper.Map<inv_move, InvMoveEditDTO>(_order);
                moveDto.MOVE_ID = string.Empty;
                moveDto.MOVE_DATE = DateTime.Now;
                moveDto.MOVE_STATUS_SC = InvMoveStatus.New;
                moveDto.TOTAL_MOVE_QTY = 0;
                moveDto.TOTAL_CONFIRM_QTY = 0;
                moveDto.TOTAL_GROSS_WGT = decimal.Zero;
                moveDto.TOTAL_NET_WGT = decimal.Zero;
                moveDto.TOTAL_VOLUME = decimal.Zero;
                moveDto.MOVE_ASSIGN_BY = null;
                moveDto.MOVE_ASSIGN_DATE = null;
                moveDto.MOVE_CONFIRM_BY = null;
                moveDto.MOVE_CONFIRM_DATE = null;
                moveDto.CREATED_BY = null;
                moveDto.CREATED_DATE = null;

                //取出未分配的的货主商品
                var moveDetailDtos = new List<InvMoveDetailEditDTO>();
                // Lines still in New status move entirely to the new order. They are copied, then
                // deleted and removed from Details.
                var unAllDetails = Details.Where(w => w.MOVE_STATUS_SC == InvMoveStatus.New).ToList();
                moveDetailDtos.AddRange(WmsAutoMapper.Mapper.Map<List<inv_move_detail>, List<InvMoveDetailEditDTO>>(unAllDetails));
                unAllDetails.ForEach(f => { _repo.Delete(f); });
                Details.RemoveAll(unAllDetails);
                //主表修改Detail分配数据
                foreach (var item in _repo.GetByQuery<inv_move_pick_detail>(q => q.MOVE_ID == _order.MOVE_ID && q.MOVE_STATUS_SC < InvMoveStatus.Confirmed).GroupBy(g => g.LINE_ID).ToList())
                {
                    // First throws if a pick detail references a line that is no longer in
                    // Details.
                    var detailModel = Details.First(f => f.LINE_ID == item.Key);
                    var detail = WmsAutoMapper.Mapper.Map<inv_move_detail, InvMoveDetailEditDTO>(detailModel);
                    detail.CREATED_BY = null;
                    detail.CREATED_DATE = null;
                    detail.MOVE_ALLOCATED_QTY = 0;
                    detail.MOVE_CONFIRM_QTY = 0;
                    detail.MOVE_QTY = CommonMethod.GetDecReduce(detailModel.MOVE_QTY, detailModel.MOVE_CONFIRM_QTY);
                    detail.MOVE_STATUS_SC = InvMoveStatus.New;
                    moveDetailDtos.Add(detail);
                    // A line that was both allocated and partly confirmed stays, reduced to its
                    // confirmed quantity (10 with 4 confirmed becomes 4, allocated 0), and its
                    // status is recomputed. Otherwise the line is deleted.
                    if (detailModel.MOVE_ALLOCATED_QTY > 0 && detailModel.MOVE_CONFIRM_QTY > 0)
                    {
                        detailModel.MOVE_ALLOCATED_QTY = 0;
                        detailModel.MOVE_QTY = detailModel.MOVE_CONFIRM_QTY;
                        detailModel.MOVE_STATUS_SC = _invcommonMethod.GetInvMoveDetailStatus(detailModel.MOVE_ID, detailModel.LINE_ID.ToString(), _unity, detailModel);
                        CommonMethod.AutoFillModelData(item, _unity, true);
                        _repo.Update(detailModel);
                    }
                    else
                    {
                        Details.Remove(detailModel);
                        _repo.Delete(detailModel);
                    }
                    foreach (var pickDetail in item)
                    {
                        // Each open pick releases its allocation by posting a negative quantity (0
                        // − MOVE_QTY) as a MoveAllocate operation, with the inventory check turned
                        // off. The pick row is then deleted.
                        invTransRecord.ExecuteSpInventory(_unitofWork, pickDetail, objtype: "inv_move_pick_detail", ischeckinv: "N", operationtype: InvOperationType.MoveAllocate,
                             pqty: CommonMethod.GetDecReduce(0M, pickDetail.MOVE_QTY));
                        _repo.Delete(pickDetail);
                    }
                }
                // If no lines remain, the order is set back to New and deleted. Otherwise its
                // totals and status are recomputed from the remaining lines.
                if (!Details.Any())
                {
                    _order.MOVE_STATUS_SC = InvMoveStatus.New; Delete();
                }
                else
                {
                    _order.TOTAL_MOVE_QTY = Details.Sum(s => s.MOVE_QTY);
                    _order.TOTAL_CONFIRM_QTY = Details.Sum(s => s.MOVE_CONFIRM_QTY);
                    _order.MOVE_STATUS_SC = _invcommonMethod.GetInvMoveStatus(_order.MOVE_ID, _unity, Details);
                    _repo.Update(_order);
                }
                // Committing the unit of work writes the changes inside the still-open
                // transaction, which is only committed after the optional new order is created.
                _unitofWork.Commit();

                if (isSaveNew)
                {
                    // The new order is built by a fresh service on the same container, within the
                    // same transaction. Its lines take the new MOVE_ID and the header's owners,
                    // and LINE_ID is reset to 0.
                    var newService = new InvMoveService(_unity);
                    newService.SetData(moveDto, true);
                    moveDetailDtos.ForEach(f => { f.MOVE_ID = moveDto.MOVE_ID; f.OWNER_ID = moveDto.OWNER_ID; f.SKU_OWNER_ID = moveDto.SKU_OWNER_ID; f.LINE_ID = 0; });
                    newService.AddDetails(moveDetailDtos);
                }
                trans.Commit();
                // The header DTO is returned whether or not a new order was saved.
                return moveDto;
            }
            catch (Exception ex)
            {
                try
                {
                    _unitofWork.Reset();
                    trans.Rollback();
                }
                catch (Exception exro) { LogEx.LogDebug(exro.Message); }
                throw ex;
            }
            finally
            {
                trans.Dispose();
            }
        }
        #endregion
    }
}
