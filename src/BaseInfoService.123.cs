/*
 * Saves vendor, carrier and allocation-rule master data from lists of edit DTOs, handling one item
 * at a time and committing each item on its own. Failed items are not thrown back to the caller.
 * Each failure is collected as a two-element list of the edit data and a message, and the
 * collected list is returned. For vendors and carriers, a non-empty operation code marks an
 * import: the matching import setting is loaded, and rows that do not already exist are rejected
 * instead of inserted. Saving an allocation rule replaces all of its detail rows with the
 * submitted list. After each loop, the cache for the saved entity types is cleared.
 */
namespace SCM.WMS7.Service
{
    using DTO.Edit;
    using DTO.Enum;
    using Microsoft.EntityFrameworkCore;
    using EntityFrameworkCore.Extend;
    using Model.Models;
    using Service.Common;
    using Service.IService;
    using Service.Tools;
    using System.Collections.Generic;
    using System.Linq;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.Utility;
    using Quantum.Framework;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.WebUI;

    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 供应商-保存
        /// </summary>
        public List<object> SaveVendor(string operation, List<object> objectList)
        {
            #region 初始化

            // DI
            var unityContainer = UnityTool.GetUnityContainer();
            // The inserts and updates made through these repositories are followed by a Commit on
            // this unit of work, once per item inside the loop below.
            var vendorRepository = unityContainer.Resolve<CrudRepository<vendor>>();
            var importSettingRepository = unityContainer.Resolve<CrudRepository<import_setting>>();
            var importSettingDetailRepository = unityContainer.Resolve<CrudRepository<import_setting_detail>>();
            var unitOfWork = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();

            // 取得导入设置
            var importSetting = string.IsNullOrEmpty(operation)
                ? null
                : CommonMethod.GetImportSetting(importSettingRepository, importSettingDetailRepository, operation);

            #endregion

            #region 保存数据

            // Receives one [editData, message] entry per failed item. Successful items add
            // nothing, so an empty result means every item was saved.
            var dd = new List<object>();
            for (var i = 0; i < objectList.Count; i++)
            {
                // The as-cast yields null when an element is not a VendorEditDTO.
                var editData = (objectList[i] as VendorEditDTO).ToConvertValue<VendorEditDTO>();
                try
                {
                    if (editData != null)
                    {
                        if (editData.EXAMINE_RATE != null)
                        {
                            // The range is inclusive, so 0 and 100 pass and 100.5 or -1 fail. A
                            // failing item is reported with its VENDOR_ID, and continue skips both
                            // the save and the commit for it.
                            if (editData.EXAMINE_RATE.Value < 0 || editData.EXAMINE_RATE.Value > 100)
                            {
                                dd.Add(new List<object> { editData, string.Format(C.R("BaseInfoService_000096"), editData.VENDOR_ID) });
                                continue;
                            }
                        }
                    }

                    // 从数据库取得旧数据
                    var vendor = vendorRepository.GetByID(editData.VENDOR_ID);
                    // If no row has this id, import mode (non-empty operation) reports the vendor
                    // as missing and moves on. Without an operation code, a new row is inserted.
                    if (vendor == null)
                    {
                        // 导入情况,如果数据库不存在不做插入
                        if (!string.IsNullOrEmpty(operation))
                        {
                            // continue here skips the commit, and nothing was staged for this
                            // item.
                            dd.Add(new List<object> { editData, string.Format(C.R("BaseInfoService_000097"), editData.VENDOR_ID) });
                            continue;
                        }
                        // 插入情况,保存新数据(单表初期新规时使用)
                        CommonMethod.CheckUpdateData("INSERT", importSetting, null, null);
                        // CheckUpdateData is consulted with the INSERT action before the entity is
                        // built. In non-import mode the import setting passed to it is null.
                        vendor = new vendor();
                        WmsAutoMapper.Mapper.Map(editData, vendor);
                        AutoFillModelData(vendor);
                        vendor.ConvertNULL(true);
                        // Reassigned after mapping, AutoFillModelData and ConvertNULL, so the
                        // stored rate is exactly the submitted value, including null, whatever
                        // those steps did to it.
                        vendor.EXAMINE_RATE = editData.EXAMINE_RATE;
                        vendorRepository.Insert(vendor);
                    }
                    else
                    {
                        // 导入时处理导入时设置
                        editData = CommonMethod.CheckUpdateData("UPDATE", importSetting, editData, WmsAutoMapper.Mapper.Map(vendor, new VendorEditDTO())) as VendorEditDTO;
                        // 从数据库取得数据并和画面数据合并再保存

                        WmsAutoMapper.Mapper.Map(editData, vendor);
                        // At this point editData is whatever CheckUpdateData returned, given the
                        // submitted data and a DTO mapped from the stored row. That result has
                        // been mapped over the loaded entity, so only what it carries overwrites
                        // the stored values.
                        AutoFillModelData(vendor);
                        vendor.ConvertNULL(true);
                        // As on insert, the submitted rate is written last so that the preceding
                        // fill steps cannot change it.
                        vendor.EXAMINE_RATE = editData.EXAMINE_RATE;
                        vendorRepository.Update(vendor);
                    }
                    // Committing per item means a later failure does not undo vendors already
                    // saved in this call.
                    unitOfWork.Commit(true);
                }
                catch (System.Exception ex)
                {
                    // Any exception from the lookup, the mapping, CheckUpdateData or the commit
                    // lands here. The unit of work is reset, and the item is reported with the
                    // exception message instead of stopping the loop.
                    unitOfWork.Reset();
                    dd.Add(new List<object> { editData, ex.Message });
                }
            }

            // Runs once after the loop, even when every item failed, so later vendor reads come
            // from the database.
            CacheMethod.ClearCache<vendor>();
            return dd;

            #endregion
        }

