/*
 * Lets stock already picked for one customer in a wave be borrowed for another customer, and
 * records the quantities moved off the source pick rows. WavePickBorrow finds pick rows that can
 * still be borrowed for the same wave, SKU and lot attributes, then spreads the requested quantity
 * over them in order. SplitPickDatas reduces each source pick detail and its order line and order
 * header, and posts the matching inventory reversals. BorrowPick receives the split rows together
 * with the target customer's open stockup lines, all inside one transaction, and the wave status
 * is refreshed afterwards on a background task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.DA;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.Framework;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Model.Migrations;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Query.RECEIVE;
using Quantum.FrameWorkCore.WebUI;
using StackExchange.Redis;
using SCM.Infrastructure.Redis;
using Quantum.FrameWorkCore.Validation;
using Quantum.Application.RequestInputDTO;
using SCM.WMS7.DTO.Validator;
using SCM.SeqGeneratorManage.Service;
using SCM.WMS7.Service.CrossBorder;
using SCM.Contract.Configration;
using SCM.WMS7.DTO.Query.MIVETRO;
using SCM.Contract.Cloud.Dtos;
using SCM.Contract.Configration.ConfigrationDtos;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
    {
        /// <summary>
        /// Resolves InvTransRecord in SplitPickDatas and is passed to SaveCancelPickInvTrans.
        /// </summary>
        IWmsWorkContext _unity;
        CrudRepositoryBase _repo;
        UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Warehouse settings used to build the child container that the background wave-status
        /// task runs in.
        /// </summary>
        WHConfigQueryDTO _whModel;

        /// <summary>
        /// 借用拣货库存
        /// </summary>
        /// <param name="data"></param>
        public void WavePickBorrow(MIVETROWavePickBorrowDTO data)
        {
            //检查
            CheckWavePickBorrow(data);

            // Lot attributes match when they are equal or both empty, so a null value and an empty
            // string count as the same lot. Only rows flagged "Y" in PICK_UDF5 are borrow
            // candidates.
            var waveBorrowDetailList = _repo.GetByQuery<v_shipping_pick_list>(q => q.WAVE_ID == data.WAVE_ID
               && q.SKU_ID == data.SKU_ID && q.PICK_UDF5 == "Y" && q.CUSTOMER_ID == data.CUSTOMER_ID, true, true).Where(w => (w.LOT_ATTR01 == data.LOT_ATTR01 || (string.IsNullOrEmpty(w.LOT_ATTR01) && string.IsNullOrEmpty(data.LOT_ATTR01)))
                    && (w.LOT_ATTR02 == data.LOT_ATTR02 || (string.IsNullOrEmpty(w.LOT_ATTR02) && string.IsNullOrEmpty(data.LOT_ATTR02)))).ToList();

            if (!waveBorrowDetailList.Any())
            {
                throw new BusinessException(C.R("拣货信息不存在"));
            }

            decimal useTemp = -1, shPickTemp = -1;
            // A row's borrowable amount is PICK_UDF1 minus PICK_UDF2. A text value that does not
            // parse, or that is negative, counts as 0. Only rows with a positive remainder are
            // kept.
            var stockBorrowPickList = waveBorrowDetailList.Where(w => (decimal.TryParse(w.PICK_UDF1, out useTemp) && useTemp > -1 ? useTemp : 0) - (decimal.TryParse(w.PICK_UDF2, out shPickTemp) && shPickTemp > -1 ? shPickTemp : 0) > 0).ToList();


            //可借用数量
            decimal canUseQty = data.BORROW_QTY;
            // Total borrowable across the kept rows, with each row computed the same way as in the
            // filter.
            var pickQty = stockBorrowPickList.Sum(s => (decimal.TryParse(s.PICK_UDF1, out useTemp) && useTemp > -1 ? useTemp : 0) - (decimal.TryParse(s.PICK_UDF2, out shPickTemp) && shPickTemp > -1 ? shPickTemp : 0));

            if (canUseQty > pickQty)
            {
                throw new BusinessException(C.R("借用数量不能大于可借用数量"));
            }

            //实际拣货
            var actSetPickQty = new List<v_shipping_pick_list>();
            // Greedy split in row order. Example: borrow 7 from rows of 5 and 4. The first row is
            // fully taken (picked 5, allocated 0), leaving 2. The second row gives 2 picked and
            // keeps 2 allocated, then the loop stops. A borrow of 0 goes to the else branch on the
            // first row: picked 0, the whole row stays allocated.
            foreach (var up in stockBorrowPickList)
            {
                var curPickQty = (decimal.TryParse(up.PICK_UDF1, out useTemp) && useTemp > -1 ? useTemp : 0) - (decimal.TryParse(up.PICK_UDF2, out shPickTemp) && shPickTemp > -1 ? shPickTemp : 0); //当前拣货数量（可用数量-已拣货量）
                if (canUseQty >= curPickQty) //第N-1次
                {
                    // An ALLOCATED_QTY of 0 tells SplitPickDatas that the row was fully borrowed,
                    // so it clears the row's borrow flag.
                    up.ALLOCATED_QTY = 0; //实际配货数量
                    up.PICKED_QTY = curPickQty; //实际拣货
                    actSetPickQty.Add(up);
                    canUseQty = CommonMethod.GetDecReduce(new decimal?[] { canUseQty, curPickQty });
                }
                else //第N次
                {
                    up.ALLOCATED_QTY = CommonMethod.GetDecReduce(new decimal?[] { curPickQty, canUseQty });//实际配货数量
                    up.PICKED_QTY = canUseQty; //实际拣货数量
                    actSetPickQty.Add(up);
                    canUseQty = 0;
                }

                if (canUseQty == 0)
                {
                    break;
                }
            }

            // Splitting, the stockup query and BorrowPick share this transaction, so a failure in
            // any of them rolls back the whole borrow.
            var tran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                var stockupSplitPickData = SplitPickDatas(actSetPickQty);

                //缺货量
                var stockExceData = _repo.GetByQuery<shipping_stockup_detail>(q => q.WAVE_ID == data.WAVE_ID
                    && q.SKU_ID == data.SKU_ID && q.CUSTOMER_ID == data.TO_CUSTOMER_ID && q.STOCKUP_STATUS_SC < 30, true, true).Where(w => (w.LOT_ATTR01 == data.LOT_ATTR01 || (string.IsNullOrEmpty(w.LOT_ATTR01) && string.IsNullOrEmpty(data.LOT_ATTR01)))
                    && (w.LOT_ATTR02 == data.LOT_ATTR02 || (string.IsNullOrEmpty(w.LOT_ATTR02) && string.IsNullOrEmpty(data.LOT_ATTR02)))).ToList();

                BorrowPick(stockupSplitPickData, stockExceData);

                tran.Commit();

                // The wave status is refreshed only after commit, in its own child scope and work
                // context. Its errors are only logged, so they never undo a borrow that has
                // already been committed.
                TaskContext task = new TaskContext();
                ScopedTask scopedTask = new ScopedTask(() =>
                {
                    task.SetTaskContext();
                    using (var scope = UnityTool.GetCreateChildContainer(_whModel))
                    {
                        try
                        {
                            UpdateWaveStatus(null, data.WAVE_ID, null, scope.WorkContext as IWmsWorkContext, true);
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogDebug(ex.Message);
                        }
                    }

                });
                scopedTask.Start();
            }
            catch (Exception ex)
            {
                // Rollback failures are logged separately so that the original exception is still
                // rethrown.
                LogEx.LogInfo("StockupPick:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex, false));
                try
                {
                    tran.Rollback();
                }
                catch (Exception exi)
                {
                    LogEx.LogDebug(exi.Message);
                }
                throw ex;
            }
            finally
            {
                if (tran != null)
                {
                    tran.Dispose();
                }
            }

        }

        /// <summary>
        /// Receives the rows chosen by WavePickBorrow, whose PICKED_QTY holds the borrowed amount.
        /// Returns copies of those rows for BorrowPick and updates the stored pick details and
        /// orders in place.
        /// </summary>
        private List<v_shipping_pick_list> SplitPickDatas(List<v_shipping_pick_list> datas)
        {
            var invTransRecord = _unity.Resolve<InvTransRecord>();
            List<v_shipping_pick_list> splitDatas = new List<v_shipping_pick_list>();
            List<shipping_pick_detail> splitPcikDetailDatas = new List<shipping_pick_detail>();
            var pickIds = datas.Select(s => s.PICK_ID).ToList();
            //预拣货明细
            var pickDetailList = _repo.GetByQuery<shipping_pick_detail>(q => pickIds.Contains(q.PICK_ID), true, false);
            //订单信息
            var orderIds = pickDetailList.Select(s => s.SHIPPING_ORDER_ID).ToList();
            var detailList = _repo.GetByQuery<shipping_order_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true, false);
            var masterList = _repo.GetByQuery<shipping_order>(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true, false);

            decimal shPickTemp = -1;
            foreach (var item in pickDetailList)
            {
                // The pick details were loaded by these same PICK_IDs, so a matching borrow row is
                // expected for each one.
                var pickDetail = datas.First(f => f.PICK_ID == item.PICK_ID);
                var mapMasterData = WmsAutoMapper.Mapper.Map<v_shipping_pick_list, v_shipping_pick_list>(pickDetail);
                splitDatas.Add(mapMasterData);//记录原始库存信息
                // The copy keeps the borrowed amount as its PICKED_QTY before the item itself is
                // reduced, and the inventory reversal below uses that amount.
                var mapPickData = WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(item);
                mapPickData.PICKED_QTY = pickDetail.PICKED_QTY;
                splitPcikDetailDatas.Add(mapPickData);//记录原始库存信息
                //预拣货计算数量与插入分开，要保证GetDecReduce含义
                item.PICKED_QTY = CommonMethod.GetDecReduce(new decimal?[] { item.PICKED_QTY, pickDetail.PICKED_QTY });

                #region 部分拣货量叠加
                // PICK_UDF2 adds up every amount borrowed from this row, which lowers the
                // borrowable remainder in later calls.
                item.PICK_UDF2 = (CommonMethod.GetDecPlus(new decimal?[] { (decimal.TryParse(item.PICK_UDF2, out shPickTemp) && shPickTemp > -1 ? shPickTemp : 0), pickDetail.PICKED_QTY }).ToString());
                if (pickDetail.ALLOCATED_QTY == 0)
                {
                    // A fully borrowed row loses its "Y" flag and is no longer picked up by the
                    // WavePickBorrow query.
                    item.PICK_UDF5 = null;
                }
                #endregion

                // A pick detail whose picked quantity drops to zero or below is deleted instead of
                // being updated.
                if (item.PICKED_QTY > 0)
                {
                    _repo.Update(item);
                }
                else
                {
                    _repo.Delete<shipping_pick_detail>(d => d.PICK_ID == item.PICK_ID);
                }
                var updateShippingOrderDatail = detailList.First(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.LINE_ID == item.ORDER_LINE_ID);
                if (updateShippingOrderDatail != null)
                {
                    // The order line and the order header totals are lowered by the same borrowed
                    // amount, keeping them consistent with the pick detail.
                    updateShippingOrderDatail.PICKED_QTY = CommonMethod.GetDecReduce(new decimal?[] { updateShippingOrderDatail.PICKED_QTY, pickDetail.PICKED_QTY });
                    _repo.Update(updateShippingOrderDatail);
                }
                var updateShippingOrderMaster = masterList.First(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                if (updateShippingOrderMaster != null)
                {
                    updateShippingOrderMaster.TOTAL_PICKED_QTY = CommonMethod.GetDecReduce(new decimal?[] { updateShippingOrderMaster.TOTAL_PICKED_QTY, pickDetail.PICKED_QTY });
                    _repo.Update(updateShippingOrderMaster);
                }
            }
            foreach (var item in splitPcikDetailDatas)
            {
                // Posts the negative of the borrowed amount for the pick, records a cancel-pick
                // transaction, then posts the same negative amount for the allocation.
                invTransRecord.ExecuteSpInventory(_unitofWork, item, "shipping_pick_detail", "N", InvOperationType.Pick, CommonMethod.GetDecReduce(new decimal?[]
                {
                    0,
                    item.PICKED_QTY
                }));

                invTransRecord.SaveCancelPickInvTrans(_unity, _unitofWork, item, item.PICKED_QTY.GetValueOrDefault());

                invTransRecord.ExecuteSpInventory(_unitofWork, item, "shipping_pick_detail", "N", InvOperationType.Allocate, CommonMethod.GetDecReduce(new decimal?[] { 0, item.PICKED_QTY }));
            }

            // Saves the pick, order and inventory changes before BorrowPick runs on the returned
            // rows.
            _unitofWork.Commit(true);
            return splitDatas;
        }
    }
}
