/*
 * Implements the replenish-and-allocate exceed-allocation strategy for a wave. Before allocating,
 * it checks the replenishment template and the stock-up rules, and it maps pre-allocated inventory
 * onto replenishment inventory. Init stores the pending replenishment inventory and the trace
 * fields, padded with SKU_ID and LOC. When the template's tracking fields go beyond the lot
 * fields, InnerToRepInvs splits each pre-allocated row into groups of original inventory,
 * subtracts quantity held by unconfirmed replenishment tasks, and spreads the row's available
 * quantity over those groups. Whether that rebuild is needed is computed once and cached.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv.UnholdInventory;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.Common.Processor.WaveProcessor.ExceedAllocate.SkuRep;
using System.Collections.Generic;
using System.Linq;
using System;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor.ExceedAllocate
{
    /// <summary>
    /// 补货分配一体化策略
    /// </summary>
    public class WaveStockupExceedAllocateProcess : WaveExceedAllocateBaseProcess
    {
        string[] traceFields;
        UnconfirmReplenishmentInventory unconfirmReplenishmentInventory;

        /// <summary>
        /// Cache for IsNeedBuildInv: it is null until first read, then fixed for the life of this
        /// instance.
        /// </summary>
        bool? isNeedBuildInv; 

        public WaveStockupExceedAllocateProcess(IWmsWorkContext unity, CacheOwnerInfo ownerInfo, CacheWaveTemplateData waveTemplateData, IWaveRelatedData relatedData) :
            base(unity, ownerInfo, waveTemplateData, relatedData)
        {
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public void Init(List<string> traceFields, UnconfirmReplenishmentInventory unconfirmReplenishmentInventory)
        {
            this.unconfirmReplenishmentInventory = unconfirmReplenishmentInventory;
            // FillDefaultFields adds to the caller's list in place before the copy is made, so the
            // passed list also gains SKU_ID and LOC.
            FillDefaultFields(traceFields);
            this.traceFields = traceFields.ToArray();
        }


        protected override ReplenishmentPreViewRequestDTO FillRepView(vinventory inv, ReplenishmentPreViewRequestDTO replenishmentPreViewRequestDTO)
        {
            // If Init was never called, the trace fields default to SKU_ID and LOC only, and the
            // stored unconfirmed inventory is kept.
            if(traceFields == null)
            {
                Init(new List<string>(), unconfirmReplenishmentInventory);
            }
            LotAttributeDTO dto = new LotAttributeDTO() ;
            // Copies only the trace fields from the inventory row into the lot, so the preview
            // request carries just those attributes.
            dto.Extend(inv, includeFields: traceFields);
            replenishmentPreViewRequestDTO.Lot = dto;
            return replenishmentPreViewRequestDTO;
        }

        /// <summary>
        /// 验证：
        /// 1、补货模板没有分配过的库存
        /// 2、补货模板必须包含备货规则的跟踪字段
        /// 3、先补货：补货方式只支持整托盘
        /// </summary>
        protected override void Validation()
        {
            CheckUnHoldInv();
            CheckTrackingFields();
            CheckSkuRepType();
        }


        /// <summary>
        /// 补货模板不能开启分配占用
        /// </summary>
        private void CheckUnHoldInv()
        {
            if (ReplenishmentTemplate.IsNeedAllocatedInv())
                throw new BusinessException(string.Format(C.R("Outbound_001261"), ReplenishmentTemplate.REPLENISHMENT_TEMPLATE_ID, C.R(ReplenishmentTemplate.REPLENISHMENT_EDIT_SETTING)));
        }


        private void CheckSkuRepType()
        {
            var waveTemplate = waveTemplateData.GetWaveTemplate();
            // Applies only when the wave template does not use replenish-first exceed allocation.
            // In that case any stock-up rule whose target location type is Tray is rejected, and
            // the error names the first one found.
            if (!waveTemplate.IsExceedAllocateRepPriority())
            {
                //检查备货规则
                var skuRep = exceedSkuReps.FirstOrDefault(n => n.SkuRep.TO_LOC_TYPE == SkuReplenishmentToLocType.Tray.OrdinalCode());

                if (skuRep != null)
                    throw new BusinessException(
                        string.Format(C.R("[{0}]{1}波次备货[{2}]{3}设置{4}时,只支持超量分配(先补货)"),
                        C.R("WAVE_TEMPLATE_ID"), waveTemplate.WAVE_TEMPLATE_ID,
                        C.R("SKU_ID"), skuRep.SkuRep.SKU_ID, SkuReplenishmentToLocType.Tray.GetDescription()));
            }
        }

        /// <summary>
        /// 验证跟踪字段
        /// </summary>
        private void CheckTrackingFields()
        {
            var waveTemplate = waveTemplateData.GetWaveTemplate();
            // traceFields must be set by Init before this runs. In replenish-first mode every
            // trace field must also be a template tracking field, with SKU_ID and LOC added to
            // both sides. An extra trace field raises an error, while extra template fields are
            // allowed.
            if (waveTemplate.IsExceedAllocateRepPriority())//验证跟踪字段
            {
                var fields = FillDefaultFields(ReplenishmentTemplate.GetReplenishmentTemplateTrackingFields());
                if (traceFields.Except(fields).Any())
                    throw new BusinessException(C.R("超量分配(先补货)时，补货模板[" + ReplenishmentTemplate.REPLENISHMENT_TEMPLATE_ID + "]必须包含备货规则[" + waveTemplate.STOCKUP_RULE_ID + "]跟踪字段"));
            }
        }

        /// <summary>
        /// 补充默认字段(SKU_ID、LOC)
        /// </summary>
        private static List<string> FillDefaultFields(List<string> traceFields)
        {
            // Mutates and returns the same list, so a caller that reuses the list sees the added
            // names.
            if (!traceFields.Contains("SKU_ID"))
                traceFields.Add("SKU_ID");
            if (!traceFields.Contains("LOC"))
                traceFields.Add("LOC");
            return traceFields;
        }



        /// <summary>
        /// 补库存备货：补货模板跟踪字段不是行项目字段(不包括显示字段)子集时
        /// </summary>
        private bool IsNeedBuildInv
        {
            get
            {
                if (!isNeedBuildInv.HasValue)
                    isNeedBuildInv = IsNeedReBuildInv();
                return isNeedBuildInv.Value;
            }
        }
        /// <summary>
        ///  补库存备货：补货模板跟踪字段不是行项目字段(不包括显示字段)子集时
        /// </summary>
        /// <returns></returns>
        private bool IsNeedReBuildInv()
        {
            if (trackingLotFields == null)
                return false;

            if (string.IsNullOrEmpty(ReplenishmentTemplate.TRACKING))
                return false;

            // Example: TRACKING "SKU_ID,LOT01,LPN_ID" with lot fields SKU_ID and LOT01 gives true
            // only if uniqueKeyFields lacks LPN_ID. LPN_ID is removed before the name comparison
            // and checked separately.
            List<string> trackings = ReplenishmentTemplate.TRACKING.Split(',').ToList();
            bool isHaveLpn = false;
            if (trackings.Contains("LPN_ID"))
            {
                isHaveLpn = true;
                trackings.Remove("LPN_ID");
            }
            // The check compares names. Any template field missing from the lot fields gives true.
            return trackings.Except(trackingLotFields).Any() || ((isHaveLpn && !uniqueKeyFields.Contains("LPN_ID")));
        }


        /// <summary>
        /// 补库存备货：获取补货模板跟踪字段比行项目字段(不包括显示字段)多出的字段
        /// </summary>
        /// <param name="trackingLotFields"></param>
        /// <returns></returns>
        protected override List<string> GetDiffFields(string[] trackingLotFields)
        {
            // Returns null when no rebuild is needed. Otherwise it returns the template tracking
            // fields that are not in the given lot fields, dropping LPN_ID when it is already a
            // unique-key field.
            if (!IsNeedBuildInv)
                return null;
            List<string> trackings = ReplenishmentTemplate.TRACKING.Split(',').ToList();
            if (uniqueKeyFields.Contains("LPN_ID"))
                trackings.Remove("LPN_ID");
            return trackings.Except(trackingLotFields).ToList();
        }

        /// <summary>
        /// 查找备货规则库存的原始库存
        /// 1、补货模板不是(库存查询字段 + 补货模板分组字段)子集时，需要重建原始库存，因为备货后的库存较少
        /// 找不到原始库存抛异常(正常情况不会出现)
        /// </summary>
        private List<vinventory> ReBuildInvs(vinventory inv)
        {
            // An inventory row with no original rows in invDataRelations stops the whole mapping
            // with an error.
            List<vinventory> resultInvs = invDataRelations.Get(inv);
            if (resultInvs.Count == 0)
                throw new BusinessException("库存" + C.R(inv.SKU_ID) + "[" + inv.SKU_ID + "]" + C.R(inv.LOC) + "[" + inv.LOC + "]找不到原始库存");
            return resultInvs;
        }


        /// <summary>
        /// 库存预分配到补货库存
        /// 补货模板不是(库存查询字段 + 补货模板分组字段)子集时，需要重建原始库存，因为备货后的库存较少
        /// </summary>
        protected override Dictionary<vinventory, List<vinventory>> InnerToRepInvs(List<vinventory> invs, LotAttributeDTO trackingLot, string[] trackingLotFields)
        {
            Dictionary<vinventory, List<vinventory>> dict = null;
            // Without a rebuild, each row with positive available quantity maps to itself, and
            // rows at zero or below are dropped.
            if (!IsNeedBuildInv)
            {
                //补货模板跟踪字段是 行项目 子集，直接返回
                dict = invs.Where(n => n.AVAILABLE_QTY > 0).ToDictionary(n => n, n => new List<vinventory>() { n });
                return dict;
            }

            // The group key fields are the unique-key fields plus the extra tracking fields, and
            // repFields keeps the original names.
            List<string> fields = uniqueKeyFields.ToList();
            fields.AddRange(diffFields);
            string[] repFields = fields.ToArray();
            Dictionary<string, decimal> repInvQtyDict;
            //兼容：给补货拣货库存加上待取消和待确认库存
            //问题：拣货库存信息被预占了，无法触发补货
            if (invs.Count > 0)
            {
                string[] unconfirmRepFields = repFields;
                int index = fields.IndexOf("LPN_ID");
                // Renames LPN_ID and LOC to FROM_LPN_ID and FROM_LOC, so keys built from
                // unconfirmed replenishment rows line up with keys built from inventory rows with
                // repFields. fields is changed here, but repFields was copied earlier.
                if (index >= 0) fields[index] = "FROM_LPN_ID";
                index = fields.IndexOf("LOC");
                if (index >= 0) fields[index] = "FROM_LOC";
                unconfirmRepFields = fields.ToArray();
                // Pending replenishment rows are fetched by the first row's SKU_ID only, and each
                // key sums REP_TASK_QTY across its rows.
                repInvQtyDict =
                    unconfirmReplenishmentInventory
                    .Get(invs.First().SKU_ID)
                    .GroupBy(n => CommonMethod.GenerateUniqueKey(n, unconfirmRepFields))
                    .ToDictionary(n => n.Key, n => n.Sum(m => m.REP_TASK_QTY.Value));
            }
            else
            {
                repInvQtyDict = new Dictionary<string, decimal>();
            }


            dict = new Dictionary<vinventory, List<vinventory>>();
            foreach (var item in invs)
            {
                // Rows with zero available quantity are skipped.
                if (item.AVAILABLE_QTY != 0)
                {
                    decimal avaQty = item.AVAILABLE_QTY.Value;//原始预分配库存数量
                    var grps = ReBuildInvs(item).GroupBy(n => CommonMethod.GenerateUniqueKey(n, repFields));//需要从库存表查原始库存(补货模板不是行项目库存的子集时)
                    foreach (var grp in grps)
                    {
                        vinventory invTemp = new vinventory();
                        invTemp.Extend(item);
                        invTemp.INV_QTY = grp.Sum(n => n.INV_QTY);
                        invTemp.AVAILABLE_QTY = grp.Sum(n => n.AVAILABLE_QTY);
                        if (repInvQtyDict.ContainsKey(grp.Key))
                            invTemp.AVAILABLE_QTY = invTemp.AVAILABLE_QTY - repInvQtyDict[grp.Key];
                        // The group can never take more than the remaining budget. If pending
                        // quantity pushed the group below zero, the group takes nothing.
                        var tempQty = Math.Min(avaQty, Math.Max(0, invTemp.AVAILABLE_QTY.Value));

                        invTemp.AVAILABLE_QTY = tempQty;
                        // Example: a row with 10 available has groups holding 6 and 8, with 2
                        // pending on the second. The first group takes 6, leaving 4. The second
                        // has 8 − 2 = 6 and takes 4, leaving 0, so the loop stops.
                        avaQty = avaQty - tempQty;

                        if (invTemp.AVAILABLE_QTY != 0)
                        {
                            // Only the extra tracking fields are copied from the first original
                            // row, so the new row keeps the pre-allocated row's other attributes.
                            // Groups that end at zero are not added.
                            invTemp.Extend(grp.First(), includeFields: diffFields.ToArray());//使用备货规则的库存替换
                            dict.Add(invTemp, grp.ToList());

                            if (avaQty == 0)
                                break;
                        }
                    }
                }
            }
            return dict;
        }
    }
}
