/*
 * Looks up pallet layers by case code, compares each layer of a target pallet with the cases moved
 * onto it, and processes damaged picked goods. GetLpnLayerInfo goes from one case code to the
 * pallet it moved to, then gathers every case in the same layer. GetOrgLpnLayerInfos reads the
 * target pallet's layers and subtracts the cases already received from other pallets.
 * DamagedProcess holds a lock on the order and SKU while it cancels picks and allocations and then
 * moves the stock to a given location. The move is confirmed and the pallet detail is updated, all
 * within one commit.
 */
using SCM.WMS7.DTO.Other;
using Quantum.Framework;
using Quantum.Framework.Factory;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.History;
using SCM.WMS7.Service.Api.PickAndShip;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.CustomsDeclaration.Dalvavex;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System;
using System.Collections.Generic;
using System.Linq;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DalvavexService : BaseService, IDalvavexService
    {
        /// <summary>
        /// 根据箱码获取托盘层信息
        /// </summary>
        /// <param name="caseId">箱码</param>
        /// <returns></returns>
        public LpnDetailLayer GetLpnLayerInfo(string caseId)
        {
            LpnDetailLayer layerInfo = new LpnDetailLayer();
            // Only rows whose layer field LPN_DUDF1 equals the two characters at positions 14–15
            // of the case code are matched, so caseId is expected to be at least 16 characters
            // long.
            List<Model.Models.lpn_detail> layers = _repo.GetQueryableByQuery<Model.Models.lpn_detail>(d => d.CASE_ID == caseId && d.LPN_DUDF1 == caseId.Substring(14, 2)).ToList();
            if (!layers.Any())
            {
                // Returns an empty LpnDetailLayer with all properties at their defaults rather
                // than null, so callers must check LpnId themselves.
                return layerInfo;
            }
            Model.Models.lpn_detail lpnDetail = layers.FirstOrDefault();
            // TO_LPN_ID is the pallet the case was moved onto; the lookup now switches from the
            // case to that pallet.
            string lpnId = lpnDetail.TO_LPN_ID;
            string layerNo = layers.FirstOrDefault().LPN_DUDF1;
            // Collects every case in the same layer of that pallet, keeping only rows whose status
            // ordinal is Inbounded or higher.
            layers = _repo.GetQueryableByQuery<Model.Models.lpn_detail>(d => d.TO_LPN_ID == lpnId && d.LPN_DUDF1 == layerNo && d.STATUS >= LpnDetailStatus.Inbounded.Ordinal()).ToList();
            if (!layers.Any())
            {
                return layerInfo;
            }
            var layer = layers.FirstOrDefault();
            string lpnIdNew = layer.LPN_ID;
            layerInfo.LpnId = lpnIdNew;
            layerInfo.OwnerId = layer.OWNER_ID;
            layerInfo.SkuId = layer.SKU_ID;
            layerInfo.Layer = layer.LPN_DUDF1;
            // Qty counts case rows rather than summing a quantity field; for example, 8 matching
            // rows give Qty = 8.
            layerInfo.CaseIds = layers.Select(n => n.CASE_ID).ToList();
            layerInfo.Qty = layerInfo.CaseIds.Count;
            // Location comes from the first inventory row of the pallet with stock still
            // available, and stays null when there is none.
            layerInfo.Loc = _repo.GetQueryableByQuery<Model.Models.vinv_lot_loc_lpn_case>(d => d.LPN_ID == layerInfo.LpnId && d.AVAILABLE_QTY > 0)?.FirstOrDefault()?.LOC;

            return layerInfo;
        }

        /// <summary>
        /// 获取目标托盘各层与原托盘的数量对比
        /// </summary>
        /// <param name="lpnId">目标托盘</param>
        /// <returns></returns>
        public List<LpnDetailLayer> GetOrgLpnLayerInfos(string lpnId)
        {
            // These are the rows that belong to the target pallet itself; the first of them
            // supplies the owner, SKU and pack for every layer.
            List<Model.Models.lpn_detail> details = _repo.GetQueryableByQuery<Model.Models.lpn_detail>(d => d.LPN_ID == lpnId).ToList();
            if (!details.Any())
            {
                throw new ExceptionEx.BusinessException($"目标托盘{lpnId}无箱码数据");
            }

            var detail = details.First();
            var ownerId = detail.OWNER_ID;
            var skuId = detail.SKU_ID;
            string packId = this._repo.GetByID<Model.Models.sku>(ownerId, skuId)?.PACK_ID;
            // PALLET_TI of the pack detail keyed "4" is used as the expected case count per layer;
            // if the SKU or pack is missing it becomes 0 below.
            decimal? packQty = this._repo.GetByID<Model.Models.pack_detail>(packId, "4")?.PALLET_TI;

            // Rows whose TO_LPN_ID is the target pallet are the cases moved in from other pallets;
            // they are counted per LPN_DUDF1 layer, and rows without a layer are dropped.
            Dictionary<string, int> orgLpnDetailGroups = _repo.GetQueryableByQuery<Model.Models.lpn_detail>(d => d.TO_LPN_ID == lpnId).ToList().Where(n => !string.IsNullOrEmpty(n.LPN_DUDF1)).GroupBy(n => n.LPN_DUDF1)
                .ToDictionary(n => n.Key, n => n.Count());

            // The target's layers are the distinct LPN_DUDF2 values, and each gets the same
            // full-layer quantity; the decimal is truncated to int.
            Dictionary<string, int> layerGroups = details.Where(n => !string.IsNullOrEmpty(n.LPN_DUDF2)).ToList().GroupBy(n => n.LPN_DUDF2).ToDictionary(n => n.Key, n => (int)packQty.GetValueOrDefault());

            List<LpnDetailLayer> CompareLayerInfos = new List<LpnDetailLayer>();

            foreach (var item in layerGroups)
            {
                int qty = item.Value;

                // The target's LPN_DUDF2 key is looked up among the LPN_DUDF1 counts, and a layer
                // with no moved cases counts as 0.
                var currQty = orgLpnDetailGroups.ContainsKey(item.Key) ? orgLpnDetailGroups[item.Key] : 0;

                // Qty is what the layer still lacks. With PALLET_TI 10 and 7 cases moved in, Qty =
                // 3 and OrgQty = 10; it turns negative if more than a full layer was moved.
                CompareLayerInfos.Add(new LpnDetailLayer() { LpnId = lpnId, Layer = item.Key, Qty = item.Value - currQty, OrgQty = qty });
            }

            CompareLayerInfos.ForEach(n =>
            {
                n.OwnerId = ownerId;
                n.SkuId = skuId;
            });

            return CompareLayerInfos;
        }

        /// <summary>
        /// 处理破损商品
        /// </summary>
        /// <param name="shippingOrderId">订单ID</param>
        /// <param name="skuId">商品ID</param>
        /// <param name="damagedQty">破损数量</param>
        public void DamagedProcess(string shippingOrderId, string skuId, string toLoc, decimal damagedQty, string lpnId, string caseId, UDFSettingDTO udfSetting)
        {
            // The lock is keyed by order and SKU and retries three times, so concurrent damage
            // processing for the same order line is serialized.
            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CancelPick", shippingOrderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, skuId))
            {
                try
                {
                    locker.SetWhId(_unity.GetWhGid());

                    locker.Lock();

                    // Intermediate commits by the processors and move service are blocked so that
                    // cancel, move and pallet updates are saved together at the end.
                    _unitOfWorkWrap.ProhibitCommit();

                    #region 取消夹层发起单据整托补货

                    // The order cache is limited to this SKU's picks that have picked quantity,
                    // and later reads from the cache depend on this registration.
                    cacheOrderRelatedData.Register(shippingOrderId, n => n.SKU_ID == skuId && n.PICKED_QTY > 0);

                    var order = cacheOrderRelatedData.GetOrder();
                    order.CheckExists(Tips.ORDER_DATA_NOT_EXIST);

                    var ownerId = order.OWNER_ID;
                    var picks = cacheOrderRelatedData.GetPicks()?.Where(p => p.LPN_ID == lpnId && p.PICKED_QTY > 0).ToList();
                    List<Model.Models.shipping_pick_detail> originalShippingPicks = picks;
                    List<Model.Models.shipping_pick_detail> shippingPicks = null;
                    if (!string.IsNullOrEmpty(caseId))
                    {
                        shippingPicks = picks?.Where(n => n.PICK_UDF1 == caseId).ToList();
                    }

                    // If a case code matches no picks, processing falls back to every pick on the
                    // pallet instead of failing.
                    shippingPicks = (shippingPicks == null || !shippingPicks.Any()) ? originalShippingPicks : shippingPicks;
                    shippingPicks.CheckListExists(Tips.PICK_DATA_NOT_EXIST);

                    // The total picked quantity of the chosen picks is checked against damagedQty
                    // before anything changes.
                    CheckQty(shippingPicks.Sum(p => p.PICKED_QTY.GetValueOrDefault()), damagedQty, "破损数量不能大于拣货量,请检查!");

                    // Newest picks come first, so the quantities are taken in that order when the
                    // cancel map is built.
                    shippingPicks = shippingPicks.OrderByDescending(o => o.CREATED_DATE).ToList();

                    Dictionary<Model.Models.shipping_pick_detail, decimal> conformPickAndQty = GenerateCancelPicks(shippingPicks, damagedQty);

                    var move = GenerateInvMoveDto(order);
                    if (udfSetting != null)
                    {
                        move.Extend(udfSetting, "MOVE_");
                    }

                    var moveDetails = GenerateInvMoveDetails(conformPickAndQty, move.MOVE_ID, toLoc);

                    var invs = GenerateInvsByPicks(conformPickAndQty);

                    var options = InitOptions();
                    options.IsExecuteDetailTimestamp = false;
                    options.ProhibitUpdateOrder = false;

                    var pickProcessor = _unity.Resolve<PickProcessor>();
                    var allocProcessor = _unity.Resolve<AllocationProcessor>();
                    var invMoveService = _unity.Resolve<InvMoveServiceNew>();

                    InitProcess(pickProcessor, options);
                    InitProcess(allocProcessor, options);

                    // Pick cancellation runs before allocation cancellation, and both use the same
                    // pick-to-quantity map.
                    pickProcessor.SetProcessData(conformPickAndQty);
                    pickProcessor.Cancel(shippingOrderId);
                    allocProcessor.SetProcessData(conformPickAndQty);
                    allocProcessor.Cancel(shippingOrderId);

                    // The inventory move is created, given its details, allocated and confirmed in
                    // this order, and the confirm step yields the PickDetails used below.
                    invMoveService.Create(move);
                    invMoveService.CreateDetails(moveDetails);
                    invMoveService.Allocate(invs);
                    invMoveService.Confirm();

                    DamagedProcessLpnDetailMoveAdditionalProcess damagedProcessLpnDetailMoveAdditionalProcess = _unity.Resolve<DamagedProcessLpnDetailMoveAdditionalProcess>();
                    // WholeLpn is chosen when no case code was given, and PartLpnAndCase when one
                    // was.
                    damagedProcessLpnDetailMoveAdditionalProcess.Init(lpnId, caseId, "N", string.IsNullOrEmpty(caseId) ? LpnDetailMoveType.WholeLpn.ToString() : LpnDetailMoveType.PartLpnAndCase.ToString());
                    damagedProcessLpnDetailMoveAdditionalProcess.Exceute(invMoveService.PickDetails);

                    // The commit block is lifted only after every step has succeeded, and then all
                    // changes are committed at once.
                    _unitOfWorkWrap.ResetCommit();
                    _unitOfWorkWrap.Commit();
                    #endregion

                    // The event log is sent on a separate task after the commit.
                    MultiTaskFactory.RunTask(_unity, taskUnity => taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity));
                }
                catch (Exception ex)
                {
                    // The serialized exception is logged with the order id and then rethrown, so
                    // the caller still sees the failure.
                    LogEx.LogInfo($"订单{shippingOrderId}补酒失败,失败原因:{JsonEx.JsonConvert.JsonSerializer(ex).R()}");

                    throw;
                }
            }
        }
    }
}
