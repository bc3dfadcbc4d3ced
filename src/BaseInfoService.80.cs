/*
 * Fills in the warehouse rule settings of a SKU edit DTO by walking a fixed chain of sources for
 * each field and stopping at the first non-empty value. For most rule IDs the order is: the SKU
 * rule record, then whatever the DTO already holds, then the SKU class hierarchy (smallest class,
 * else middle class or its parent), then the owner record, and finally the literal "STD". Some
 * fields use a shorter chain. Batch template, carton group and pack ID read the SKU record instead
 * of the rule record and get no "STD" default. Vendor tracking stops at the class level, and the
 * stock-up rule skips classes entirely. Serial and QC rules are resolved only under a flag, and
 * the two shelf-life day counts are computed from class percentage ratios rather than copied; the
 * method changes only the DTO passed in and returns nothing.
 */
namespace SCM.WMS7.Service
{
    using Quantum.FrameWorkCore.Common;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using System;
    using System.Data.Common;
    using System.Linq.Expressions;
    using MySqlConnector;

    using SCM.WMS7.Model.Models;

    using SCM.Configration.DTO.Edit;
    using SCM.Configration.IService;
    using SCM.WMS7.Service.IService;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Import;
    using SCM.WMS7.DTO.Show;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.DTO.Print;

    using SCM.Configration.Service.Expand;
    using SCM.WMS7.Service.Expand;
    using Quantum.FrameWorkCore.Utility;
    using Microsoft.AspNetCore.Http;
    using System.Net.Http;
    using Newtonsoft.Json;
    using Microsoft.AspNetCore.Http.Features;

    /// <summary>
    /// BaseInfoService.cs
    /// 增删改服务类
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 私有方法


