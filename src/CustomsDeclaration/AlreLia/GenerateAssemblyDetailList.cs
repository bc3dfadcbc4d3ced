/*
 * Builds assembly detail lists for an assembly order from its component pick details, matched
 * against the active BOM of the order's assembled SKU. A caller constructs it with the order data,
 * repository and lot cache. It then calls Init with a LOT_ATTR09 value and the requested
 * components, and optionally SetDetailInv. Last, it calls GenerateData for one detail, or
 * GenerateDatas for one detail per LOT_ATTR09 group of the picks it passes in. Lots are resolved
 * through lotData, whose Register call selects the lot that the following GetLot() returns, so
 * each lookup registers first. GenerateData checks the picks, spreads quantities over them, and
 * may replace an empty LOT_ATTR09 with a GUID exposed through AssemblyDetailUniqueNumber.
 */
using SCM.WMS7.Service.Common.Processor.AssemblyProcessor;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;


namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    public partial class GenerateAssemblyDetailList : Common.Processor.GenerateAssemblyOrderProcessor.IGenerateAssemblyDetailListProcessor {
        private IAssemblyOrderRelatedData relatedData;
        /// <summary>
        /// Lot cache used in two ways: Register(lot) selects a lot that the parameterless GetLot()
        /// then returns, while GetLot(lot) looks one up directly.
        /// </summary>
        private CacheLotData lotData;
        private CrudRepositoryBase repo;
        /// <summary>
        /// Set by Init; if it is empty when GenerateData runs, SetLot replaces it with a new GUID,
        /// which then stays for later calls on this instance.
        /// </summary>
        private string lotAttr09;
        private List<AssemblyOrderAssemblyApiDTO> assemblys;
        private IWmsWorkContext unity;
        /// <summary>
        /// Assigned only by SetLot when it generates a LOT_ATTR09, so it stays null when the caller
        /// supplied one.
        /// </summary>
        private string assemblyDetailUniqueNumber;
        /// <summary>
        /// Placed by reference in every generated detail's Inv; null unless SetDetailInv ran first.
        /// </summary>
        private InvKeyDTO detailInv;
        public GenerateAssemblyDetailList(IAssemblyOrderRelatedData relatedData, CrudRepositoryBase repo,CacheLotData lotData, IWmsWorkContext unity) {
            this.repo = repo;
            this.relatedData = relatedData;
            this.lotData = lotData;
            this.unity = unity;
        }
        public string AssemblyDetailUniqueNumber => assemblyDetailUniqueNumber;
        /// <summary>
        /// Must run before GenerateData, because both pick queries read assemblys and GetPicks
        /// compares lots against lotAttr09.
        /// </summary>
        public void Init(string lotAttr09, List<AssemblyOrderAssemblyApiDTO> assemblys) {
            this.lotAttr09 = lotAttr09;
            this.assemblys = assemblys;
        }

        public void SetDetailInv(InvKeyDTO detailInv) {
            this.detailInv = detailInv;
        }

        /// <summary>
        /// Builds one detail per LOT_ATTR09 group of the given picks. Only groups whose SKU set
        /// equals the BOM component set are kept, and only if every SKU in them has at least one
        /// BOM quantity picked. With no active BOM the component set is empty, so every group is
        /// skipped and the result is empty.
        /// </summary>
        public List<AssemblyDetailList> GenerateDatas(List<assembly_pick_detail> assemblyPickDetails) {
            var details = new List<AssemblyDetailList>();
            // 取得组装单头
            assembly_order order = relatedData.GetOrder();
            // 获取组装件的所有子件货品
            List<string> bomSkuIds = GetBomDetails(order.SKU_ID, order.OWNER_ID).Select(s => s.COMPONENT_SKU_ID).Distinct().ToList();
            // 获取组装单的所有组件
            var bomDetails = relatedData.GetBomDetails();
            // 根据外部批次属性条件分组
            foreach (var assemblyPickOfLotGrps in assemblyPickDetails.GroupBy(g =>
                     {
                         // Register has to come before GetLot(), since the grouping key reads the
                         // lot it just selected.
                         lotData.Register(g.LOT);
                         return lotData.GetLot().LOT_ATTR09;
                     })) {
                // 取得这批次下的拣货明细货品列表
                var skuIds = assemblyPickOfLotGrps.Select(s => s.SKU_ID).Distinct().ToList();
                // 判断品种是否相等
                if (bomSkuIds.Count != skuIds.Count ||
                    bomSkuIds.Except(skuIds).Count() > 0)
                    continue;
                // isComplete becomes true only after a SKU passes; a later SKU below its BOM
                // quantity sets it back to false and stops the loop, so one short SKU drops the
                // whole group.
                var isComplete = false;
                var quantities = new List<decimal>();
                // 逐条明细筛选取数:取数的时候需要按照组件每个货品平均取，对最少的货品进行取数
                foreach (var assemblyPick in assemblyPickOfLotGrps.GroupBy(g => g.SKU_ID)) {
                    //计算组装数量
                    decimal bomQty = bomDetails.FirstOrDefault(f => f.SKU_ID == assemblyPick.Key).BOM_QTY.GetValueOrDefault();
                    // 计算拣货数
                    decimal pickQty = assemblyPick.Sum(s => s.PICKED_QTY.GetValueOrDefault());
                    // Fewer picked than one BOM quantity cannot make even one unit.
                    if (pickQty < bomQty) {
                        isComplete = false;
                        break;
                    }
                    // 计算可组装数量
                    decimal surplus = pickQty % bomQty;
                    // Rounds down to whole units: picked 7 with BOM 2 leaves surplus 1, so 6 / 2 =
                    // 3 units for this SKU.
                    if (surplus > 0) pickQty -= surplus;
                    quantities.Add(pickQty / bomQty);
                    isComplete = true;
                }
                if (isComplete) {
                    // The group's AssembledQty is the smallest per-SKU count (3 and 5 give 3),
                    // while Picks records each pick with its full PICKED_QTY, not only the part
                    // that count uses.
                    details.Add(new AssemblyDetailList() {
                        Picks = assemblyPickOfLotGrps.ToDictionary(t => t, v => v.PICKED_QTY.GetValueOrDefault()),
                        Detail = new AssemblyDetailInList() {
                            AssembledQty = quantities.Min(m => m),
                            Inv = detailInv,
                            Lot = new LotAttributeEditDTO() {
                                LOT_ATTR09 = assemblyPickOfLotGrps.Key
                            }
                        }
                    });
                }
            }

            return details;
        }

        /// <summary>
        /// Builds a single detail for lotAttr09 from the components in assemblys, after checking
        /// that picks exist and cover exactly the BOM's component SKUs. The picks are gathered
        /// before SetLot, so when no LOT_ATTR09 was given GetPicks matches nothing. In that case
        /// the quantities come from manual picks, which are then tagged with the new GUID.
        /// </summary>
        public AssemblyDetailList GenerateData() {
            // 取得组装单头
            assembly_order order = relatedData.GetOrder();
            // 获取子件货品
            List<string> bomSkuIds = GetBomDetails(order.SKU_ID, order.OWNER_ID).Select(s => s.COMPONENT_SKU_ID).Distinct().ToList();
            // 获取组装单的所有组件
            var bomDetails = relatedData.GetBomDetails();
            // 获取组装单的已拣货明细（包括部分组装）
            var picks = GetPicks();
            //获取人工组装的拣货明细
            var manualPickDatas = GetManualPickDatas();
            //检查是否存在拣货数据
            CheckPicksExist(picks, manualPickDatas);
            // 检查拣货明细的品种是否与组装件相同,没有子件就不用拣货
            CheckAssemblyIsMatch(bomSkuIds, picks, manualPickDatas);
            // 存储组装数量的list
            var quantities = new List<decimal>();
            //组装件明细
            var details = new Dictionary<assembly_pick_detail, decimal>();

            // Runs after both pick queries, which still see the caller's LOT_ATTR09;
            // AddManuPickData below writes the value as set here.
            SetLot();

            // 根据要组装的子件逐一组装
            foreach (var assemblyInfo in assemblys) {
                // 获取当前组装件已拣货的组件信息:当通过批定明细ID、组装件ID、子件货品等找不到指定的拣货明细是需要查找拣货明细属性三对应的数据
                // 如果外部批次不为空则优先取该外部批次的数据

                var externalLots = new List<string>();
                // Only non-empty external lots count; with none, all picks of the SKU are used
                // regardless of external lot.
                if (!assemblyInfo.AssemblyExtendInfos.IsEmpty())
                    externalLots = assemblyInfo.AssemblyExtendInfos.Where(w => !string.IsNullOrEmpty(w.ExternalLot))
                        .Select(s => s.ExternalLot)
                        .Distinct()
                        .ToList();

                var skuPicks = picks.Where(f => f.SKU_ID == assemblyInfo.SkuId).ToList();

                if (!externalLots.IsEmpty()) {
                    // A pick whose lot is not found yields null, which never matches, because
                    // externalLots holds only non-empty values.
                    skuPicks = skuPicks.Where(w => externalLots.Contains(lotData.GetLot(w.LOT)?.EXTERNAL_LOT))
                        .ToList();
                }

                // The first matching pick decides which BOM line, by LINE_ID, supplies bomQty; a
                // manual pick is used only when there is none.
                var assemblyPick = skuPicks.FirstOrDefault();

                var skuManualPicks = manualPickDatas.Where(f => f.SKU_ID == assemblyInfo.SkuId).ToList();

                if (!externalLots.IsEmpty()) {
                    skuManualPicks = skuManualPicks.Where(w => externalLots.Contains(lotData.GetLot(w.LOT)?.EXTERNAL_LOT))
                        .ToList();
                }

                // Throws when neither kind of pick remains for this SKU after the external-lot
                // filter.
                if (assemblyPick == null) {
                    if (skuManualPicks.IsEmpty()) throw new BusinessException($"货品ID[{assemblyInfo.SkuId}],批次属性[{lotAttr09}]无可处理的拣货明细!");
                    assemblyPick = skuManualPicks.FirstOrDefault();
                }
                // 检查外部批次
                CheckExternalLotQty(skuManualPicks, skuPicks, assemblyInfo);

                // 剩余组装数量
                decimal surplus = assemblyInfo.AssemblyQty;
                // 获取子件bom对应的信息
                decimal bomQty = bomDetails.FirstOrDefault(f => f.LINE_ID == assemblyPick.LINE_ID).BOM_QTY.GetValueOrDefault();
                // 检查子件是否超量
                CheckAssemblyBomQty(bomQty, surplus, assemblyPick);
                // 计算组装数量
                decimal assemblyQty = CalculationAssemblyQty(bomQty, surplus);
                // CheckAssemblyBomQty keeps AssemblyQty at or below bomQty, so for a positive
                // bomQty the count added here is 1; the detail's AssembledQty is the largest count
                // in this list.
                quantities.Add(assemblyQty);

                // 组装子件
                decimal pickQty = skuPicks.Sum(s => s.PICKED_QTY.GetValueOrDefault());
                // 特殊处理:支持部分子件因为拣货要用箱规拣,导致超配数的子件组装拣货
                if (surplus > pickQty) AddManuPickData(skuManualPicks, details, pickQty, assemblyInfo);

                // When the LOT_ATTR09 picks hold less than AssemblyQty, manual picks have already
                // covered the shortfall and this loop uses every pick in full; e.g. AssemblyQty 5
                // with 3 picked takes 2 from manual picks, then 3 here.
                foreach (var pick in skuPicks) {
                    // Uses only the unassembled part of each pick, PICKED_QTY (assembly moves it
                    // to ASSEMBLED_QTY), and never more than what is still needed; e.g. 6 left
                    // picked, 9 needed gives 6, leaving 3.
                    decimal qty = Math.Min(pick.PICKED_QTY.GetValueOrDefault(), surplus);
                    surplus -= qty;
                    details.Add(pick, qty);
                    // Stops once the need is met, so the remaining picks of the SKU stay out of
                    // details.
                    if (surplus == 0) break;
                }
            }

            // The lot is filed under lotAttr09, which SetLot has filled if it was empty, and is
            // marked SKU_PROPERTY OK.
            return new AssemblyDetailList() {
                Picks = details,
                Detail = new AssemblyDetailInList() {
                    AssembledQty = quantities.Max(m => m),
                    Inv = detailInv,
                    Lot = new LotAttributeEditDTO() {
                        LOT_ATTR09 = lotAttr09,
                        SKU_PROPERTY = "OK"
                    }
                }
            };
        }

        /// <summary>
        /// Applies only when the component names external lots: the PICKED_QTY of both lists' picks
        /// whose EXTERNAL_LOT is among them must reach AssemblyQty, or a BusinessException is
        /// thrown; e.g. AssemblyQty 4 against 3 picked fails.
        /// </summary>
        private void CheckExternalLotQty(List<assembly_pick_detail> manualAssemblyPicks, List<assembly_pick_detail> assemblyPicks, AssemblyOrderAssemblyApiDTO assemblyInfo) {
            var allAssemblyPicks = new List<assembly_pick_detail>();
            allAssemblyPicks.AddRange(manualAssemblyPicks);
            allAssemblyPicks.AddRange(assemblyPicks);

            decimal assemblyQty = assemblyInfo.AssemblyQty;

            if (assemblyInfo.AssemblyExtendInfos.IsEmpty()) return;
            // 获取组装单的外部批次属性
            var externalLots = assemblyInfo.AssemblyExtendInfos.Where(w => !string.IsNullOrEmpty(w.ExternalLot))
                .Select(s => s.ExternalLot)
                .Distinct()
                .ToList();

            // With no picks or no named external lot there is nothing to compare.
            if (allAssemblyPicks.IsEmpty() || externalLots.IsEmpty()) return;

            var pickQty = allAssemblyPicks.Where(w => externalLots.Contains(lotData.GetLot(w.LOT)?.EXTERNAL_LOT)).Sum(s => s.PICKED_QTY.GetValueOrDefault());
            if (assemblyQty > pickQty)
                throw new BusinessException(
                    $"{C.R("ASSEMBLY_QTY")}:{assemblyQty}{C.R("大于")} {C.R("PICKED_QTY")}:{pickQty}");
        }

        /// <summary>
        /// A supplied LOT_ATTR09 is kept and leaves AssemblyDetailUniqueNumber unset; only a
        /// generated one becomes that number.
        /// </summary>
        private void SetLot() {
            if (string.IsNullOrEmpty(lotAttr09)) {
                lotAttr09 = GenerateLotAttr09();
                assemblyDetailUniqueNumber = lotAttr09;
            }
        }

        /// <summary>
        /// A new LOT_ATTR09 when none was given: it is also the assembly detail's unique number, so a new GUID.
        /// </summary>
        private string GenerateLotAttr09() => CommonMethod.GenerateGUID();

        /// <summary>
        /// 计算组装数量,组装数量最小为BOM数量的倍数
        /// </summary>
        /// <param name="bomQty">BOM数量</param>
        /// <param name="assemblyQty">组装数量</param>
        /// <returns>校对后的组装数量</returns>
        private decimal CalculationAssemblyQty(decimal bomQty, decimal assemblyQty) {
            // Returns the number of BOM units needed, rounded up with a minimum of one: 10 with
            // bomQty 4 leaves surplus 2, so 8 / 4 + 1 = 3; 3 is raised to 4 and gives 1.
            if (assemblyQty < bomQty) assemblyQty = bomQty;
            decimal surplus = assemblyQty % bomQty;
            bool is_add = false;
            if (surplus > 0) {
                is_add = true;
                assemblyQty -= surplus;
            }

            if (!is_add) return assemblyQty / bomQty;
            return assemblyQty / bomQty + 1;
        }

        /// <summary>
        /// 检查组装数量是否大于BOM数量
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckAssemblyBomQty(decimal bomQty, decimal assemblyQty, assembly_pick_detail assemblyPick) {
            // The scanned quantity for one component may not exceed its BOM line quantity.
            if (assemblyQty > bomQty)
                throw new BusinessException(
                    $"组装单[{relatedData.OrderId}],明细:[{assemblyPick.LINE_ID}],货品:[{assemblyPick.SKU_ID}],子件数量扫描[{assemblyQty}]大于BOM数量[{bomQty}]!");
        }

        /// <summary>
        /// 人工组装添加拣货明细
        /// </summary>
        private void AddManuPickData(List<assembly_pick_detail> manualPickDatas, Dictionary<assembly_pick_detail, decimal> assemblyPicks, decimal pickQty, AssemblyOrderAssemblyApiDTO assemblyInfo) {
            // Covers only the part of AssemblyQty that the LOT_ATTR09 picks lack; if the manual
            // picks run out first, the loop ends with surplus still positive and no error here.
            decimal surplus = assemblyInfo.AssemblyQty - pickQty;
            foreach (var m in manualPickDatas) {
                decimal qty = Math.Min(m.PICKED_QTY.GetValueOrDefault(), surplus);
                surplus -= qty;
                // Appends lotAttr09:qty to AMD_UDF6 on the pick entity itself, comma-separated
                // after any earlier entries; e.g. existing A:2, lotAttr09 B and qty 3 give
                // A:2,B:3.
                if (!string.IsNullOrEmpty(lotAttr09)) {
                    string split = null;
                    if (!string.IsNullOrEmpty(m.AMD_UDF6)) split = ",";
                    m.AMD_UDF6 += $"{split}{lotAttr09}:{qty}";
                }
                assemblyPicks.Add(m, qty);
                if (surplus == decimal.Zero) break;
            }
        }

        /// <summary>
        /// 获取拣货明细
        /// </summary>
        private List<assembly_pick_detail> GetPicks() {
            // Keeps picks whose lot has a non-blank LOT_ATTR09 equal to lotAttr09, whose SKU is a
            // requested component and whose status is Picked, PartPicked or PartAssemlby; with an
            // empty lotAttr09 nothing matches.
            var unCompleteStatus = new string[] { AssemblyOrderStatus.Picked.ToString(), AssemblyOrderStatus.PartPicked.ToString(), AssemblyOrderStatus.PartAssemlby.ToString() };
            var componentSkuIds = assemblys.Select(s => s.SkuId).Distinct().ToList();
            return relatedData.GetPickDetails().Where(w => {
                // Register selects the lot that GetLot() reads on the next line.
                lotData.Register(w.LOT);
                var lot = lotData.GetLot().LOT_ATTR09;
                return !string.IsNullOrWhiteSpace(lot) && lot == lotAttr09 && componentSkuIds.Contains(w.SKU_ID) && unCompleteStatus.Contains(w.ASSEMBLY_STATUS);
            }).ToList();
        }

        /// <summary>
        /// Counterpart of GetPicks: picks whose lot has a blank LOT_ATTR09 pass the same component
        /// and status filters here, whatever lotAttr09 holds.
        /// </summary>
        private List<assembly_pick_detail> GetManualPickDatas() {
            // 状态为 已拣货，部分拣货， 部分组装
            var unCompleteStatus = new string[] { AssemblyOrderStatus.Picked.ToString(), AssemblyOrderStatus.PartPicked.ToString(), AssemblyOrderStatus.PartAssemlby.ToString() };
            var componentSkuIds = assemblys.Select(s => s.SkuId).Distinct().ToList();
            return relatedData.GetPickDetails().Where(g => {
                lotData.Register(g.LOT);
                return string.IsNullOrWhiteSpace(lotData.GetLot().LOT_ATTR09)
                       && componentSkuIds.Contains(g.SKU_ID) && unCompleteStatus.Contains(g.ASSEMBLY_STATUS);
            })
                .ToList();
        }

        /// <summary>
        /// 检查组装件是否与子件相同
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckAssemblyIsMatch(List<string> bomSkuIds, List<assembly_pick_detail> picks, List<assembly_pick_detail> manualPickDatas) {
            // Compares the distinct SKUs of both pick kinds with the BOM components: the counts
            // must match and no BOM SKU may be missing, so any extra or absent SKU throws. With no
            // active BOM the BOM set is empty and any picks fail here.
            var pickSkuIds = picks.Select(s => s.SKU_ID).Union(manualPickDatas.Select(s => s.SKU_ID)).Distinct().ToList();
            if (bomSkuIds.Count != pickSkuIds.Count || bomSkuIds.Except(pickSkuIds).Count() > 0)
                throw new BusinessException($"组装单{relatedData.OrderId},子件货品{pickSkuIds.Plain(100, ",")},组装件货品{bomSkuIds.Plain(100, ",")} 品种数存在差异不能组装!");
        }

        /// <summary>
        /// 检查是否存在拣货明细
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckPicksExist(List<assembly_pick_detail> picks, List<assembly_pick_detail> manualPickDatas) {
            // Runs before CheckAssemblyIsMatch, so an order with no picks at all gets this message
            // instead of the SKU mismatch.
            if (picks.IsEmpty() && manualPickDatas.IsEmpty()) throw new BusinessException($"组装单{relatedData.OrderId}拣货明细不存在或已删除!");
        }

        /// <summary>
        /// Returns the components of the BOM marked IS_ACTIVE Y for this SKU and owner, or an empty
        /// list when there is none, which makes both SKU-set checks fail.
        /// </summary>
        private List<bom_detail> GetBomDetails(string skuId, string ownerId) {
            var bom = repo.Get<bom>(g => g.SKU_ID == skuId && g.OWNER_ID == ownerId && g.IS_ACTIVE == "Y", false);

            if (bom == null) return new List<bom_detail>();
            return repo.GetByQuery<bom_detail>(g => g.BOM_ID == bom.BOM_ID, true, false);
        }
    }
}