        /// <summary>
        /// 物流商-保存
        /// </summary>
        public List<object> SaveCarrier(string operation, List<object> objectList)
        {
            #region 初始化

            // DI
            var unityContainer = UnityTool.GetUnityContainer();
            var carrierRepository = unityContainer.Resolve<CrudRepository<carrier>>();
            var importSettingRepository = unityContainer.Resolve<CrudRepository<import_setting>>();
            var importSettingDetailRepository = unityContainer.Resolve<CrudRepository<import_setting_detail>>();
            var unitOfWork = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();

            // 取得导入设置
            var importSetting = string.IsNullOrEmpty(operation)
                ? null
                : CommonMethod.GetImportSetting(importSettingRepository, importSettingDetailRepository, operation);

            #endregion

            #region 保存数据

            var dd = new List<object>();
            for (var i = 0; i < objectList.Count; i++)
            {
                // Follows the same flow as SaveVendor but has no rate validation.
                var editData = (objectList[i] as CarrierEditDTO).ToConvertValue<CarrierEditDTO>();
                try
                {
                    // 从数据库取得旧数据
                    var carrier = carrierRepository.GetByID(editData.CARRIER_ID);
                    // A missing carrier is inserted only when no operation code is given. During
                    // an import it is reported as not found.
                    if (carrier == null)
                    {
                        // 导入情况,如果数据库不存在不做插入
                        if (!string.IsNullOrEmpty(operation))
                        {
                            // The carrier id is formatted into the not-found message, and the item
                            // is skipped without a commit.
                            dd.Add(new List<object> { editData, string.Format(C.R("BaseInfoService_000098"), editData.CARRIER_ID) });
                            continue;
                        }
                        // 插入情况,保存新数据(单表初期新规时使用)
                        CommonMethod.CheckUpdateData("INSERT", importSetting, null, null);
                        carrier = new carrier();
                        WmsAutoMapper.Mapper.Map(editData, carrier);
                        AutoFillModelData(carrier);
                        carrier.ConvertNULL(true);
                        carrierRepository.Insert(carrier);
                    }
                    else
                    {
                        // 导入时处理导入时设置
                        editData = CommonMethod.CheckUpdateData("UPDATE", importSetting, editData, WmsAutoMapper.Mapper.Map(carrier, new CarrierEditDTO())) as CarrierEditDTO;
                        // 从数据库取得数据并和画面数据合并再保存

                        WmsAutoMapper.Mapper.Map(editData, carrier);
                        AutoFillModelData(carrier);
                        carrier.ConvertNULL(true);
                        carrierRepository.Update(carrier);
                    }
                    // The carrier is committed by itself, so items saved earlier in the list stay
                    // saved if a later one fails.
                    unitOfWork.Commit(true);
                }
                catch (System.Exception ex)
                {
                    // The failure is recorded against this carrier's edit data, and the loop
                    // continues with the next item.
                    unitOfWork.Reset();
                    dd.Add(new List<object> { editData, ex.Message });
                }
            }

            // The carrier cache is cleared once after all items, whether or not any save
            // succeeded.
            CacheMethod.ClearCache<carrier>();
            return dd;

            #endregion
        }

