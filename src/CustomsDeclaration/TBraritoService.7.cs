/*
 * Supports shipping pick and sampling flows. Guard methods throw BusinessException when stock-up
 * lines, quantities, waves, wave templates or pick mode do not fit. A splitter spreads a picked
 * quantity over stock-up lines. Wave-status refresh and pre-replenishment run through the current
 * work context. The one public method, SearchSamplingDetailInfo, creates the sampling container
 * while the shipping container is in Pick status, then its sampling task, and finally merges the
 * detail lines. Each creation step commits the shared _unitOfWork on its own.
 * GenerateStockupPickInfo does not check capacity itself; CheckStockupQty and CheckCanStockupQty
 * compare the same remaining sums against the pick.
 */
using MySqlConnector;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using SCM.Contract.Common;
using SCM.Contract.Common.OptionEx;
using SCM.Contract.ConvertValue;
using SCM.Contract.TMS7;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Customization;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.Customization;
using SCM.WMS7.DTO.Event;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.ExtensionMethods;
using SCM.WMS7.Service.IService;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Net;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebSocket;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query.Report;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TBraritoService : BaseService, ITBraritoService, IAppService
    {
        /// <summary>
        /// Single-wave form of the overload below; a null or empty id is dropped there, so nothing
        /// is recalculated.
        /// </summary>
        private void UpdateWave(string waveId)
        {
            UpdateWave(new[] { waveId });
        }

        /// <summary>
        /// Recalculates each given wave's status (OutboundCommonMethod.UpdateWaveStatus), skipping empty ids, through
        /// the current work context: a background task's own, where the picks run it after their request ended.
        /// </summary>
        private void UpdateWave(IEnumerable<string> waveIds)
        {
            // With no current background work context (null), the service's own _unity is used
            // instead.
            var unity = Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>() ?? _unity;
            // A null list acts as empty, and Distinct recalculates a wave once even if several
            // picks share it: {"W1", "", "W1"} updates W1 once.
            foreach (var waveId in (waveIds ?? new string[0]).Where(n => !string.IsNullOrEmpty(n)).Distinct())
            {
                // The warehouse comes from the same context that resolves the service, so a
                // background task reads its own warehouse.
                unity.Resolve<SCM.WMS7.Service.Outbound.OutboundCommonMethod>().UpdateWaveStatus("", waveId, CommonMethod.GetWh(unity), unity, true);
            }
        }

        /// <summary>
        /// Spreads pickedQty over the stock-up lines in list order, giving each line up to its
        /// remaining quantity (STOCKUP_QTY - PICKED_QTY) and stopping once it is used up. Example:
        /// remaining 5 and 8 with pickedQty 7 gives 5 on the first line, 2 on the second, then the
        /// loop stops. If the lines hold less than pickedQty, every line is emitted and the rest is
        /// not carried anywhere. A pickedQty of 0 yields one line with 0.
        /// </summary>
        private List<ShippingWaveStockupDTO> GenerateStockupPickInfo(List<shipping_stockup_detail> stockups, string lpnId, decimal pickedQty, LotAttributeDTO lot = null)
        {
            var stockupPickList = new List<ShippingWaveStockupDTO>();
            foreach (var stockup in stockups)
            {
                var curPickedQty = 0m;

                // If either quantity is null, GetValueOrDefault makes the remainder 0, so that
                // line is still added with PICKED_QTY 0.
                var qty = (stockup.STOCKUP_QTY - stockup.PICKED_QTY).GetValueOrDefault();
                if (qty >= pickedQty)
                {
                    curPickedQty = pickedQty;
                }
                else
                {
                    curPickedQty = qty;
                }

                // The DTO is a mapped copy; its PICKED_QTY is set below to this pick's share only,
                // not to the line's running total.
                var stockupPickInfo = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, ShippingWaveStockupDTO>(stockup);
                stockupPickInfo.LPN_ID = lpnId;
                stockupPickInfo.PICKED_QTY = curPickedQty;

                // Lot values replace the mapped ones only when non-empty (dates when non-null), so
                // a partial lot keeps the stock-up line's own values for the other fields.
                if (lot != null)
                {
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR01))
                        stockupPickInfo.LOT_ATTR01 = lot.LOT_ATTR01;
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR02))
                        stockupPickInfo.LOT_ATTR02 = lot.LOT_ATTR02;
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR03))
                        stockupPickInfo.LOT_ATTR03 = lot.LOT_ATTR03;
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR04))
                        stockupPickInfo.LOT_ATTR04 = lot.LOT_ATTR04;
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR05))
                        stockupPickInfo.LOT_ATTR05 = lot.LOT_ATTR05;
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR06))
                        stockupPickInfo.LOT_ATTR06 = lot.LOT_ATTR06;
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR07))
                        stockupPickInfo.LOT_ATTR07 = lot.LOT_ATTR07;
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR08))
                        stockupPickInfo.LOT_ATTR08 = lot.LOT_ATTR08;
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR09))
                        stockupPickInfo.LOT_ATTR09 = lot.LOT_ATTR09;
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR10))
                        stockupPickInfo.LOT_ATTR10 = lot.LOT_ATTR10;
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR11))
                        stockupPickInfo.LOT_ATTR11 = lot.LOT_ATTR11;
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR12))
                        stockupPickInfo.LOT_ATTR12 = lot.LOT_ATTR12;
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR13))
                        stockupPickInfo.LOT_ATTR13 = lot.LOT_ATTR13;
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR14))
                        stockupPickInfo.LOT_ATTR14 = lot.LOT_ATTR14;
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR15))
                        stockupPickInfo.LOT_ATTR15 = lot.LOT_ATTR15;
                    if (!string.IsNullOrEmpty(lot.EXTERNAL_LOT))
                        stockupPickInfo.EXTERNAL_LOT = lot.EXTERNAL_LOT;
                    if (!string.IsNullOrEmpty(lot.SKU_PROPERTY))
                        stockupPickInfo.SKU_PROPERTY = lot.SKU_PROPERTY;
                    if (lot.PRODUCE_DATE != null)
                        stockupPickInfo.PRODUCE_DATE = lot.PRODUCE_DATE;
                    if (lot.EXPIRE_DATE != null)
                        stockupPickInfo.EXPIRE_DATE = lot.EXPIRE_DATE;
                }

                stockupPickList.Add(stockupPickInfo);

                // Decimal subtraction is exact, so the == 0 test below stops the loop as soon as a
                // line absorbs the last of the quantity.
                pickedQty -= curPickedQty;

                if (pickedQty == 0)
                    break;
            }
            return stockupPickList;
        }

        /// <summary>
        /// Rejects an empty stock-up list; unlike the other guards, the message names no box or
        /// SKU.
        /// </summary>
        private void CheckHasStockup(List<shipping_stockup_detail> stockups)
        {
            if (stockups.Count == 0)
                throw new BusinessException(C.R("没有备货信息"));
        }

        /// <summary>
        /// Triggers the pre-replenishment of the SKU's picked locations, as an order line's replenishment does
        /// (OrderDetailReplenishment): with the default order replenishment template, unless each picked location
        /// already has an open replenishment, the SKU's replenishment locations are previewed and their stock
        /// taken. It runs in the caller's background task, whose unit of work the caller commits.
        /// </summary>
        private void TriggerPreReplenishment(string ownerId, string skuId, List<string> locIds)
        {
            // A current work context is required here; unlike UpdateWave there is no fallback to
            // _unity.
            var taskUnity = Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
            var repo = taskUnity.Resolve<CrudRepositoryBase>();
            // The first template flagged IS_ORDER_REP_DEFAULT = "Y" is used; without one, or
            // without picked locations, nothing is triggered.
            var replenishmentTemplate = repo.GetByQuery<replenishment_template>(n => n.IS_ORDER_REP_DEFAULT == "Y").FirstOrDefault();
            if (replenishmentTemplate == null || locIds == null || locIds.Count == 0)
            {
                return;
            }
            // The SKU's replenishment settings come from the owner cache; an empty list means the
            // SKU has no replenishment location to fill.
            List<sku_replenishment> skuReplenishments = taskUnity.Resolve<CacheOwnerInfo>().GetSkuReplenishment(ownerId, skuId);
            if (skuReplenishments.Count == 0)
            {
                return;
            }
            // Locations whose replenishment is still open are left out.
            string[] completeStatus = new string[] { ReplenishmentStatus.Closed.ToString(), ReplenishmentStatus.Conmplete.ToString() };
            // A replenishment counts as open when its status is neither Closed nor Conmplete; only
            // its TO_LOC among the picked locations is collected.
            var openLocIds = repo.GetQueryableByQuery<replenishment>(n => !completeStatus.Contains(n.REPLENISHMENT_STATUS_SC) && locIds.Contains(n.TO_LOC), false)
                .Select(n => n.TO_LOC).Distinct().ToList();
            // Returns only when every picked location already has an open replenishment. With
            // picks at A and B and only A open, the method goes on, and the preview then covers
            // all of the SKU's replenishment locations, not only B.
            if (locIds.All(openLocIds.Contains))
            {
                return;
            }
            // Settings without a LOC are skipped, and each location is previewed once.
            string[] locs = skuReplenishments.Select(n => n.LOC).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToArray();
            if (locs.Length == 0)
            {
                return;
            }
            var repTaskService = taskUnity.Resolve<IReplenishmentTaskService>();
            // Options and Init must come before GenerateRepPreView, since the preview is built
            // with the STD mode and the template given here.
            repTaskService.SetOptions(new ReplenishmentPreviewOptions() { SpecifyMode = ReplenishmentMode.STD, IsIgnoreUncompletedReplenishment = true });
            repTaskService.Init(replenishmentTemplate);
            var previewRequestList = new List<ReplenishmentPreViewRequestDTO>();
            foreach (var loc in locs)
            {
                // When several settings share a LOC, only the first one is previewed.
                previewRequestList.AddRange(repTaskService.GenerateRepPreView(skuReplenishments.First(n => n.LOC == loc), new ReplenishmentPreViewRequest()));
            }
            if (previewRequestList.Count > 0)
            {
                // GeneratePre turns the previews into replenishment data and DisposeInv takes the
                // stock; this is skipped when no preview produced a request.
                repTaskService.DisposeInv(repTaskService.GeneratePre(previewRequestList));
            }
        }

        /// <summary>The box to pick whole must have stock-up lines (the pick reads the first one).</summary>
        private void CheckWholeLpnStockupQty(List<shipping_stockup_detail> stockups, string toLpnId)
        {
            if (stockups.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有备货信息"), C.R("TO_LPN_ID"), toLpnId));
            }
        }

        /// <summary>
        /// Exactly one distinct SKU_ID must remain; an empty list also fails, and a null SKU_ID
        /// counts as one distinct value.
        /// </summary>
        private void CheckSkuUnique(List<shipping_stockup_detail> stockups)
        {
            var skuIds = stockups.Select(n => n.SKU_ID).Distinct().ToArray();
            if (skuIds.Length != 1)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]存在多个"), C.R("SKU_ID"), skuIds.Plain()));
            }
        }

        /// <summary>
        /// Zero and negative pick quantities are rejected.
        /// </summary>
        private void CheckStockupQty(decimal pickedQty)
        {
            if (pickedQty <= 0)
            {
                throw new BusinessException(C.R("拣货量必须大于0"));
            }
        }

        /// <summary>
        /// Same capacity rule as CheckStockupQty(list, qty), but the message names the SKU, box and
        /// unit, plus the location when pickInfo.LOC is set.
        /// </summary>
        private void CheckCanStockupQty(List<shipping_stockup_detail> stockups, decimal pickedQty,
            ShippingStockupPickInfo pickInfo)
        {
            if (stockups.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有备货信息"), C.R("TO_LPN_ID"),
                    pickInfo.TO_LPN_ID));
            }
            // Summing nullable decimals skips nulls, so a line with either quantity null adds
            // nothing: remaining 3 and 4 against a pick of 8 throws.
            if (stockups.Sum(n => n.STOCKUP_QTY - n.PICKED_QTY) < pickedQty)
            {
                if (string.IsNullOrEmpty(pickInfo.LOC))
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}],{2}[{3}],{4}[{5}]:拣货量超过备货量"),
                        C.R("SKU_ID"), pickInfo.SKU_ID, C.R("TO_LPN_ID"), pickInfo.TO_LPN_ID, C.R("UOM_ID"),
                        pickInfo.UOM_ID));
                }
                else
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}],{2}[{3}],{4}[{5}],{6}[{7}]:拣货量超过备货量"),
                        C.R("SKU_ID"), pickInfo.SKU_ID, C.R("LOC"), pickInfo.LOC, C.R("TO_LPN_ID"),
                        pickInfo.TO_LPN_ID, C.R("UOM_ID"), pickInfo.UOM_ID));
                }
            }
        }

        /// <summary>
        /// The shipping container must exist and be in VLMPick pick mode; a missing container gets
        /// a message naming the box, a wrong mode one naming the container and the mode.
        /// </summary>
        private void CheckVLMPickMode(string shippingContainerId)
        {
            var shippingContainerModel = _repo.Get<shipping_container>(n => n.SHIPPING_CONTAINER_ID == shippingContainerId, false);
            if (shippingContainerModel == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]还未发放"), C.R("TO_LPN_ID"),
                    shippingContainerId));
            }

            if (shippingContainerModel.PICK_MODE != ShippingContainerPickMode.VLMPick)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}类型不是{3}"), C.R("SHIPPING_CONTAINER_ID"),
                    shippingContainerId, C.R("PICK_MODE"), C.R("VLM拣货")));
            }
        }

        /// <summary>
        /// Lines with a null quantity add nothing, so remaining 2, null and 3 against a pickedQty
        /// of 6 throws.
        /// </summary>
        private void CheckStockupQty(List<shipping_stockup_detail> stockups, decimal pickedQty)
        {
            if (stockups.Sum(n => n.STOCKUP_QTY - n.PICKED_QTY).GetValueOrDefault() < pickedQty)
            {
                throw new BusinessException(C.R("拣货量超过备货量"));
            }
        }

        /// <summary>
        /// An empty wave id among waveIds means some order is outside any wave; the message lists
        /// the orders whose WAVE_ID is empty.
        /// </summary>
        private void CheckOrderAllInWave(List<v_shipping_detail_list> orderDetails, List<string> waveIds)
        {
            if (waveIds.Any(n => string.IsNullOrEmpty(n)))
            {
                var shippingOrderIds = orderDetails.Where(n => string.IsNullOrEmpty(n.WAVE_ID))
                    .Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                throw new BusinessException(string.Format(C.R("{0}[{1}]不在波次单中"), C.R("SHIPPING_ORDER_ID"),
                    shippingOrderIds.Plain()));
            }
        }

        /// <summary>
        /// First rejects templates without a distribution rule, listing those whose
        /// DISTRIBUTE_RULE_ID is empty; the reassigned parameter only feeds that message.
        /// </summary>
        private void CheckDistributeRuleUniqueInWaveTemplate(List<string> wavesTemplateIds,
            List<wave_template> waveTemplates, List<string> distributeRuleIds)
        {
            if (distributeRuleIds.Any(n => string.IsNullOrEmpty(n)))
            {
                wavesTemplateIds = waveTemplates.Where(n => string.IsNullOrEmpty(n.DISTRIBUTE_RULE_ID))
                    .Select(n => n.WAVE_TEMPLATE_ID).Distinct().ToList();
                throw new BusinessException(string.Format(C.R("{0}[{1}]未维护{2}"), C.R("WAVE_TEMPLATE_ID"),
                    wavesTemplateIds.Plain(), C.R("DISTRIBUTE_RULE_ID")));
            }
            // The count is taken from the list as passed, so two equal ids fail this check as well
            // as two different ones.
            if (distributeRuleIds.Count != 1)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]存在多个{2}[{3}]"), C.R("WAVE_TEMPLATE_ID"),
                    wavesTemplateIds.Plain(), C.R("DISTRIBUTE_RULE_ID"), distributeRuleIds.Plain()));
            }
        }

        /// <summary>
        /// Returns an empty list when the shipping container is missing or is not in Pick or Review
        /// status. In Pick status it first makes sure the sampling container exists. When details
        /// exist, it makes sure the sampling task exists, then returns details merged per owner,
        /// SKU, pack and pack quantity.
        /// </summary>
        public List<SamplingContainerDetailQueryDTO> SearchSamplingDetailInfo(string shippingContainerId)
        {
            var order = _repo.Get<shipping_container>(p => p.SHIPPING_CONTAINER_ID == shippingContainerId, false);
            if (order == null)
                return new List<SamplingContainerDetailQueryDTO>() { };
            if (!new List<int>() { ShippingContainerStatus.Pick, ShippingContainerStatus.Review }.Contains(order.STATUS.Value))
                return new List<SamplingContainerDetailQueryDTO>() { };
            // In Review status the sampling container is only read, not created.
            if (order.STATUS.Value == ShippingContainerStatus.Pick)
            {
                CreateSamplingContainer(order);
            }

            var samplingContainerModel = _repo.Get<sampling_container>(p => p.SHIPPING_CONTAINER_ID == shippingContainerId, false);
            var detailModel = _repo.GetByQuery<sampling_container_detail>(p => p.SAMPLING_CONTAINER_ID == samplingContainerModel.SAMPLING_CONTAINER_ID, true, false);
            if (detailModel == null || !detailModel.Any())
                return new List<SamplingContainerDetailQueryDTO>() { };
            // The task is created only once details exist, after the empty-detail return above.
            CreateSamplingContainerTask(samplingContainerModel, order);
            var detailResult = new List<SamplingContainerDetailQueryDTO>();
            WmsAutoMapper.Mapper.Map<List<sampling_container_detail>, List<SamplingContainerDetailQueryDTO>>(detailModel, detailResult);

            // The key formats the pack quantity with six decimals, so 12 and 12.000000 share a
            // key. Two lines of one SKU and pack with quantities 5 and 7 merge into one row of 12;
            // name and unit come from the group's first line.
            return detailResult.Select(p => new { Key = CommonMethod.GenerateUniqueKey(new[] { p.OWNER_ID, p.SKU_ID, p.PACK_ID, p.PACK_QTY.Value.ToString("F6") }), Obj = p })
                    .GroupBy(p => p.Key).Select(n =>
                    {
                        var value = n.First().Obj;
                        return new SamplingContainerDetailQueryDTO()
                        {
                            OWNER_ID = value.OWNER_ID,
                            SKU_ID = value.SKU_ID,
                            SKU_NAME = value.SKU_NAME,
                            PACK_ID = value.PACK_ID,
                            PACK_QTY = value.PACK_QTY,
                            UOM_ID = value.UOM_ID,
                            SCONTAINER_QTY = n.Sum(m => m.Obj.SCONTAINER_QTY)
                        };
                    }).ToList();
        }

        /// <summary>
        /// Builds the sampling container, one detail line per shipping container detail, and one
        /// status row per code, then commits them all together. An ID already stored on the order
        /// is used as it is; otherwise a new number gets its check code appended.
        /// </summary>
        /// <summary>
        /// Creates the New (STATUS 10) sampling task of the sampling container, as ShippingContainerService
        /// builds it, unless the container already has one; marks the container as having a task.
        /// </summary>
        private void CreateSamplingContainerTask(sampling_container samplingContainer, shipping_container order)
        {
            // At most one task per sampling container; when one exists nothing is written or
            // committed.
            if (_repo.Get<sampling_container_task>(x => x.SAMPLING_CONTAINER_ID == samplingContainer.SAMPLING_CONTAINER_ID, false) != null)
            {
                return;
            }
            var task = new sampling_container_task()
            {
                WH_ID = order.WH_ID,
                SAMPLING_TASK_ID = _unity.Resolve<NextNumGenService>().GenNextNumStr("SAMPLING_CONTAINER_TASK", null),
                STATUS = 10,
                CUSTOMER_ID = order.CUSTOMER_ID,
                CUSTOMER_NAME = order.CUSTOMER_NAME,
                IS_SAMPLING_DETAIL = "N",
                SAMPLING_CONTAINER_ID = samplingContainer.SAMPLING_CONTAINER_ID,
                SHIPPING_CONTAINER_ID = order.SHIPPING_CONTAINER_ID,
                IS_VALUABLE = string.IsNullOrEmpty(samplingContainer.IS_VALUABLE) ? "N" : samplingContainer.IS_VALUABLE,
                CREATED_BY = LoginUser.UserID,
                CREATED_DATE = DateTime.Now,
                UPDATED_BY = LoginUser.UserID,
                UPDATED_DATE = DateTime.Now
            };
            _repo.Insert(task);
            // The flag update and the task insert are committed together.
            samplingContainer.IS_SAMPLING_TASK = "Y";
            _repo.Update(samplingContainer);
            _unitOfWork.Commit(true);
        }

        /// <summary>
        /// Idempotent: repeated calls from SearchSamplingDetailInfo return early once the sampling
        /// container exists.
        /// </summary>
        private void CreateSamplingContainer(shipping_container order)
        {
            // A stored SAMPLING_CONTAINER_ID is reused; otherwise the next number N gets
            // ComputeCheckCode(N) appended, consuming a number even if nothing is then inserted.
            var samplingContainerId = order.SAMPLING_CONTAINER_ID;
            var genService = _unity.Resolve<NextNumGenService>();
            if (string.IsNullOrEmpty(samplingContainerId))
            {
                var billNextNum = genService.GenNextNumStr("SAMPLING_CONTAINER", null);
                samplingContainerId = billNextNum + billNextNum.ComputeCheckCode();
            }
            // Returns before building anything when this ID already has a sampling container.
            var sampling = _repo.GetByID<sampling_container>(samplingContainerId);
            if (sampling != null)
            {
                return;
            }
            var consumerInfo = _repo.Get<customer>(customer => customer.CUSTOMER_ID == order.CUSTOMER_ID, false);
            var samplingContainer = new sampling_container()
            {
                WH_ID = order.WH_ID,
                SAMPLING_CONTAINER_ID = samplingContainerId,
                SHIPPING_CONTAINER_ID = order.SHIPPING_CONTAINER_ID,
                STATUS = 10,
                CONTAINER_BINDING_TYPE = order.CONTAINER_BINDING_TYPE,
                CUSTOMER_ID = order.CUSTOMER_ID,
                CUSTOMER_NAME = order.CUSTOMER_NAME,
                TOTAL_QTY = order.TOTAL_QTY,
                TOTAL_SAMPLING_QTY = 0,
                IS_VALUABLE = "N",
                IS_SAMPLING_TASK = "N",
                CREATED_BY = LoginUser.UserID,
                CREATED_DATE = DateTime.Now,
                UPDATED_BY = LoginUser.UserID,
                UPDATED_DATE = DateTime.Now
            };
            var details = new List<sampling_container_detail>();
            var orderDetails = _repo.GetByQuery<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == order.SHIPPING_CONTAINER_ID, true, false);
            // Grouping by owner and SKU reads the SKU and its pack detail once per group, not once
            // per detail line.
            var skus = orderDetails.GroupBy(n => new { n.OWNER_ID, n.SKU_ID });
            foreach (var sku in skus)
            {
                var skuModel = _repo.GetByID<SCM.WMS7.Model.Models.sku>(sku.Key.OWNER_ID, sku.Key.SKU_ID);
                // A SKU counts as valuable when its SKU_FEATURES text contains "10"; any valuable
                // SKU marks the whole sampling container valuable.
                var isValuable = !string.IsNullOrEmpty(skuModel.SKU_FEATURES) && skuModel.SKU_FEATURES.Contains("10") ? "Y" : "N";
                if (isValuable == "Y")
                    samplingContainer.IS_VALUABLE = "Y";
                var packDetail = CacheMethod.GetPackDetail(skuModel.PACK_ID, "3", _unity);
                // The pack quantity falls back to 1 when the pack detail is missing or its
                // PACK_QTY is not positive.
                var packQty = packDetail?.PACK_QTY > 0 ? packDetail.PACK_QTY.Value : 1m;
                foreach (var detail in sku)
                {
                    var newDetail = new sampling_container_detail()
                    {
                        WH_ID = order.WH_ID,
                        SAMPLING_CONTAINER_ID = samplingContainer.SAMPLING_CONTAINER_ID,
                        LINE_ID = detail.LINE_ID,
                        PICK_ID = detail.PICK_ID,
                        SHIPPING_ORDER_ID = detail.SHIPPING_ORDER_ID,
                        EXTERNAL_ORDER_ID = detail.EXTERNAL_ORDER_ID,
                        WAVE_ID = detail.WAVE_ID,
                        SKU_ID = detail.SKU_ID,
                        OWNER_ID = detail.OWNER_ID,
                        SKU_NAME = detail.SKU_NAME,
                        SCONTAINER_QTY = detail.SCONTAINER_QTY,
                        LOT = detail.LOT,
                        PACK_ID = skuModel.PACK_ID,
                        UOM_ID = packDetail.UOM_ID,
                        PACK_QTY = packQty,
                        SAMPLING_SKU_QTY = 0,
                        VALUABLE_SKU_QTY = 0,
                        IS_VALUABLE = isValuable,
                        CREATED_BY = LoginUser.UserID,
                        CREATED_DATE = DateTime.Now,
                        UPDATED_BY = LoginUser.UserID,
                        UPDATED_DATE = DateTime.Now
                    };
                    details.Add(newDetail);
                }
            }
            _repo.Insert(samplingContainer);
            // Details are inserted sorted by LINE_ID.
            _repo.BatchInsert(details.OrderBy(d => d.LINE_ID).ToArray());

            // One status row per code in the SamplingContainerStatus dictionary; each key is
            // parsed as both status and sequence, so a non-numeric key makes int.Parse throw.
            var statusDic = CommonMethod.GetSysCodeDictonary("SamplingContainerStatus", _unity, null);
            foreach (var model in statusDic)
            {
                var statusModel = new sampling_container_status()
                {
                    GUID = Guid.NewGuid().ToString("N"),
                    WH_ID = order.WH_ID,
                    ORDER_ID = samplingContainer.SAMPLING_CONTAINER_ID,
                    STATUS = int.Parse(model.Key),
                    STATUS_NAME = model.Value,
                    SEQ_NO = decimal.Parse(model.Key)
                };
                // Only the status-10 row gets an executor and timestamps, recording the creation
                // step as done.
                if (statusModel.STATUS == 10)
                {
                    statusModel.EXECUTE_BY = LoginUser.UserID;
                    statusModel.EXECUTE_B_DATE = DateTime.Now;
                    statusModel.EXECUTE_E_DATE = DateTime.Now;
                }
                AutoFillModelData(statusModel);
                _repo.Insert(statusModel);
            }

            // Links the shipping container to its sampling container; SCONTAINER_UDF10 is filled
            // with the same ID only when it is empty.
            order.SAMPLING_CONTAINER_ID = samplingContainer.SAMPLING_CONTAINER_ID;
            if (string.IsNullOrEmpty(order.SCONTAINER_UDF10))
            {
                order.SCONTAINER_UDF10 = order.SAMPLING_CONTAINER_ID;
            }
            // A single commit writes the container, its details, the status rows and the order
            // changes together.
            _unitOfWork.Commit(true);
        }
    }
}
