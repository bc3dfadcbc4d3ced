/*
 * Applies batch edits from DTO lists to stored warehouse records (transfer orders, move orders,
 * inventory transfers, shipping and receipt orders with their user-defined rows, and holds) and
 * recomputes roll-container and location-converge state for waves. Each batch Update method
 * follows the same path. It rejects an empty list, opens a transaction on the unit of work's data
 * context and loads the stored rows whose ids appear in the DTOs. It then merges each matching DTO
 * into its row, saves through the unit of work and commits the transaction, rolling back and
 * rethrowing on failure. UpdateContarner and UpdateLocConverge instead work through a repository
 * passed in by the caller and neither save nor commit themselves. CheckShippingDetail only checks
 * that every DTO carries a history id.
 */
using Autofac;
using Autofac.Core;
using AutoMapper;
using Dapper;
using Microsoft.AspNetCore.Http;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService.EDI.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Input;
using SCM.WMS7.DTO.Output;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Billing;
using SCM.WMS7.Service.CustomsDeclaration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, SCM.WMS7.Service.IService.IMLILYService
    {
        /// <summary>
        /// Recomputes a wave's roll-container binding status and releases containers whose bound
        /// orders have all shipped, writing only through the given repository.
        /// </summary>
        public void UpdateContarner(wave waveModel, Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo)
        {
            // A wave with a null or empty container code string is left untouched.
            if (!string.IsNullOrEmpty(waveModel.ROLL_CONTAINER_CODE))
            {
                // Only waves whose status string equals PartShipped or Shipped are processed; any
                // other status returns without changes.
                if (waveModel.WAVE_STATUS_SC == WaveStatus.PartShipped.ToString() || waveModel.WAVE_STATUS_SC == WaveStatus.Shipped.ToString())
                {
                    // Codes are comma separated, and RemoveEmptyEntries drops blanks, so "C1,,C2,"
                    // yields C1 and C2.
                    var rollcontainerids = waveModel.ROLL_CONTAINER_CODE.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
                    var rollcontaners = _repo.GetByQuery<container>(q => rollcontainerids.Contains(q.CONTAINER_ID), true, false);
                    var planorders = _repo.GetByQuery<shipping_order>(q => waveModel.WAVE_ID == q.WAVE_ID, true, false);
                    var idsList = planorders.Select(n => n.SHIPPING_ORDER_ID);
                    // User-defined rows are fetched for every shipping order of the wave. SO_UDF18
                    // is compared with container ids below, and SO_UDF20 must also be filled for a
                    // row to count as bound.
                    var udfOrders = _repo.GetByQuery<shipping_udf>(q => idsList.Contains(q.SHIPPING_ORDER_ID), true, false);
                    var wavedetaillist = _repo.GetByQuery<wave_detail>(q => q.WAVE_ID == waveModel.WAVE_ID, true, false).ToList();
                    // Binding status depends on how many rows have both fields filled, compared
                    // with the wave's detail line count. With 4 detail lines, 4 bound rows give
                    // 30, any other nonzero count such as 2 gives 20, and 0 gives 10.
                    var plansku = udfOrders.Where(w => !string.IsNullOrEmpty(w.SO_UDF20) && !string.IsNullOrEmpty(w.SO_UDF18)).ToList();
                    if (plansku.Any())
                    {
                        if (plansku.Count == wavedetaillist.Count)
                        { waveModel.ROLL_CONTAINER_BINDING_STATUS = 30; }
                        else
                        { waveModel.ROLL_CONTAINER_BINDING_STATUS = 20; }
                    }
                    else
                    {
                        waveModel.ROLL_CONTAINER_BINDING_STATUS = 10;
                    }
                    // The wave is passed to Update even when its binding status did not change.
                    _repo.Update(waveModel);
                    foreach (var item in rollcontaners)
                    {
                        // Orders bound to this container are those whose SO_UDF18 equals the
                        // container id and whose SO_UDF20 is filled.
                        var rollorderids = udfOrders.Where(w => !string.IsNullOrEmpty(w.SO_UDF20) && item.CONTAINER_ID == w.SO_UDF18).Select(s => s.SHIPPING_ORDER_ID).ToList();
                        if (rollorderids.Any())
                        {
                            // The order rows are taken from the list loaded by wave, so only
                            // orders of this wave are considered.
                            var rolorders = planorders.Where(w => rollorderids.Contains(w.SHIPPING_ORDER_ID)).ToList();
                            if (rolorders.Any())
                            {
                                var ordstatuslist = rolorders.Select(s => s.ORDER_STATUS_SC).Distinct().ToList();
                                // The load status moves from "20" to "10" only when every bound
                                // order has the single status Shipped. A mix of Shipped with any
                                // other status keeps it, and a container in any other load status
                                // is not touched.
                                if (ordstatuslist.Count == 1 && ordstatuslist.First() == OrderStatus.Shipped && item.CONTAINER_LOAD_STATUS_SC == "20")
                                {
                                    item.CONTAINER_LOAD_STATUS_SC = "10";
                                    _repo.Update(item);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 计算库位汇流
        /// </summary>
        /// <param name="locConverge"></param>
        public void UpdateLocConverge(string locConverge, Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo)
        {
            // A null or empty code returns at once without touching any location.
            if (string.IsNullOrEmpty(locConverge))
            {
                return;
            }
            var waveList = _repo.GetByQuery<wave>(n => n.LOC_CONVERGE == locConverge, true, false);
            // The location is released when no wave uses it or when none of its waves is still
            // active. Active here means a TOTAL_SHIPPED_QTY of zero or less and a status that is
            // neither Cancelled nor Closed. For example, waves that are one Closed and one with 5
            // shipped free it, while a single unshipped open wave keeps it.
            if (waveList == null || waveList.Count == 0 || !waveList.Any(n => n.TOTAL_SHIPPED_QTY <= 0 && n.WAVE_STATUS_SC != OrderOptionStep.Cancelled.ToString() && n.WAVE_STATUS_SC != OrderOptionStep.Closed.ToString()))//如果没有数据就释放
            {
                // The converge record is read by its code and set to Free, and the change goes to
                // the repository without a commit here.
                var loc = _repo.GetByID<location_converge>(locConverge);
                loc.LOC_CONVERGE_STATUS = LocConvergeStatus.Free;
                AutoFillModelData(loc);
                _repo.Update(loc);
            }
        }
        /// <summary>
        /// 更新调拨单数据
        /// </summary>
        /// <param name="datas"></param>
        /// <exception cref="BusinessException"></exception>
        public void UpdateInvOtransferDatas(List<InvOtransferEditDTO> datas)
        {
            // An empty list is rejected before any transaction is opened.
            if (!datas.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000188"));
            }

            // The transaction spans the load, the updates and the unit-of-work save, so they
            // succeed or fail together.
            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // Duplicate ids are removed so the query lists each id once.
                    var ids = datas.Select(d => d.OTRANSFER_ID).Distinct().ToList();

                    //查询需要更新的数据
                    var items = _repo.GetByQuery<inv_otransfer>(i => ids.Contains(i.OTRANSFER_ID), true, false);
                    // The loop runs over the stored rows found, so DTO ids with no stored row are
                    // skipped without error.
                    foreach (var item in items)
                    {
                        // If two DTOs share an id, only the first is applied and the later ones
                        // are ignored.
                        var data = datas.FirstOrDefault(d => d.OTRANSFER_ID == item.OTRANSFER_ID);
                        if (data != null)
                        {
                            // Extend receives InvOtransFileds as its fields argument, and the same
                            // list is used for every row in the batch.
                            item.Extend(data, fields: InvOtransFileds.ToArray());
                            AutoFillModelData(item);
                            _repo.Update(item);
                        }
                    }

                    // The unit of work saves while the transaction is still open, and only then is
                    // the transaction committed, so the save falls inside it.
                    _unitofWork.Commit(true);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        // A rollback error is only logged at debug level, so the exception
                        // rethrown is the one that caused the failure.
                        tran.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    throw ex;
                }
            }
        }
        /// <summary>
        /// 更新移位单数据
        /// </summary>
        /// <param name="datas"></param>
        /// <exception cref="BusinessException"></exception>
        public void UpdateInvMoveDatas(List<InvMoveEditDTO> datas)
        {
            // Uses the same flow as the transfer-order update, keyed by MOVE_ID and passing
            // invMoveFileds to Extend.
            if (!datas.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000188"));
            }

            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    var ids = datas.Select(d => d.MOVE_ID).Distinct().ToList();

                    //查询需要更新的数据
                    var items = _repo.GetByQuery<inv_move>(i => ids.Contains(i.MOVE_ID), true, false);
                    foreach (var item in items)
                    {
                        // Duplicate MOVE_ID entries resolve to the first DTO, and ids with no
                        // stored row are skipped.
                        var data = datas.FirstOrDefault(d => d.MOVE_ID == item.MOVE_ID);
                        if (data != null)
                        {
                            item.Extend(data, fields: invMoveFileds.ToArray());
                            AutoFillModelData(item);
                            _repo.Update(item);
                        }
                    }

                    // Saving before committing keeps the saved changes inside the transaction.
                    _unitofWork.Commit(true);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        tran.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex2.Message);
                    }
                    throw ex;
                }
            }
        }
        /// <summary>
        /// 更新库存转移单
        /// </summary>
        /// <param name="datas"></param>
        /// <exception cref="BusinessException"></exception>
        public void UpdateInvTransferDatas(List<InvTransferEditDTO> datas)
        {
            // Uses the same flow again, keyed by TRANSFER_ID and passing InvTransferFileds to
            // Extend.
            if (!datas.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000188"));
            }

            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    var ids = datas.Select(d => d.TRANSFER_ID).Distinct().ToList();

                    //查询需要更新的数据
                    var items = _repo.GetByQuery<inv_transfer>(i => ids.Contains(i.TRANSFER_ID), true, false);
                    foreach (var item in items)
                    {
                        // Only the first DTO for each TRANSFER_ID is applied.
                        var data = datas.FirstOrDefault(d => d.TRANSFER_ID == item.TRANSFER_ID);
                        if (data != null)
                        {
                            item.Extend(data, fields: InvTransferFileds.ToArray());
                            AutoFillModelData(item);
                            _repo.Update(item);
                        }
                    }

                    _unitofWork.Commit(true);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        tran.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    throw ex;
                }
            }
        }
        /// <summary>
        /// 更新出库单
        /// </summary>
        /// <param name="datas"></param>
        /// <exception cref="BusinessException"></exception>
        public void UpdateShippingOrder(List<ShippingOrderEditDTO> datas)
        {
            // Unlike the three inventory updates, the message here is passed as text rather than
            // as a message key.
            if (!datas.Any())
            {
                throw new BusinessException(C.R("传入的更新参数不能为空"));
            }

            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    var ids = datas.Select(d => d.SHIPPING_ORDER_ID).Distinct().ToList();

                    //查询需要更新的数据
                    var items = _repo.GetByQuery<shipping_order>(i => ids.Contains(i.SHIPPING_ORDER_ID), true, false);
                    // User-defined rows are loaded for the same ids, so each order and its udf row
                    // change in one transaction.
                    var udfs = _repo.GetByQuery<shipping_udf>(i => ids.Contains(i.SHIPPING_ORDER_ID), true, false);

                    foreach (var item in items)
                    {
                        var data = datas.FirstOrDefault(d => d.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                        // An order may have no udf row, and then only the order itself is updated.
                        var udf = udfs.FirstOrDefault(d => d.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                        if (data != null)
                        {
                            item.Extend(data, fields: ShippingOrderFileds.ToArray());
                            AutoFillModelData(item);
                            _repo.Update(item);

                            if (udf != null)
                            {
                                // The udf row receives the same DTO and the same
                                // ShippingOrderFileds list as the order. It is updated only when a
                                // DTO matched and is not passed to AutoFillModelData.
                                udf.Extend(data, fields: ShippingOrderFileds.ToArray());
                                _repo.Update(udf);
                            }
                        }
                    }

                    // Both the order and the udf updates are saved by this single unit-of-work
                    // commit.
                    _unitofWork.Commit(true);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        tran.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    throw ex;
                }
            }
        }
        /// <summary>
        /// 更新入库单
        /// </summary>
        /// <param name="datas"></param>
        /// <exception cref="BusinessException"></exception>
        public void UpdateReceiptOrder(List<ReceiptEditDTO> datas)
        {
            if (!datas.Any())
            {
                throw new BusinessException(C.R("传入的更新参数不能为空"));
            }

            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    var ids = datas.Select(d => d.RECEIPT_ID).Distinct().ToList();

                    //查询需要更新的数据
                    var items = _repo.GetByQuery<receipt>(i => ids.Contains(i.RECEIPT_ID), true, false);
                    // Receipt udf rows are loaded by RECEIPT_ID so each receipt and its udf row
                    // are updated together.
                    var udfs = _repo.GetByQuery<receipt_udf>(i => ids.Contains(i.RECEIPT_ID), true, false);

                    foreach (var item in items)
                    {
                        var data = datas.FirstOrDefault(d => d.RECEIPT_ID == item.RECEIPT_ID);
                        // A receipt without a udf row is still updated on its own.
                        var udf = udfs.FirstOrDefault(d => d.RECEIPT_ID == item.RECEIPT_ID);
                        if (data != null)
                        {
                            item.Extend(data, fields: receiptOrderFileds.ToArray());
                            AutoFillModelData(item);
                            _repo.Update(item);

                            if (udf != null)
                            {
                                // The udf row is extended with the same DTO and receiptOrderFileds
                                // list as the receipt itself.
                                udf.Extend(data, fields: receiptOrderFileds.ToArray());
                                _repo.Update(udf);
                            }
                        }
                    }

                    _unitofWork.Commit(true);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        // On failure the receipt and udf changes are rolled back together.
                        tran.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    throw ex;
                }
            }
        }
        /// <summary>
        /// 更新冻结数据
        /// </summary>
        /// <param name="datas"></param>
        /// <exception cref="BusinessException"></exception>
        public void UpdateInvHold(List<InvHoldEditDTO> datas)
        {
            // An empty list throws before any hold row is read.
            if (!datas.Any())
            {
                throw new BusinessException(C.R("传入的更新参数不能为空"));
            }

            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    var ids = datas.Select(d => d.HOLD_ID).Distinct().ToList();

                    //查询需要更新的数据
                    var items = _repo.GetByQuery<inv_hold>(i => ids.Contains(i.HOLD_ID), true, false);
                    foreach (var item in items)
                    {
                        // Only the first DTO for each HOLD_ID is applied, and ids not found among
                        // stored holds are ignored.
                        var data = datas.FirstOrDefault(d => d.HOLD_ID == item.HOLD_ID);
                        if (data != null)
                        {
                            // invHoldFileds is the fields argument for every hold row.
                            item.Extend(data, fields: invHoldFileds.ToArray());
                            AutoFillModelData(item);
                            _repo.Update(item);
                        }
                    }

                    // The holds are saved inside the transaction before it commits.
                    _unitofWork.Commit(true);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        tran.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex2.Message);
                    }
                    throw ex;
                }
            }
        }

        /// <summary>
        /// 校验数据
        /// </summary>
        /// <param name="datas"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckShippingDetail(List<ShippingDetailHistoryEditDTO> datas)
        {
            // An empty list passes because Any finds nothing, while a single DTO with a null or
            // empty SHIPPING_HISTORY_ID fails the whole batch.
            if (datas.Any(a => string.IsNullOrEmpty(a.SHIPPING_HISTORY_ID)))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000187"));
            }
        }
    }
}