        /// <summary>
        /// 分配规则-保存
        /// </summary>
        public List<object> SaveAllocateRule(string operation, List<object> objectList)
        {
            #region 初始化

            // DI
            var unityContainer = UnityTool.GetUnityContainer();
            // No import setting is read here, so a rule whose id is not found is always inserted.
            var allocateRuleRepository = unityContainer.Resolve<CrudRepository<allocate_rule>>();
            var allocateRuleDetailRepository = unityContainer.Resolve<CrudRepository<allocate_rule_detail>>();
            var unitOfWork = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();
            #endregion

            #region 保存数据

            var dd = new List<object>();
            for (var i = 0; i < objectList.Count; i++)
            {
                // Each rule is saved together with its whole detail list as a single unit.
                var editData = (objectList[i] as AllocateRuleEditDTO).ToConvertValue<AllocateRuleEditDTO>();
                try
                {
                    // 从数据库取得旧数据
                    var allocateRule = allocateRuleRepository.GetByID(editData.ALLOCATE_RULE_ID);
                    // A new rule has no existing details, so the delete step in the update branch
                    // is needed only when the rule already exists.
                    if (allocateRule == null)
                    {
                        allocateRule = new allocate_rule();
                        WmsAutoMapper.Mapper.Map(editData, allocateRule);
                        AutoFillModelData(allocateRule);
                        allocateRule.ConvertNULL(true);
                        allocateRuleRepository.Insert(allocateRule);
                    }
                    else
                    {
                        // 更新主表
                        WmsAutoMapper.Mapper.Map(editData, allocateRule);
                        AutoFillModelData(allocateRule);
                        allocateRule.ConvertNULL(true);
                        allocateRuleRepository.Update(allocateRule);
                        //删除所有子表数据
                        var ids = new List<string> { editData.ALLOCATE_RULE_ID };
                        // Deletes every existing detail for this rule id, so the submitted list
                        // fully replaces the old detail rows. An empty or null list leaves the
                        // rule with no details.
                        allocateRuleDetailRepository.Delete(o => ids.Contains(o.ALLOCATE_RULE_ID));
                    }

                    //插入子表
                    if (editData.AllocateRuleDetailList != null)
                    {
                        // Details are validated, defaulted and inserted in list order. A
                        // BusinessException thrown here skips the Commit and sends this rule to
                        // the catch block as a failed item.
                        for (int j = 0; j < editData.AllocateRuleDetailList.Count; j++)
                        {
                            var allocateRuleDetail = editData.AllocateRuleDetailList[j];
                            // Whole-package allocation cannot be combined with the mixed-inventory
                            // surplus setting, which is stored as the ordinal of MIX_INVENTORY as
                            // a string. This check runs before the flag defaulting below, so an
                            // empty flag is treated as not "Y".
                            if (allocateRuleDetail.IS_WHOLE_PACKAGE == "Y")
                            {
                                if (allocateRuleDetail.SURPLUS_ALLOCATE_SETTING ==
                                    SurplusAllocateSetting.MIX_INVENTORY.Ordinal().ToString())
                                {
                                    //320120180228001-业务验证：1、剩余分配设置为混分不能分配整托盘
                                    throw new BusinessException(string.Format(C.R("不能同时选择{0}和{1}"),
                                        C.R("IS_WHOLE_PACKAGE"),
                                        C.R("IS_ALLOCATE_WHOLE_PACK")));
                                }
                            }
                            // Like the vendor examine rate, the whole-LPN ratio must lie between 0
                            // and 100 inclusive when it is given.
                            if (allocateRuleDetail.WHOLE_LPN_ALLOCATE_RATIO != null)
                            {
                                if (allocateRuleDetail.WHOLE_LPN_ALLOCATE_RATIO.Value < 0 ||
                                    allocateRuleDetail.WHOLE_LPN_ALLOCATE_RATIO.Value > 100)
                                {
                                    throw new BusinessException(string.Format(C.R("{0}必须设置为0-100"),
                                        C.R("WHOLE_LPN_ALLOCATE_RATIO")));
                                }
                            }
                            if (!string.IsNullOrEmpty(allocateRuleDetail.ALLOCATE_SKU_COUNT_OPERATOR))
                            {
                                // An empty operator is allowed. Otherwise only "<=", "=" and ">="
                                // are accepted, so a value such as "<" is rejected.
                                if (allocateRuleDetail.ALLOCATE_SKU_COUNT_OPERATOR.IsNotIn("<=", "=", ">="))
                                {
                                    throw new BusinessException(string.Format(C.R("{0}只能设置为[<=,=,>=]其中之一"),
                                        C.R("ALLOCATE_SKU_COUNT_OPERATOR")));
                                }
                            }
                            // Line numbers are always rebuilt from list position starting at 1, so
                            // the third detail gets 3 whatever LINE_ID was submitted.
                            editData.AllocateRuleDetailList[j].LINE_ID = j + 1;
                            // Each Y/N flag that is null or empty defaults to "N", so the stored
                            // flags are never blank.
                            editData.AllocateRuleDetailList[j].IS_ALLOCATE_PIECE_LOC =
                                string.IsNullOrEmpty(editData.AllocateRuleDetailList[j].IS_ALLOCATE_PIECE_LOC)
                                    ? "N"
                                    : editData.AllocateRuleDetailList[j].IS_ALLOCATE_PIECE_LOC;
                            editData.AllocateRuleDetailList[j].IS_ALLOCATE_CASE_LOC =
                                string.IsNullOrEmpty(editData.AllocateRuleDetailList[j].IS_ALLOCATE_CASE_LOC)
                                    ? "N"
                                    : editData.AllocateRuleDetailList[j].IS_ALLOCATE_CASE_LOC;
                            editData.AllocateRuleDetailList[j].IS_ALLOCATE_PC_LOC =
                                string.IsNullOrEmpty(editData.AllocateRuleDetailList[j].IS_ALLOCATE_PC_LOC)
                                    ? "N"
                                    : editData.AllocateRuleDetailList[j].IS_ALLOCATE_PC_LOC;
                            editData.AllocateRuleDetailList[j].IS_IGNORE_LOT =
                                string.IsNullOrEmpty(editData.AllocateRuleDetailList[j].IS_IGNORE_LOT)
                                    ? "N"
                                    : editData.AllocateRuleDetailList[j].IS_IGNORE_LOT;
                            editData.AllocateRuleDetailList[j].IS_ALLOCATE_STRATEGY_FIRST =
                                string.IsNullOrEmpty(editData.AllocateRuleDetailList[j].IS_ALLOCATE_STRATEGY_FIRST)
                                    ? "N"
                                    : editData.AllocateRuleDetailList[j].IS_ALLOCATE_STRATEGY_FIRST;
                            editData.AllocateRuleDetailList[j].IS_WHOLE_PACKAGE =
                                string.IsNullOrEmpty(editData.AllocateRuleDetailList[j].IS_WHOLE_PACKAGE)
                                    ? "N"
                                    : editData.AllocateRuleDetailList[j].IS_WHOLE_PACKAGE;
                            // A missing execution sequence falls back to the line number. For
                            // example, the second detail with no EXECUTE_SEQ_NO gets 2, while one
                            // submitted with 5 keeps 5.
                            editData.AllocateRuleDetailList[j].EXECUTE_SEQ_NO =
                                editData.AllocateRuleDetailList[j].EXECUTE_SEQ_NO == null
                                    ? editData.AllocateRuleDetailList[j].LINE_ID
                                    : editData.AllocateRuleDetailList[j].EXECUTE_SEQ_NO;
                            // Mapping happens after the defaults are written into the DTO, so the
                            // inserted row carries the defaulted values.
                            var allocateRuleDetail1 = new allocate_rule_detail();
                            WmsAutoMapper.Mapper.Map(editData.AllocateRuleDetailList[j], allocateRuleDetail1);
                            AutoFillModelData(allocateRuleDetail1);
                            allocateRuleDetail1.ConvertNULL(true);
                            allocateRuleDetailRepository.Insert(allocateRuleDetail1);
                        }
                    }
                    // A single commit covers the rule's header change, the detail deletion and all
                    // the detail inserts.
                    unitOfWork.Commit(true);
                }
                catch (System.Exception ex)
                {
                    // A failed rule is reported with the exception message, which includes the
                    // business-rule messages thrown above.
                    unitOfWork.Reset();
                    dd.Add(new List<object> { editData, ex.Message });
                }
            }

            // Both the rule cache and the detail cache are cleared, because both tables may have
            // changed.
            CacheMethod.ClearCache<allocate_rule>();
            CacheMethod.ClearCache<allocate_rule_detail>();
            return dd;

            #endregion
        }
    }
}
