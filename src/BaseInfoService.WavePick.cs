/*
 * Handles three steps of shipping wave picking. It marks a batch of pick details as cross-dock
 * picked, first moving their stock to a new LPN when needed, all inside one database transaction.
 * It records pick progress per detail and per wave in user-defined fields. It also orders stockup
 * details by how far their picking has gone. Both pick methods load shipping_pick_detail rows
 * through a resolved CrudRepositoryBase and write a status string into PICK_UDF1. WaveFinishPick
 * then reads PICK_UDF1 across every order of the wave to set the wave's status.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.Inv;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IService.IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 出货单XD拣货
        /// </summary>
        /// <param name="pickInfo"></param>
        public void ShippingWaveXDPick(ShippingWavePickDetailSummaryDTO pickInfo)
        {
            // Change auto-detection stays off while the details are read and updated, and it is
            // turned back on in the finally block.
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            InvMoveProcessor invMoveProcessor = null;
            CrudRepositoryBase crud = unity.Resolve<CrudRepositoryBase>();
            //拣货明细
            List<shipping_pick_detail> pickList = crud.GetByQuery<shipping_pick_detail>(n => pickInfo.PICK_ID_LIST.Contains(n.PICK_ID));
            // A detail whose PICK_UDF1 is already "Y" makes the whole batch fail before anything
            // is moved or changed.
            shipping_pick_detail xdOrder = pickList.FirstOrDefault(n => n.PICK_UDF1 == "Y");
            if (xdOrder != null)
            {
                throw new BusinessException(string.Format(C.R("WebApiService_000258"), xdOrder.SHIPPING_ORDER_ID, xdOrder.PICK_ID));
            }
            // A move is prepared only when the DTO's available total exceeds its allocated total.
            // For example, available 10 and allocated 6 prepares a move, while 6 and 6 only sets
            // the flags.
            if (pickInfo.TOTAL_AVAILABLE_QTY > pickInfo.TOTAL_ALLOCATED_QTY)
            {
                //第一部移库
                if (string.IsNullOrEmpty(pickInfo.TO_LPN_ID))
                {
                    throw new BusinessException(C.R("WebApiService_000259"));
                }
                // A null ALLOCATED_QTY counts as 0. Details with 4 and null against a DTO total of
                // 5 give a sum of 4, so the call throws with the pick IDs and 4.
                decimal pickTotalQty = pickList.Sum(n => n.ALLOCATED_QTY ?? 0);
                if (pickInfo.TOTAL_ALLOCATED_QTY != pickTotalQty)
                {
                    throw new BusinessException(string.Format(C.R("WebApiService_000260"),
                        string.Join(",",pickInfo.PICK_ID_LIST), pickTotalQty));
                }
                invMoveProcessor = unity.Resolve<InvMoveProcessor>();
                // Owner and SKU come from the first detail only, while the lots are collected from
                // all details. The source and target use the same LOC, so only the LPN changes.
                xdOrder = pickList.First();
                invMoveProcessor.Init(new SCM.WMS7.DTO.Api.InvMoveDetailDTO
                {
                    ownerid = xdOrder.OWNER_ID,
                    skuid = xdOrder.SKU_ID,
                    fromloc = pickInfo.LOC,
                    fromlpnid = pickInfo.LPN_ID,
                    tolpnid = pickInfo.TO_LPN_ID,
                    toloc = pickInfo.LOC,
                    lots = pickList.Select(n => n.LOT).Distinct().ToList(),
                    moveAll = true
                });

            }
            // The transaction opens only after every validation has passed, so a rejected request
            // never starts one.
            var getTransaction = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                if (invMoveProcessor != null)
                {
                    // The stock moves before any detail is flagged, so both changes share this
                    // transaction.
                    invMoveProcessor.Move();
                }
                foreach (var pickItme in pickList)
                {
                    pickItme.PICK_UDF1 = "Y";
                    CommonMethod.AutoFillModelData(pickItme, unity);
                    crud.Update(pickItme);
                }
                // SendMessage runs after the unit of work commits but before the transaction
                // commits. An exception from it reaches the catch and rolls the transaction back.
                _unitofWork.Commit(true);
                if (invMoveProcessor != null)
                {
                    invMoveProcessor.SendMessage();
                }
                getTransaction.Commit();
            }
            catch (Exception ex)
            {
                getTransaction.Rollback();
                throw ex;
            }
            finally
            {
                _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
            }
        }
        /// <summary>
        /// 波次完成拣货
        /// </summary>
        /// <param name="pickIds"></param>
        /// <param name="waveId"></param>
        public void WaveFinishPick(List<string> pickIds, string waveId)
        {
            var crud = unity.Resolve<CrudRepositoryBase>();
            //uow目前不支持远程事务，明细和主表共用uow，导致明细未关闭的datareader未关闭导致下一步主表高效更新会话未清理报错
            var q = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var pickList = crud.GetByQuery<shipping_pick_detail>(s => pickIds.Contains(s.PICK_ID));
            // An empty result throws, listing every requested pick ID.
            if (pickList == null || !pickList.Any())
            {
                throw new BusinessException(string.Format(C.R("WebApiService_000261"), string.Join(", ", pickIds)));
            }
            var wv = crud.GetByID<wave>(waveId);
            if (wv == null)
            {
                throw new BusinessException(string.Format(C.R("WebApiService_000262,"), waveId));
            }
            var waveDetailList = crud.GetByQuery<wave_detail>(w => w.WAVE_ID == waveId);
            if (waveDetailList == null || !waveDetailList.Any())
            {
                throw new BusinessException(string.Format(C.R("WebApiService_000263,"), waveId));
            }
            // Only Picked, New and PartPicked are mapped to a status text. A detail in any other
            // status keeps its PICK_UDF1 value but is still updated.
            foreach (var pickDetail in pickList)
            {
				if (pickDetail.ORDER_STATUS_SC == OrderStatus.Picked)
				{
                    pickDetail.PICK_UDF1 = C.R("WebApiService_000264");
				}
				if (pickDetail.ORDER_STATUS_SC == OrderStatus.New)
				{
                    pickDetail.PICK_UDF1 = C.R("WebApiService_000265");
                }
                if (pickDetail.ORDER_STATUS_SC == OrderStatus.PartPicked)
                {
                    pickDetail.PICK_UDF1 = C.R("WebApiService_000266");
                }
                crud.Update(pickDetail);
            }
            // The detail updates are committed through q before the wave-level check reads pick
            // details again.
            q.Commit();
            var orderIds = waveDetailList.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            // The check covers every pick detail of every order in the wave, not just pickIds. One
            // empty PICK_UDF1 anywhere marks the wave as not fully picked, and a query that finds
            // no rows counts as complete.
            var allPickOrder = crud.GetByQuery<shipping_pick_detail>(s => orderIds.Contains(s.SHIPPING_ORDER_ID)).All(s => !string.IsNullOrEmpty(s.PICK_UDF1));
            if (allPickOrder)
            {
                wv.WAVE_UDF1 = C.R("BaseInfoService_000290");
            }
            else
            {
                wv.WAVE_UDF1 = C.R("BaseInfoService_000291");
            }
            // The wave status is written and committed separately from the details, so the two
            // commits are not atomic together.
            crud.Update(wv);
            q.Commit();

        }
        /// <summary>
        /// 出货备货明细排序
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public List<ShippingStockupDetailSkuDTO> SortStockupDetailsByPick(List<ShippingStockupDetailSkuDTO> data)
        {
            // An empty input is returned as the same list instance.
            if (data.Count>0)
            {
                List<ShippingStockupDetailSkuDTO> retList = new List<ShippingStockupDetailSkuDTO>();
                //未开始拣货
                List<ShippingStockupDetailSkuDTO> p1 = data.Where(s => s.PICKED_QTY.GetValueOrDefault() == 0).ToList();
                if (p1!=null && p1.Count>0)
                {
                    // Each group is sorted by STOCKUP_QTY divided by PACK_QTY in descending order,
                    // then by LOC. For example, 24/12 = 2 sorts ahead of 10/10 = 1.
                    p1 = p1.OrderByDescending(n => n.STOCKUP_QTY.GetValueOrDefault() / n.PACK_QTY).ThenBy(n => n.LOC).ToList();
                    retList.AddRange(p1);
                }
                //已拣货未完成
                List<ShippingStockupDetailSkuDTO> p2 = data.Where(
                    n => n.PICKED_QTY.GetValueOrDefault() > 0 
                    && n.PICKED_QTY.GetValueOrDefault()< n.STOCKUP_QTY.GetValueOrDefault()).ToList();
                // The second group holds rows that are started but not finished, where PICKED_QTY
                // is above 0 and below STOCKUP_QTY.
                if (p2 != null && p2.Count > 0)
                {
                    p2 = p2.OrderByDescending(n => n.STOCKUP_QTY.GetValueOrDefault() / n.PACK_QTY).ThenBy(n => n.LOC).ToList();
                    retList.AddRange(p2);
                }
                //已拣完完成
                List<ShippingStockupDetailSkuDTO> p3 = data.Where(n => n.PICKED_QTY.GetValueOrDefault() > 0 && n.PICKED_QTY.GetValueOrDefault() >= n.STOCKUP_QTY.GetValueOrDefault()).ToList();
                // The third group holds finished rows, where PICKED_QTY is above 0 and at least
                // STOCKUP_QTY. A negative PICKED_QTY matches none of the three groups and is left
                // out of the result.
                if (p3 != null && p3.Count > 0)
                {
                    p3 = p3.OrderByDescending(n => n.STOCKUP_QTY.GetValueOrDefault() / n.PACK_QTY).ThenBy(n => n.LOC).ToList();
                    retList.AddRange(p3);
                }
                // The result lists not-started, then in-progress, then finished rows, and it is a
                // new list rather than the input.
                return retList.ToList();
            }
            return data;
        }
    }
}
