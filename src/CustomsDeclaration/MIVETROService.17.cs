/*
 * Looks up pack details for lots, and copies edited values onto receipt history rows and shipping
 * UDF rows matched by the pair LOT_ATTR01 and LOT_ATTR02. Both update methods first require both
 * attributes on every input row, then open a database transaction and load all candidate rows in a
 * few batch queries. They then match each input row in memory and change the loaded entities,
 * committing the unit of work and then the transaction. On failure they roll back and rethrow. The
 * input DTOs are mutated during matching, because key fields are written back onto them.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.Contract.Configration.IService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
    {
        /// <summary>
        /// Returns one entry per lot_attribute row found, so requested lots with no such row are
        /// simply absent. Pack details for all distinct pack ids come from one query and are then
        /// filtered per lot; lots A and B sharing pack P1 each get the P1 rows.
        /// </summary>
        public List<ApiLotPackDetail> MIVETROGetSkuPackDetail(List<string> lots)
        {
            var lotDetail = new List<ApiLotPackDetail>();
            // A null or empty input returns an empty list without querying.
            if (lots == null || !lots.Any())
            {
                return lotDetail;
            }
            var lotsW = _repo.GetByQuery<lot_attribute>(q => lots.Contains(q.LOT), true);
            if (lotsW.Any())
            {
                var packIds = lotsW.Select(l => l.PACK_ID).Distinct().ToList();
                var packDetail = _repo.GetByQuery<pack_detail>(p => packIds.Contains(p.PACK_ID), true);
                lotDetail = lotsW.Select(l => new ApiLotPackDetail()
                {
                    LOT = l.LOT,
                    PACKDETAIL = WmsAutoMapper.Mapper.Map<List<pack_detail>, List<PackDetailQueryDTO>>(packDetail?.FindAll(p => p.PACK_ID == l.PACK_ID)),
                }).ToList();
            }
            return lotDetail;
        }


        #region 收货更新
        /// <summary>
        /// Rejects the whole batch if any row has a null or empty attribute, checking LOT_ATTR01
        /// first. An empty list passes because All is true on an empty sequence. A null list makes
        /// All throw ArgumentNullException.
        /// </summary>
        private void CheckUpdateReceiptDetails(List<ReceiptDetailEditDTO> datas)
        {
            if (!datas.All(a => !string.IsNullOrEmpty(a.LOT_ATTR01)))
            {
                throw new BusinessException(String.Format(C.R("{0},不能为空!"), C.R("LOT_ATTR01")));
            }
            if (!datas.All(a => !string.IsNullOrEmpty(a.LOT_ATTR02)))
            {
                throw new BusinessException(String.Format(C.R("{0},不能为空!"), C.R("LOT_ATTR02")));
            }
        }
        public void UpdateReceiptDetails(List<ReceiptDetailEditDTO> datas)
        {
            CheckUpdateReceiptDetails(datas);
            using (IDbContextTransaction transaction = this._unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    var lotattr1 = datas.Select(s => s.LOT_ATTR01).Distinct().ToList();
                    var lotattr2 = datas.Select(s => s.LOT_ATTR02).Distinct().ToList();
                    // Filters on each attribute set separately, a cross product: inputs (A,1) and
                    // (B,2) also load a history with (A,2). The exact-pair filter further down
                    // narrows each input back to its own rows. An empty input list matches
                    // nothing, so it ends in the exception below.
                    var receipts = _repo.GetByQuery<receipt_detail_history>(q => lotattr1.Contains(q.LOT_ATTR01) && lotattr2.Contains(q.LOT_ATTR02), true);
                    if (!receipts.Any())
                    {
                        // Thrown inside the try, so the transaction is rolled back before the
                        // exception leaves the method.
                        throw new BusinessException(C.R("没有可更新的收货信息"));
                    }
                    var ids = receipts.Select(s => s.RECEIPT_ID).Distinct().ToList();
                    var udfs = _repo.GetByQuery<receipt_detail_udf>(q => ids.Contains(q.RECEIPT_ID), true);
                    foreach (var item in datas)
                    {
                        // An input pair with no matching history is skipped silently; the method
                        // only throws when nothing matched at all.
                        var history = receipts.Where(f => f.LOT_ATTR01 == item.LOT_ATTR01 && f.LOT_ATTR02 == item.LOT_ATTR02).ToList();
                        if (history != null && history.Any())
                        {
                            foreach (var hitem in history)
                            {
                                // The DTO takes each history row's keys before the copy, so the
                                // copies onto the history and UDF rows see that row's ids. After
                                // the loop the DTO keeps the keys of the last row.
                                item.RECEIPT_ID = hitem.RECEIPT_ID;
                                item.LINE_ID = hitem.RECEIPT_LINE_ID;
                                hitem.Extend<receipt_detail_history, ReceiptDetailEditDTO>(item, null, false, null, lotAttrFileds.ToArray());
                                this._repo.Update<receipt_detail_history>(hitem);
                                // A UDF row is found by receipt and line id among the preloaded
                                // rows; a history line without one updates only the history.
                                var udf = udfs.FirstOrDefault(f => f.RECEIPT_ID == hitem.RECEIPT_ID && f.LINE_ID == hitem.RECEIPT_LINE_ID);
                                if (udf != null)
                                {
                                    udf.Extend<receipt_detail_udf, ReceiptDetailEditDTO>(item);
                                    this._repo.Update<receipt_detail_udf>(udf);
                                }
                            }
                        }
                    }
                    // The unit of work is committed while the transaction is open, so its writes
                    // become durable only when transaction.Commit runs next.
                    this._unitofWork.Commit(true);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // A failing rollback is only logged, so the original exception is still the
                    // one rethrown.
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception iex)
                    {
                        LogEx.LogDebug(iex.Message);
                    }
                    throw ex;
                }
            }

        }


        #endregion


        #region 出库更新
        /// <summary>
        /// Same rule as for receipts: every row needs both attributes, LOT_ATTR01 checked first.
        /// </summary>
        private void CheckUpdateShippingDetails(List<ShippingOrderDetailEditDTO> datas)
        {
            if (!datas.All(a => !string.IsNullOrEmpty(a.LOT_ATTR01)))
            {
                throw new BusinessException(String.Format(C.R("{0},不能为空!"), C.R("LOT_ATTR01")));
            }
            if (!datas.All(a => !string.IsNullOrEmpty(a.LOT_ATTR02)))
            {
                throw new BusinessException(String.Format(C.R("{0},不能为空!"), C.R("LOT_ATTR02")));
            }
        }
        public void UpdateShippingOrderDetails(List<ShippingOrderDetailEditDTO> datas)
        {
            CheckUpdateShippingDetails(datas);
            using (IDbContextTransaction transaction = this._unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    var lotattr1 = datas.Select(s => s.LOT_ATTR01).Distinct().ToList();
                    var lotattr2 = datas.Select(s => s.LOT_ATTR02).Distinct().ToList();
                    // The same cross-product lookup as for receipts, here over lot_attribute; each
                    // input is narrowed to its exact pair later.
                    var lots = _repo.GetByQuery<lot_attribute>(q => lotattr1.Contains(q.LOT_ATTR01) && lotattr2.Contains(q.LOT_ATTR02), true);
                    if (!lots.Any())
                    {
                        throw new BusinessException(C.R("没有可更新的批次库存信息"));
                    }
                    var lotIds = lots.Select(s => s.LOT).Distinct().ToList();
                    // Only pick lines whose order status is still below Shipped are eligible. Lots
                    // that are fully shipped cause the exception below.
                    var pdatas = _repo.GetByQuery<shipping_pick_detail>(q => lotIds.Contains(q.LOT) && q.ORDER_STATUS_SC < OrderStatus.Shipped, true);
                    if (!pdatas.Any())
                    {
                        throw new BusinessException(C.R("没有可需要拦截的订单信息"));
                    }
                    var ids = pdatas.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                    var orders = _repo.GetByQuery<shipping_order>(q => ids.Contains(q.SHIPPING_ORDER_ID), true);
                    var udfs = _repo.GetByQuery<shipping_detail_udf>(q => ids.Contains(q.SHIPPING_ORDER_ID), true);
                    // A SKU_PROPERTY of "Y" or "N" acts as a cancel flag rather than a property
                    // value.
                    var cancelFlags = new List<string>() { "Y", "N" };
                    foreach (var item in datas)
                    {
                        var tempLots = lots.Where(f => f.LOT_ATTR01 == item.LOT_ATTR01 && f.LOT_ATTR02 == item.LOT_ATTR02).ToList();
                        if (tempLots != null && tempLots.Any())
                        {
                            var lll = tempLots.Select(s => s.LOT).Distinct().ToList();
                            var tempPdatas = pdatas.Where(w => lll.Contains(w.LOT)).ToList();
                            var groupOrderIds = tempPdatas.GroupBy(g => g.SHIPPING_ORDER_ID).Select(s => s.Key).ToList();
                            var tempOrder = orders.Where(w => groupOrderIds.Contains(w.SHIPPING_ORDER_ID)).ToList();
                            // The flag is set as IS_CANCEL on every order that picks one of the
                            // matching lots. It is then cleared on the DTO, so it is not copied
                            // into the UDF rows afterwards.
                            if (cancelFlags.Contains(item.SKU_PROPERTY))
                            {
                                tempOrder.ForEach(f => f.IS_CANCEL = item.SKU_PROPERTY);
                                item.SKU_PROPERTY = null;
                            }
                            // Grouping by order and line handles each order line once, even when
                            // it was picked from several lots or pick rows.
                            foreach (var ditem in tempPdatas.GroupBy(g => new
                            {
                                g.SHIPPING_ORDER_ID,
                                g.ORDER_LINE_ID
                            }))
                            {
                                item.SHIPPING_ORDER_ID = ditem.Key.SHIPPING_ORDER_ID;
                                // A null ORDER_LINE_ID becomes 0 on the DTO, while the UDF lookup
                                // compares against the key as it stands.
                                item.LINE_ID = ditem.Key.ORDER_LINE_ID.GetValueOrDefault();
                                var udf = udfs.FirstOrDefault(f => f.SHIPPING_ORDER_ID == ditem.Key.SHIPPING_ORDER_ID && f.LINE_ID == ditem.Key.ORDER_LINE_ID);
                                if (udf != null)
                                {
                                    udf.Extend<shipping_detail_udf, ShippingOrderDetailEditDTO>(item);
                                    this._repo.Update<shipping_detail_udf>(udf);
                                }
                            }
                        }
                    }
                    // The order is the same as for receipts: the unit of work is saved inside the
                    // transaction before it commits.
                    this._unitofWork.Commit(true);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // A rollback error is logged at debug level and swallowed in favour of the
                    // original exception.
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception iex)
                    {
                        LogEx.LogDebug(iex.Message);
                    }
                    throw ex;
                }
            }
        }


        #endregion

    }
}
