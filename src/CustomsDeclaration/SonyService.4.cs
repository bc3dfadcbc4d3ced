/*
 * Picks stock for allocated outbound pick tasks at one location, either as single-SKU quantities
 * or as kits whose components are picked in BOM proportion, and records sub-component consumption
 * when a kit's main component is scanned. The location-pick entry points first resolve the wave,
 * then take a "Pick" lock keyed by wave and location. Under that lock they load and filter the
 * tasks in fields shared across these methods, split the quantity into a task-to-quantity map, and
 * run that map through the pick processor inside one database transaction. Wave status is
 * refreshed after commit. A separate helper merges order detail rows by chosen fields and sums
 * their quantities.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using MySqlConnector;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Customization.Sony;
using SCM.WMS7.DTO.DtoModel;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Configuration;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        //将数据根据指定多个列进行分组
        public List<SonyOrderDetailDataQuery> ToGroupByFieldIds(List<SonyOrderDetailDataQuery> data, List<string> groupFieldIds)
        {
            // Null or empty data, or no grouping fields, returns the input as it is, which may be
            // null.
            if (data == null || data.Count == 0 || groupFieldIds == null || !groupFieldIds.Any())
            {
                return data;
            }

            var result = new List<SonyOrderDetailDataQuery>();

            Dictionary<string, List<SonyOrderDetailDataQuery>> dic = new Dictionary<string, List<SonyOrderDetailDataQuery>>();

            var mapperFields = groupFieldIds.ToArray();
            foreach (var item in data)
            {
                // The blank copy receives the item through Extend with only the grouping field
                // list, and the key is generated from that copy, so rows whose key comes out equal
                // share one bucket.
                SonyOrderDetailDataQuery mapperItem = new SonyOrderDetailDataQuery();
                mapperItem.Extend(item, string.Empty, false, null, mapperFields);

                string key = CommonMethod.GenerateUniqueKey(mapperItem); ;
                // Buckets keep the order in which their first row appears in data.
                if (!dic.ContainsKey(key))
                {
                    dic.Add(key, new List<SonyOrderDetailDataQuery>());
                }

                dic[key].Add(item);
            }

            foreach (var pair in dic)
            {
                // Non-summed fields of each merged row come from the bucket's first row, mapped
                // into a new object so the source row keeps its own quantities.
                var first = pair.Value.First();
                var mapperItem = WmsAutoMapper.Mapper.Map<SonyOrderDetailDataQuery>(first);

                // Each quantity is the bucket total, e.g. ORDER_QTY 3 and 5 merge into 8.
                mapperItem.ORDER_QTY = pair.Value.Sum(d => d.ORDER_QTY);
                mapperItem.ALLOCATED_QTY = pair.Value.Sum(d => d.ALLOCATED_QTY);
                mapperItem.PICKED_QTY = pair.Value.Sum(d => d.PICKED_QTY);
                mapperItem.SHIPPED_QTY = pair.Value.Sum(d => d.SHIPPED_QTY);
                result.Add(mapperItem);
            }

            // Reassigning the parameter only changes the local variable; the caller sees the new
            // list through the return value.
            data = result;
            return data;
        }

        private void SetWave(List<string> pickIds)
        {
            // The distinct wave ids have no ordering, so if the tasks span several waves, any one
            // of them may be chosen.
            var waveId = _repo.GetQueryableByQuery<v_shipping_pick_list>(n => pickIds.Contains(n.PICK_ID) && !string.IsNullOrEmpty(n.WAVE_ID))
                              .Select(n => n.WAVE_ID)
                              .Distinct()
                              .FirstOrDefault();
            // When no task has a wave, _wave keeps whatever value it already held.
            if (!string.IsNullOrEmpty(waveId))
            {
                _wave = _repo.GetByID<wave>(waveId);
            }
        }

        private void ExecPick()
        {
            var waveQty = 0m;


            using (var objTran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    // Tasks are processed per order, then per order line, because the pick
                    // processor is set up for one order and line at a time.
                    foreach (var groupByOrder in _processPickDic.Keys.GroupBy(n => n.SHIPPING_ORDER_ID))
                    {
                        // waveQty restarts for each order, so UpdateOrderInfo receives only that
                        // order's picked total.
                        waveQty = 0;

                        foreach (var groupByLine in groupByOrder.GroupBy(n => n.ORDER_LINE_ID))
                        {
                            var pickDetail = groupByLine.ToDictionary(k => k, v => _processPickDic[v]);

                            _pickProc.SetProcessData(groupByOrder.Key, groupByLine.Key.Value, true);
                            _pickProc.SetPickDetails(pickDetail);
                            var pickInfos = pickDetail.Keys.Select(p => p).ToList();
                            // Stock-up and wave updates are switched off in the processor; the
                            // wave status is updated once, after commit, further down.
                            _pickProc.HasStockup = false;
                            _pickProc.UpdateWave = false;
                            _pickProc.ManualExceute(pickInfos);
                            waveQty += pickDetail.Values.Sum(n => n);
                        }

                        _pickProc.UpdateOrderInfo(waveQty);

                        _pickProc.UpdateOrderStatus();
                    }

                    // The unit of work is committed before the database transaction so its pending
                    // changes are written inside the transaction.
                    _unitofWork.Commit();
                    objTran.Commit();
                }
                catch (Exception ex)
                {
                    // On failure the unit of work is reset and the transaction rolled back, so no
                    // line of any order stays partly picked.
                    _unitofWork.Reset();
                    objTran.Rollback();
                    throw ex;
                }
            }

            // Runs after the transaction has committed and outside it, so a failure here does not
            // undo the pick.
            if (!string.IsNullOrEmpty(_wave?.WAVE_ID))
            {
                _outboundCommonMethod.UpdateWaveStatus(null, waveid: _wave?.WAVE_ID, wh: _whModel, unity: _unity);
            }
        }

        //处理组合料号扫描流程
        public void ScanSerailProcessBom(string bomName, string skuId, string ownerId, decimal pickQty, string orderId)
        {
            // BOM rows are matched by the kit name in SKU_ID; the scanned SKU must be a component
            // flagged "Y" as main.
            var bomList = _repo.GetByQuery<bom_detail>(n => n.SKU_ID == bomName && n.OWNER_ID == ownerId);
            if (!bomList.Any())
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000211"), bomName));
            }

            var mainComponent = bomList.FirstOrDefault(n => n.COMPONENT_SKU_ID == skuId); //主料号
            if (mainComponent == null)
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000212"), bomName, skuId));
            }

            if (mainComponent.IS_MAIN_CONPONENT != "Y")
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000213"), bomName, skuId));
            }

            var subComponents = bomList.Where(n => n.IS_MAIN_CONPONENT == "N").ToList(); //须自动拣选的子料件，状态为N时有效

            if (subComponents.Any()) //如果只有主料件，则不需要处理组合料号，直接预扣库存
            {
                // Takes the earliest-created serial history row of the order, because OrderBy is
                // ascending and FirstOrDefault returns the first row.
                var shippingSerialDetailHistory = _repo.GetByQuery<shipping_serial_detail_history>(n => n.SHIPPING_ORDER_ID == orderId).OrderBy(n => n.CREATED_DATE).FirstOrDefault(); //判断SN历史最近一次扫描的料号
                // Sub components are deducted only when there is no history or that row's SKU is
                // the scanned one.
                if (shippingSerialDetailHistory == null || shippingSerialDetailHistory.SKU_ID == skuId)   //判断SN历史是否需要扣单件，如果已经扣减则直接跳过
                {
                    // The pick must be a whole number of kits: 6 over BOM_QTY 2 gives 3 kits,
                    // while 5 gives 2.5, which differs from its rounded integer and throws.
                    var bomQty = pickQty / mainComponent.BOM_QTY;
                    if (bomQty != Convert.ToInt32(bomQty))
                    {
                        throw new BusinessException(string.Format(C.R("CustomsDeclaration_000214"), pickQty, bomName, skuId));
                    }

                    var skuIds = subComponents.Select(n => n.COMPONENT_SKU_ID).ToList();
                    // Only tasks of this order for sub-component SKUs whose lot attribute
                    // LOT_ATTR01 names this kit are considered.
                    var infos = _repo.GetByQuery<v_shipping_pick_list>(n => n.SHIPPING_ORDER_ID == orderId && skuIds.Contains(n.SKU_ID) && n.LOT_ATTR01 == bomName);
                    var pickIds = infos.Select(n => n.PICK_ID).ToList();
                    var pickList = _repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID));

                    foreach (var bomItem in subComponents)
                    {
                        // The required sub-component quantity is that component's BOM_QTY times
                        // the kit count, e.g. 1 × 3 = 3.
                        var pickBomQty = bomItem.BOM_QTY * bomQty;

                        // The second OrderBy replaces the first, so tasks are consumed in
                        // ascending PICKED_QTY order.
                        var filterPickList = pickList.Where(p => p.SKU_ID == bomItem.COMPONENT_SKU_ID && (p.PICKED_QTY > 0))
                                                   .OrderBy(p => p.SHIPPING_ORDER_ID)
                                                   .OrderBy(q => q.PICKED_QTY)
                                                   .ToList();

                        // PICK_UDF2 holds the quantity already consumed by earlier kit scans, so
                        // the quantity still available is PICKED_QTY minus it; a non-numeric
                        // PICK_UDF2 throws here.
                        var pickedQty = filterPickList.Sum(n => n.PICKED_QTY.GetValueOrDefault() - (string.IsNullOrWhiteSpace(n.PICK_UDF2) ? decimal.Zero : Convert.ToDecimal(n.PICK_UDF2)));

                        if (pickedQty < pickBomQty)
                        {
                            throw new BusinessException(string.Format(C.R("CustomsDeclaration_000215"), pickedQty, pickBomQty));
                        }

                        // TryParse resets pickUdfValue to zero when PICK_UDF2 is empty or
                        // unreadable, so a value from the previous task does not carry over.
                        decimal pickUdfValue = decimal.Zero;
                        foreach (var pickItem in filterPickList)
                        {
                            if (pickBomQty == 0)
                            {
                                break;
                            }
                            decimal.TryParse(pickItem.PICK_UDF2, out pickUdfValue);
                            var pickResidueQty = CommonMethod.GetDecReduce(pickItem.PICKED_QTY - pickUdfValue);
                            if (pickResidueQty != 0)
                            {
                                // With 5 left on the task and 3 needed, 3 is added to PICK_UDF2
                                // and the need drops to 0; with 2 left and 3 needed, 2 is added
                                // and 1 is carried to the next task.
                                if (pickResidueQty > pickBomQty)
                                {
                                    pickUdfValue += pickBomQty;
                                    pickBomQty = decimal.Zero;
                                }
                                else
                                {
                                    pickUdfValue += pickResidueQty;
                                    pickBomQty = pickBomQty - pickResidueQty;
                                }
                                pickItem.PICK_UDF2 = pickUdfValue.ToString();
                            }
                        }
                    }

                    // One commit covers the PICK_UDF2 updates of every sub component; no explicit
                    // transaction is opened here.
                    _unitofWork.Commit();
                }
            }
        }

        //移除非该库位实际数量的数据
        private void FilterBomShippingPickDetail()
        {
            // Tasks on lots that have a kit name in LOT_ATTR01 are dropped, so a location pick
            // consumes only non-kit stock.
            if (_shippingPickDetailList == null || !_shippingPickDetailList.Any())
            {
                return;
            }
            var lotIds = _shippingPickDetailList.Select(p => p.LOT).Distinct().ToList();
            var lotBomList = _repo.GetByQuery<lot_attribute>(n => lotIds.Contains(n.LOT) && !string.IsNullOrEmpty(n.LOT_ATTR01)).Select(p => p.LOT).ToList();
            if (lotBomList != null && lotBomList.Any())
            {
                _shippingPickDetailList = _shippingPickDetailList.Where(p => !lotBomList.Contains(p.LOT)).ToList();
            }
        }

        public void WavePickByLoc(List<string> pickIds, string fromLoc, decimal qty)
        {
            // The wave must be resolved before the lock because the lock is keyed by wave id,
            // which is null when no wave was found.
            SetWave(pickIds);

            // The map is recreated on each call so entries from an earlier pick are not executed
            // again.
            _processPickDic = new Dictionary<shipping_pick_detail, decimal>();

            using (var quantumLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                       "Pick",
                       _wave?.WAVE_ID,
                       condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait,
                       location: fromLoc))
            {
                quantumLock.SetWhId(_whModel.WH_GID);
                quantumLock.Lock();

                SetShippingPickTask(pickIds);

                // Order matters: the tasks and _fromLocModel must be set before the location
                // filter below uses them.
                SetPickQty(qty);

                SetFromLoc(fromLoc);

                CheckLoc(_fromLocModel);

                _shippingPickDetailList = _shippingPickDetailList?.Where(p => p.LOC == _fromLocModel.LOC).ToList();

                // Kit lots are removed before the checks, so the quantity check counts only plain
                // stock.
                FilterBomShippingPickDetail();

                CheckShippingPickDetail(_shippingPickDetailList);

                UserLisenceMethod.UserLisenceExec("PK", _shippingPickDetailList, _whModel);

                // Rejects the pick when the requested quantity exceeds the filtered tasks' total
                // allocation.
                CheckPickByLocQty();

                BuildProcessPickDic(_shippingPickDetailList, _pickQty);

                // Runs while the lock is still held, so no other pick can change these tasks
                // before the transaction commits.
                ExecPick();
            }


        }

        /// <summary>
        /// Kit form of WavePickByLoc: picks qty kits of skuId at the location, i.e. qty times each
        /// component's BOM_QTY from that component's tasks, in one transaction.
        /// </summary>
        public void BomWavePickByLoc(List<string> pickIds, string fromLoc, decimal qty, string ownerId, string skuId)
        {
            SetWave(pickIds);

            using (var quantumLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                       "Pick",
                       _wave?.WAVE_ID,
                       condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait,
                       location: fromLoc))
            {
                quantumLock.SetWhId(_whModel.WH_GID);
                quantumLock.Lock();

                SetShippingPickTask(pickIds);
                SetFromLoc(fromLoc);
                CheckLoc(_fromLocModel);
                // Loads _bomDetailList, the component rows that the loop below iterates over.
                SetBomDetail(ownerId, skuId);
                CheckBomDetailExist(_bomDetailList);
                _shippingPickDetailList = _shippingPickDetailList?.Where(p => p.LOC == _fromLocModel.LOC).ToList();
                CheckShippingPickDetail(_shippingPickDetailList);

                // One transaction spans all components, so a shortfall on any component rolls back
                // the others.
                using (var objTran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        foreach (var bomDetail in _bomDetailList)
                        {
                            // Each component receives kits times its BOM_QTY, e.g. 2 kits × 3 = 6,
                            // from its own tasks at the location.
                            WavePick(_shippingPickDetailList.Where(p => p.SKU_ID == bomDetail.COMPONENT_SKU_ID).ToList(), qty * bomDetail.BOM_QTY);
                        }
                        _unitofWork.Commit();
                        objTran.Commit();
                    }
                    catch (Exception)
                    {
                        _unitofWork.Reset();
                        objTran.Rollback();
                        // The bare throw keeps the original stack trace.
                        throw;
                    }
                }
            }
        }

        private void BuildProcessPickDic(List<shipping_pick_detail> pickInfos, decimal pickQty)
        {
            decimal residue = 0;

            // Null allocations are left out of the sum, so they add nothing to the available
            // total.
            var skuAllocateQty = pickInfos.Sum(n => n.ALLOCATED_QTY);

            // The SKU is taken from the first task for the error message only; the tasks are
            // expected to share one SKU.
            var skuId = pickInfos.First().SKU_ID;

            if (pickQty > skuAllocateQty)
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000210"), skuId, pickQty, skuAllocateQty));
            }

            foreach (var item in pickInfos)
            {
                // Each task gives up to its allocated quantity, with null treated as 0. For tasks
                // of 4, 4 and 4 and a pick of 10, the first two give 4 each, leaving 2, and the
                // third gives 2 and ends the loop.
                residue = item.ALLOCATED_QTY.GetValueOrDefault();
                if (residue > pickQty)
                {
                    residue = pickQty;
                    pickQty = decimal.Zero;
                }
                else
                {
                    pickQty = CommonMethod.GetDecReduce(pickQty, residue);
                }

                _processPickDic.Add(item, residue);

                // Tasks after the one that meets the quantity get no entry and stay unpicked.
                if (pickQty == decimal.Zero)
                {
                    break;
                }
            }
        }

        //检查当前指定料号的拣货料箱任务数量是否足够
        private void CheckPickByLocQty()
        {
            // Compares the requested quantity held in _pickQty with the total allocation left
            // after the location and kit filters.
            if (_pickQty > _shippingPickDetailList.Sum(p => p.ALLOCATED_QTY))
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000216"), _pickQty, _shippingPickDetailList.Sum(p => p.ALLOCATED_QTY)));
            }
        }
    }
}