        /// <summary>
        /// 设定商品默认规则值
        /// </summary>
        /// <param name="item"></param>
        private void SetSkuDefaultRule(SkuEditDTO item, owner ownerMode, sku skuModel, sku_rule skuRuleMode, sku_class minclass, sku_class centerclass, sku_class maxclass,WhFieldSettingDetailEditDTO whFieldSettingDetail= null)
        {
            // 商品码盘规则
            if (skuRuleMode != null && !string.IsNullOrEmpty(skuRuleMode.PALLETIZED_RULE_ID))
            {
                // A non-empty value on the SKU rule record replaces any value already on the DTO.
                // A caller-supplied ID therefore survives only when the rule record is null or
                // blank for this field.
                item.PALLETIZED_RULE_ID = skuRuleMode.PALLETIZED_RULE_ID;
            }
            // From here on, each fallback step runs only while the field is still null or empty.
            // The first source that supplies a value wins, and later sources never overwrite it.
            if (string.IsNullOrEmpty(item.PALLETIZED_RULE_ID))
            {
                // The smallest class is tried when SKU_CLASS_ID is set, minclass is not null and
                // minclass has a value. If any part of that test fails, the else branch still lets
                // the middle class supply the value. For example, with SKU_CLASS_ID set but
                // minclass.PALLETIZED_RULE_ID blank, a non-empty centerclass value is used,
                // provided SKU_CLASS_ID2 is set. A minclass passed while SKU_CLASS_ID is empty is
                // ignored.
                if (!string.IsNullOrEmpty(item.SKU_CLASS_ID) && minclass != null && !string.IsNullOrEmpty(minclass.PALLETIZED_RULE_ID))
                {
                    item.PALLETIZED_RULE_ID = minclass.PALLETIZED_RULE_ID;
                }
                else if (!string.IsNullOrEmpty(item.SKU_CLASS_ID2) && centerclass != null)
                {
                    // The middle class's own value is preferred. maxclass is consulted only when
                    // that value is blank and centerclass records a SKU_CLASS_ID_PARENT, so a
                    // maxclass passed without that parent link is ignored.
                    if (!string.IsNullOrEmpty(centerclass.PALLETIZED_RULE_ID))
                    {
                        item.PALLETIZED_RULE_ID = centerclass.PALLETIZED_RULE_ID;
                    }
                    else if (!string.IsNullOrEmpty(centerclass.SKU_CLASS_ID_PARENT) && maxclass != null && !string.IsNullOrEmpty(maxclass.PALLETIZED_RULE_ID))
                    {
                        item.PALLETIZED_RULE_ID = maxclass.PALLETIZED_RULE_ID;
                    }
                }
            }
            // The owner value is the last configured source. ownerMode is dereferenced here and in
            // the later blocks without a null check, so callers must pass a non-null owner.
            if (string.IsNullOrEmpty(item.PALLETIZED_RULE_ID) && !string.IsNullOrEmpty(ownerMode.PALLETIZED_RULE_ID))
            {
                item.PALLETIZED_RULE_ID = ownerMode.PALLETIZED_RULE_ID;
            }
            if (string.IsNullOrEmpty(item.PALLETIZED_RULE_ID))
            {
                // When no source supplies a palletizing rule, the literal "STD" is stored, so
                // PALLETIZED_RULE_ID is never empty after this point.
                item.PALLETIZED_RULE_ID = "STD";
            }

            // The serial-rule chain runs only when no field setting detail is passed or its
            // IS_FORBID_COVER is exactly "Y", compared case-sensitively. Any other value,
            // including null or "y", leaves SERIAL_RULE_ID as the caller supplied it, possibly
            // empty.
            if (whFieldSettingDetail == null || "Y" == whFieldSettingDetail.IS_FORBID_COVER)
            {
                // 商品序列号规则
                if (skuRuleMode != null && !string.IsNullOrEmpty(skuRuleMode.SERIAL_RULE_ID))
                {
                    // Inside this branch the serial rule uses the same precedence as the
                    // palletizing rule: rule record, the DTO's own value, smallest or
                    // middle/parent class, owner, then "STD".
                    item.SERIAL_RULE_ID = skuRuleMode.SERIAL_RULE_ID;
                }
                if (string.IsNullOrEmpty(item.SERIAL_RULE_ID))
                {
                    if (!string.IsNullOrEmpty(item.SKU_CLASS_ID) && minclass != null && !string.IsNullOrEmpty(minclass.SERIAL_RULE_ID))
                    {
                        item.SERIAL_RULE_ID = minclass.SERIAL_RULE_ID;
                    }
                    else if (!string.IsNullOrEmpty(item.SKU_CLASS_ID2) && centerclass != null)
                    {
                        if (!string.IsNullOrEmpty(centerclass.SERIAL_RULE_ID))
                        {
                            item.SERIAL_RULE_ID = centerclass.SERIAL_RULE_ID;
                        }
                        else if (!string.IsNullOrEmpty(centerclass.SKU_CLASS_ID_PARENT) && maxclass != null && !string.IsNullOrEmpty(maxclass.SERIAL_RULE_ID))
                        {
                            item.SERIAL_RULE_ID = maxclass.SERIAL_RULE_ID;
                        }
                    }
                }
                if (string.IsNullOrEmpty(item.SERIAL_RULE_ID) && !string.IsNullOrEmpty(ownerMode.SERIAL_RULE_ID))
                {
                    item.SERIAL_RULE_ID = ownerMode.SERIAL_RULE_ID;
                }
                if (string.IsNullOrEmpty(item.SERIAL_RULE_ID))
                {
                    // The "STD" default is forced only inside the flag branch. Outside it, the
                    // serial rule is not defaulted.
                    item.SERIAL_RULE_ID = "STD";
                }
            }

            // 商品上架规则
            if (skuRuleMode != null && !string.IsNullOrEmpty(skuRuleMode.PUTAWAY_RULE_ID))
            {
                // The putaway rule follows the identical five-step chain and always ends non-empty
                // because of the "STD" fallback below.
                item.PUTAWAY_RULE_ID = skuRuleMode.PUTAWAY_RULE_ID;
            }
            if (string.IsNullOrEmpty(item.PUTAWAY_RULE_ID))
            {
                if (!string.IsNullOrEmpty(item.SKU_CLASS_ID) && minclass != null && !string.IsNullOrEmpty(minclass.PUTAWAY_RULE_ID))
                {
                    item.PUTAWAY_RULE_ID = minclass.PUTAWAY_RULE_ID;
                }
                else if (!string.IsNullOrEmpty(item.SKU_CLASS_ID2) && centerclass != null)
                {
                    if (!string.IsNullOrEmpty(centerclass.PUTAWAY_RULE_ID))
                    {
                        item.PUTAWAY_RULE_ID = centerclass.PUTAWAY_RULE_ID;
                    }
                    else if (!string.IsNullOrEmpty(centerclass.SKU_CLASS_ID_PARENT) && maxclass != null && !string.IsNullOrEmpty(maxclass.PUTAWAY_RULE_ID))
                    {
                        item.PUTAWAY_RULE_ID = maxclass.PUTAWAY_RULE_ID;
                    }
                }
            }
            if (string.IsNullOrEmpty(item.PUTAWAY_RULE_ID) && !string.IsNullOrEmpty(ownerMode.PUTAWAY_RULE_ID))
            {
                item.PUTAWAY_RULE_ID = ownerMode.PUTAWAY_RULE_ID;
            }
            if (string.IsNullOrEmpty(item.PUTAWAY_RULE_ID))
            {
                item.PUTAWAY_RULE_ID = "STD";
            }

            // 商品补货上架规则
            if (skuRuleMode != null && !string.IsNullOrEmpty(skuRuleMode.REP_PUTAWAY_RULE_ID))
            {
                // The replenishment putaway rule uses the same chain. A non-empty rule-record
                // value again overrides a value the caller already set.
                item.REP_PUTAWAY_RULE_ID = skuRuleMode.REP_PUTAWAY_RULE_ID;
            }
            if (string.IsNullOrEmpty(item.REP_PUTAWAY_RULE_ID))
            {
                if (!string.IsNullOrEmpty(item.SKU_CLASS_ID) && minclass != null && !string.IsNullOrEmpty(minclass.REP_PUTAWAY_RULE_ID))
                {
                    item.REP_PUTAWAY_RULE_ID = minclass.REP_PUTAWAY_RULE_ID;
                }
                else if (!string.IsNullOrEmpty(item.SKU_CLASS_ID2) && centerclass != null)
                {
                    if (!string.IsNullOrEmpty(centerclass.REP_PUTAWAY_RULE_ID))
                    {
                        item.REP_PUTAWAY_RULE_ID = centerclass.REP_PUTAWAY_RULE_ID;
                    }
                    else if (!string.IsNullOrEmpty(centerclass.SKU_CLASS_ID_PARENT) && maxclass != null && !string.IsNullOrEmpty(maxclass.REP_PUTAWAY_RULE_ID))
                    {
                        item.REP_PUTAWAY_RULE_ID = maxclass.REP_PUTAWAY_RULE_ID;
                    }
                }
            }
            if (string.IsNullOrEmpty(item.REP_PUTAWAY_RULE_ID) && !string.IsNullOrEmpty(ownerMode.REP_PUTAWAY_RULE_ID))
            {
                item.REP_PUTAWAY_RULE_ID = ownerMode.REP_PUTAWAY_RULE_ID;
            }
            if (string.IsNullOrEmpty(item.REP_PUTAWAY_RULE_ID))
            {
                item.REP_PUTAWAY_RULE_ID = "STD";
            }

            // 商品移库上架规则
            if (skuRuleMode != null && !string.IsNullOrEmpty(skuRuleMode.MOVE_PUTAWAY_RULE_ID))
            {
                // The move putaway rule repeats the chain; its class fallback likewise uses
                // minclass only under SKU_CLASS_ID and centerclass or maxclass only under
                // SKU_CLASS_ID2.
                item.MOVE_PUTAWAY_RULE_ID = skuRuleMode.MOVE_PUTAWAY_RULE_ID;
            }
            if (string.IsNullOrEmpty(item.MOVE_PUTAWAY_RULE_ID))
            {
                if (!string.IsNullOrEmpty(item.SKU_CLASS_ID) && minclass != null && !string.IsNullOrEmpty(minclass.MOVE_PUTAWAY_RULE_ID))
                {
                    item.MOVE_PUTAWAY_RULE_ID = minclass.MOVE_PUTAWAY_RULE_ID;
                }
                else if (!string.IsNullOrEmpty(item.SKU_CLASS_ID2) && centerclass != null)
                {
                    if (!string.IsNullOrEmpty(centerclass.MOVE_PUTAWAY_RULE_ID))
                    {
                        item.MOVE_PUTAWAY_RULE_ID = centerclass.MOVE_PUTAWAY_RULE_ID;
                    }
                    else if (!string.IsNullOrEmpty(centerclass.SKU_CLASS_ID_PARENT) && maxclass != null && !string.IsNullOrEmpty(maxclass.MOVE_PUTAWAY_RULE_ID))
                    {
                        item.MOVE_PUTAWAY_RULE_ID = maxclass.MOVE_PUTAWAY_RULE_ID;
                    }
                }
            }
            if (string.IsNullOrEmpty(item.MOVE_PUTAWAY_RULE_ID) && !string.IsNullOrEmpty(ownerMode.MOVE_PUTAWAY_RULE_ID))
            {
                item.MOVE_PUTAWAY_RULE_ID = ownerMode.MOVE_PUTAWAY_RULE_ID;
            }
            if (string.IsNullOrEmpty(item.MOVE_PUTAWAY_RULE_ID))
            {
                item.MOVE_PUTAWAY_RULE_ID = "STD";
            }

            // 商品入库验证规则
            if (skuRuleMode != null && !string.IsNullOrEmpty(skuRuleMode.VALIDATION_IN_RULE_ID))
            {
                // The inbound validation rule uses the same chain and ends in "STD" when nothing
                // else supplies a value.
                item.VALIDATION_IN_RULE_ID = skuRuleMode.VALIDATION_IN_RULE_ID;
            }
            if (string.IsNullOrEmpty(item.VALIDATION_IN_RULE_ID))
            {
                if (!string.IsNullOrEmpty(item.SKU_CLASS_ID) && minclass != null && !string.IsNullOrEmpty(minclass.VALIDATION_IN_RULE_ID))
                {
                    item.VALIDATION_IN_RULE_ID = minclass.VALIDATION_IN_RULE_ID;
                }
                else if (!string.IsNullOrEmpty(item.SKU_CLASS_ID2) && centerclass != null)
                {
                    if (!string.IsNullOrEmpty(centerclass.VALIDATION_IN_RULE_ID))
                    {
                        item.VALIDATION_IN_RULE_ID = centerclass.VALIDATION_IN_RULE_ID;
                    }
                    else if (!string.IsNullOrEmpty(centerclass.SKU_CLASS_ID_PARENT) && maxclass != null && !string.IsNullOrEmpty(maxclass.VALIDATION_IN_RULE_ID))
                    {
                        item.VALIDATION_IN_RULE_ID = maxclass.VALIDATION_IN_RULE_ID;
                    }
                }
            }
            if (string.IsNullOrEmpty(item.VALIDATION_IN_RULE_ID) && !string.IsNullOrEmpty(ownerMode.VALIDATION_IN_RULE_ID))
            {
                item.VALIDATION_IN_RULE_ID = ownerMode.VALIDATION_IN_RULE_ID;
            }
            if (string.IsNullOrEmpty(item.VALIDATION_IN_RULE_ID))
            {
                item.VALIDATION_IN_RULE_ID = "STD";
            }

            // 商品周转规则
            if (skuRuleMode != null && !string.IsNullOrEmpty(skuRuleMode.ROTATION_RULE_ID))
            {
                // The rotation rule repeats the chain. A blank middle-class value with no
                // SKU_CLASS_ID_PARENT falls straight through to the owner, and then to "STD".
                item.ROTATION_RULE_ID = skuRuleMode.ROTATION_RULE_ID;
            }
            if (string.IsNullOrEmpty(item.ROTATION_RULE_ID))
            {
                if (!string.IsNullOrEmpty(item.SKU_CLASS_ID) && minclass != null && !string.IsNullOrEmpty(minclass.ROTATION_RULE_ID))
                {
                    item.ROTATION_RULE_ID = minclass.ROTATION_RULE_ID;
                }
                else if (!string.IsNullOrEmpty(item.SKU_CLASS_ID2) && centerclass != null)
                {
                    if (!string.IsNullOrEmpty(centerclass.ROTATION_RULE_ID))
                    {
                        item.ROTATION_RULE_ID = centerclass.ROTATION_RULE_ID;
                    }
                    else if (!string.IsNullOrEmpty(centerclass.SKU_CLASS_ID_PARENT) && maxclass != null && !string.IsNullOrEmpty(maxclass.ROTATION_RULE_ID))
                    {
                        item.ROTATION_RULE_ID = maxclass.ROTATION_RULE_ID;
                    }
                }
            }
            if (string.IsNullOrEmpty(item.ROTATION_RULE_ID) && !string.IsNullOrEmpty(ownerMode.ROTATION_RULE_ID))
            {
                item.ROTATION_RULE_ID = ownerMode.ROTATION_RULE_ID;
            }
            if (string.IsNullOrEmpty(item.ROTATION_RULE_ID))
            {
                item.ROTATION_RULE_ID = "STD";
            }

            // 商品前置分配规则
            if (skuRuleMode != null && !string.IsNullOrEmpty(skuRuleMode.PREALLOCATE_RULE_ID))
            {
                // The preallocation rule follows the same precedence and always ends non-empty.
                item.PREALLOCATE_RULE_ID = skuRuleMode.PREALLOCATE_RULE_ID;
            }
            if (string.IsNullOrEmpty(item.PREALLOCATE_RULE_ID))
            {
                if (!string.IsNullOrEmpty(item.SKU_CLASS_ID) && minclass != null && !string.IsNullOrEmpty(minclass.PREALLOCATE_RULE_ID))
                {
                    item.PREALLOCATE_RULE_ID = minclass.PREALLOCATE_RULE_ID;
                }
                else if (!string.IsNullOrEmpty(item.SKU_CLASS_ID2) && centerclass != null)
                {
                    if (!string.IsNullOrEmpty(centerclass.PREALLOCATE_RULE_ID))
                    {
                        item.PREALLOCATE_RULE_ID = centerclass.PREALLOCATE_RULE_ID;
                    }
                    else if (!string.IsNullOrEmpty(centerclass.SKU_CLASS_ID_PARENT) && maxclass != null && !string.IsNullOrEmpty(maxclass.PREALLOCATE_RULE_ID))
                    {
                        item.PREALLOCATE_RULE_ID = maxclass.PREALLOCATE_RULE_ID;
                    }
                }
            }
            if (string.IsNullOrEmpty(item.PREALLOCATE_RULE_ID) && !string.IsNullOrEmpty(ownerMode.PREALLOCATE_RULE_ID))
            {
                item.PREALLOCATE_RULE_ID = ownerMode.PREALLOCATE_RULE_ID;
            }
            if (string.IsNullOrEmpty(item.PREALLOCATE_RULE_ID))
            {
                item.PREALLOCATE_RULE_ID = "STD";
            }

            // 商品分配规则
            if (skuRuleMode != null && !string.IsNullOrEmpty(skuRuleMode.ALLOCATE_RULE_ID))
            {
                // The allocation rule is the last of the unconditional rule IDs resolved with the
                // full chain and the "STD" default.
                item.ALLOCATE_RULE_ID = skuRuleMode.ALLOCATE_RULE_ID;
            }
            if (string.IsNullOrEmpty(item.ALLOCATE_RULE_ID))
            {
                if (!string.IsNullOrEmpty(item.SKU_CLASS_ID) && minclass != null && !string.IsNullOrEmpty(minclass.ALLOCATE_RULE_ID))
                {
                    item.ALLOCATE_RULE_ID = minclass.ALLOCATE_RULE_ID;
                }
                else if (!string.IsNullOrEmpty(item.SKU_CLASS_ID2) && centerclass != null)
                {
                    if (!string.IsNullOrEmpty(centerclass.ALLOCATE_RULE_ID))
                    {
                        item.ALLOCATE_RULE_ID = centerclass.ALLOCATE_RULE_ID;
                    }
                    else if (!string.IsNullOrEmpty(centerclass.SKU_CLASS_ID_PARENT) && maxclass != null && !string.IsNullOrEmpty(maxclass.ALLOCATE_RULE_ID))
                    {
                        item.ALLOCATE_RULE_ID = maxclass.ALLOCATE_RULE_ID;
                    }
                }
            }
            if (string.IsNullOrEmpty(item.ALLOCATE_RULE_ID) && !string.IsNullOrEmpty(ownerMode.ALLOCATE_RULE_ID))
            {
                item.ALLOCATE_RULE_ID = ownerMode.ALLOCATE_RULE_ID;
            }
            if (string.IsNullOrEmpty(item.ALLOCATE_RULE_ID))
            {
                item.ALLOCATE_RULE_ID = "STD";
            }

            // The QC rule is resolved only when IS_QC is exactly "Y". The comparison is
            // case-sensitive, so any other value, null included, takes the else branch.
            if (item.IS_QC == "Y")
            {
                // 商品质检规则
                if (skuRuleMode != null && !string.IsNullOrEmpty(skuRuleMode.QC_RULE_ID))
                {
                    // Within the QC branch the chain matches the other rule IDs and ends in "STD",
                    // so a SKU with IS_QC "Y" never keeps an empty QC rule.
                    item.QC_RULE_ID = skuRuleMode.QC_RULE_ID;
                }
                if (string.IsNullOrEmpty(item.QC_RULE_ID))
                {
                    if (!string.IsNullOrEmpty(item.SKU_CLASS_ID) && minclass != null && !string.IsNullOrEmpty(minclass.QC_RULE_ID))
                    {
                        item.QC_RULE_ID = minclass.QC_RULE_ID;
                    }
                    else if (!string.IsNullOrEmpty(item.SKU_CLASS_ID2) && centerclass != null)
                    {
                        if (!string.IsNullOrEmpty(centerclass.QC_RULE_ID))
                        {
                            item.QC_RULE_ID = centerclass.QC_RULE_ID;
                        }
                        else if (!string.IsNullOrEmpty(centerclass.SKU_CLASS_ID_PARENT) && maxclass != null && !string.IsNullOrEmpty(maxclass.QC_RULE_ID))
                        {
                            item.QC_RULE_ID = maxclass.QC_RULE_ID;
                        }
                    }
                }
                if (string.IsNullOrEmpty(item.QC_RULE_ID) && !string.IsNullOrEmpty(ownerMode.QC_RULE_ID))
                {
                    item.QC_RULE_ID = ownerMode.QC_RULE_ID;
                }
                if (string.IsNullOrEmpty(item.QC_RULE_ID))
                {
                    item.QC_RULE_ID = "STD";
                }
            }
            else //质检规则要和是否质检对应
            {
                // The field is set to an empty string, not left as is, so QC_RULE_ID is empty
                // whenever IS_QC is not "Y", even if the caller or the SKU rule record names a QC
                // rule.
                item.QC_RULE_ID = string.Empty;
            }

            // 商品批次模板
            if (skuModel != null && !string.IsNullOrEmpty(skuModel.LOT_TEMPLATE_ID))
            {
                // The batch template comes from the SKU record (skuModel), not the SKU rule
                // record. A non-empty value there still overrides one the DTO already has.
                item.LOT_TEMPLATE_ID = skuModel.LOT_TEMPLATE_ID;
            }
            if (string.IsNullOrEmpty(item.LOT_TEMPLATE_ID))
            {
                if (!string.IsNullOrEmpty(item.SKU_CLASS_ID) && minclass != null && !string.IsNullOrEmpty(minclass.LOT_TEMPLATE_ID))
                {
                    item.LOT_TEMPLATE_ID = minclass.LOT_TEMPLATE_ID;
                }
                else if (!string.IsNullOrEmpty(item.SKU_CLASS_ID2) && centerclass != null)
                {
                    if (!string.IsNullOrEmpty(centerclass.LOT_TEMPLATE_ID))
                    {
                        item.LOT_TEMPLATE_ID = centerclass.LOT_TEMPLATE_ID;
                    }
                    else if (!string.IsNullOrEmpty(centerclass.SKU_CLASS_ID_PARENT) && maxclass != null && !string.IsNullOrEmpty(maxclass.LOT_TEMPLATE_ID))
                    {
                        item.LOT_TEMPLATE_ID = maxclass.LOT_TEMPLATE_ID;
                    }
                }
            }
            // There is no "STD" default for the batch template, so LOT_TEMPLATE_ID can stay empty
            // when neither the SKU record, a class nor the owner supplies one.
            if (string.IsNullOrEmpty(item.LOT_TEMPLATE_ID) && !string.IsNullOrEmpty(ownerMode.LOT_TEMPLATE_ID))
            {
                item.LOT_TEMPLATE_ID = ownerMode.LOT_TEMPLATE_ID;
            }
            // 电商包装类型
            if (skuModel != null && !string.IsNullOrEmpty(skuModel.CARTON_GROUP))
            {
                // The carton group uses the SKU record first, then the same class and owner
                // fallbacks as the batch template, with no final default.
                item.CARTON_GROUP = skuModel.CARTON_GROUP;
            }
            if (string.IsNullOrEmpty(item.CARTON_GROUP))
            {
                if (!string.IsNullOrEmpty(item.SKU_CLASS_ID) && minclass != null && !string.IsNullOrEmpty(minclass.CARTON_GROUP))
                {
                    item.CARTON_GROUP = minclass.CARTON_GROUP;
                }
                else if (!string.IsNullOrEmpty(item.SKU_CLASS_ID2) && centerclass != null)
                {
                    if (!string.IsNullOrEmpty(centerclass.CARTON_GROUP))
                    {
                        item.CARTON_GROUP = centerclass.CARTON_GROUP;
                    }
                    else if (!string.IsNullOrEmpty(centerclass.SKU_CLASS_ID_PARENT) && maxclass != null && !string.IsNullOrEmpty(maxclass.CARTON_GROUP))
                    {
                        item.CARTON_GROUP = maxclass.CARTON_GROUP;
                    }
                }
            }
            if (string.IsNullOrEmpty(item.CARTON_GROUP) && !string.IsNullOrEmpty(ownerMode.CARTON_GROUP))
            {
                item.CARTON_GROUP = ownerMode.CARTON_GROUP;
            }
            //单品包装类型（淘系）
            if (skuModel != null && !string.IsNullOrEmpty(skuModel.PACK_ID))
            {
                // The pack ID follows the same SKU-record, class and owner chain and can likewise
                // end up empty.
                item.PACK_ID = skuModel.PACK_ID;
            }
            if (string.IsNullOrEmpty(item.PACK_ID))
            {
                if (!string.IsNullOrEmpty(item.SKU_CLASS_ID) && minclass != null && !string.IsNullOrEmpty(minclass.PACK_ID))
                {
                    item.PACK_ID = minclass.PACK_ID;
                }
                else if (!string.IsNullOrEmpty(item.SKU_CLASS_ID2) && centerclass != null)
                {
                    if (!string.IsNullOrEmpty(centerclass.PACK_ID))
                    {
                        item.PACK_ID = centerclass.PACK_ID;
                    }
                    else if (!string.IsNullOrEmpty(centerclass.SKU_CLASS_ID_PARENT) && maxclass != null && !string.IsNullOrEmpty(maxclass.PACK_ID))
                    {
                        item.PACK_ID = maxclass.PACK_ID;
                    }
                }
            }
            if (string.IsNullOrEmpty(item.PACK_ID) && !string.IsNullOrEmpty(ownerMode.PACK_ID))
            {
                item.PACK_ID = ownerMode.PACK_ID;
            }


            //是否追踪供应商
            if (skuRuleMode != null && !string.IsNullOrEmpty(skuRuleMode.IS_TRACK_VENDOR))
            {
                // The vendor tracking flag is taken from the rule record, then the DTO, then the
                // classes only. Unlike the rule IDs it has no owner fallback and no default, so it
                // may stay null or empty.
                item.IS_TRACK_VENDOR = skuRuleMode.IS_TRACK_VENDOR;
            }
            if (string.IsNullOrEmpty(item.IS_TRACK_VENDOR))
            {
                if (!string.IsNullOrEmpty(item.SKU_CLASS_ID) && minclass != null && !string.IsNullOrEmpty(minclass.IS_TRACK_VENDOR))
                {
                    item.IS_TRACK_VENDOR = minclass.IS_TRACK_VENDOR;
                }
                else if (!string.IsNullOrEmpty(item.SKU_CLASS_ID2) && centerclass != null)
                {
                    if (!string.IsNullOrEmpty(centerclass.IS_TRACK_VENDOR))
                    {
                        item.IS_TRACK_VENDOR = centerclass.IS_TRACK_VENDOR;
                    }
                    else if (!string.IsNullOrEmpty(centerclass.SKU_CLASS_ID_PARENT) && maxclass != null && !string.IsNullOrEmpty(maxclass.IS_TRACK_VENDOR))
                    {
                        item.IS_TRACK_VENDOR = maxclass.IS_TRACK_VENDOR;
                    }
                }
            }



            // 商品入库收货效期 = CEILING(商品保质期 * 商品类别入库收货效期比例 / 100)
            if ((item.SHELF_LIFE_IN_DAYS == 0 || !item.SHELF_LIFE_IN_DAYS.HasValue) && item.SHELF_LIFE_DAYS > 0)
            {
                // This block is reached only when the inbound days are null or 0 and the shelf
                // life is positive. A null or non-positive SHELF_LIFE_DAYS fails the lifted
                // comparison, which also makes the .Value reads below safe. A caller-supplied
                // non-zero value is never recomputed. The ratio is divided by 100 and the product
                // is rounded up: 365 days at a ratio of 70 gives 255.5, stored as 256.
                if (!string.IsNullOrEmpty(item.SKU_CLASS_ID) && minclass != null && minclass.INBOUND_SHELFLIFE_BL > 0)
                {
                    item.SHELF_LIFE_IN_DAYS = Math.Ceiling(item.SHELF_LIFE_DAYS.Value * (minclass.INBOUND_SHELFLIFE_BL.Value / 100));
                }
                else if (!string.IsNullOrEmpty(item.SKU_CLASS_ID2) && centerclass != null)
                {
                    // The class order mirrors the rule IDs, and a null, zero or negative ratio
                    // counts as missing. No owner value or default applies, so without a positive
                    // class ratio SHELF_LIFE_IN_DAYS keeps its null or 0.
                    if (centerclass.INBOUND_SHELFLIFE_BL > 0)
                    {
                        item.SHELF_LIFE_IN_DAYS = Math.Ceiling(item.SHELF_LIFE_DAYS.Value * (centerclass.INBOUND_SHELFLIFE_BL.Value / 100));
                    }
                    else if (!string.IsNullOrEmpty(centerclass.SKU_CLASS_ID_PARENT) && maxclass != null && maxclass.INBOUND_SHELFLIFE_BL > 0)
                    {
                        item.SHELF_LIFE_IN_DAYS = Math.Ceiling(item.SHELF_LIFE_DAYS.Value * (maxclass.INBOUND_SHELFLIFE_BL.Value / 100));
                    }
                }
            }

            // 商品出库发货效期 = CEILING(商品保质期 * 商品类别出库发货效期比例 / 100)
            if ((item.SHELF_LIFE_OT_DAYS == 0 || !item.SHELF_LIFE_OT_DAYS.HasValue) && item.SHELF_LIFE_DAYS > 0)
            {
                // The outbound days use the same conditions and class order with
                // OUTBOUND_SHELFLIFE_BL. For example, 200 days at a ratio of 33 gives exactly 66,
                // while 201 days gives 66.33, rounded up to 67.
                if (!string.IsNullOrEmpty(item.SKU_CLASS_ID) && minclass != null && minclass.OUTBOUND_SHELFLIFE_BL > 0)
                {
                    // The ceiling is applied before the cast to int?, so the stored whole number
                    // is rounded up rather than truncated.
                    item.SHELF_LIFE_OT_DAYS = (int?)Math.Ceiling(item.SHELF_LIFE_DAYS.Value * (minclass.OUTBOUND_SHELFLIFE_BL.Value / 100));
                }
                else if (!string.IsNullOrEmpty(item.SKU_CLASS_ID2) && centerclass != null)
                {
                    if (centerclass.OUTBOUND_SHELFLIFE_BL > 0)
                    {
                        item.SHELF_LIFE_OT_DAYS = (int?)Math.Ceiling(item.SHELF_LIFE_DAYS.Value * (centerclass.OUTBOUND_SHELFLIFE_BL.Value / 100));
                    }
                    else if (!string.IsNullOrEmpty(centerclass.SKU_CLASS_ID_PARENT) && maxclass != null && maxclass.OUTBOUND_SHELFLIFE_BL > 0)
                    {
                        item.SHELF_LIFE_OT_DAYS = (int?)Math.Ceiling(item.SHELF_LIFE_DAYS.Value * (maxclass.OUTBOUND_SHELFLIFE_BL.Value / 100));
                    }
                }
            }

            // The stock-up rule skips the class hierarchy entirely: the rule record overrides,
            // then the DTO's value is kept, then the owner's, then "STD".
            if (skuRuleMode != null && !string.IsNullOrEmpty(skuRuleMode.STOCKUP_RULE_ID))
            {
                item.STOCKUP_RULE_ID = skuRuleMode.STOCKUP_RULE_ID;
            }
            if (string.IsNullOrEmpty(item.STOCKUP_RULE_ID) && !string.IsNullOrEmpty(ownerMode.STOCKUP_RULE_ID))
            {
                item.STOCKUP_RULE_ID = ownerMode.STOCKUP_RULE_ID;
            }
            if (string.IsNullOrEmpty(item.STOCKUP_RULE_ID))
            {
                // Because of this final default, STOCKUP_RULE_ID, like the other unconditionally
                // resolved rule IDs, is never empty when the method returns.
                item.STOCKUP_RULE_ID = "STD";
            }



        }
        #endregion
    }
}
