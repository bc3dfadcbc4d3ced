/*
 * Synchronizes owner records from an external interface into the warehouse database and records
 * one success or error result per owner. Default rule IDs, owner-level system parameters and the
 * storage generation mode are loaded once, before the loop, and shared by every owner in the
 * batch. A new owner is inserted with default rule IDs and per-owner order-type rows; when a
 * system switch allows, receipt and shipping operation rows with status details are added too. An
 * existing owner is merged field by field, and only empty fields get defaults. For either kind,
 * any owner-level parameters the owner lacks are then copied in, the unit of work is committed per
 * owner, and the owner caches are cleared after the batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Security;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.DTOView;
using SCM.WMS7.DTO.DTOView.CustomProperty;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Input;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Param;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using static SCM.WMS7.Service.Common.CommonMethod;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 其他同步接口
        /// <summary>
        /// 保存货主
        /// </summary>
        /// <param name="objList">wms接口数据</param>
        /// <param name="unity">工作上下文</param>
        /// <param name="WhConfigDto">仓库配置</param>
        private List<SyncResult> SaveOwner(List<Object> objList, RoleManage.DTO.WHConfigQueryDTO WhConfigDto, List<SyncResult> ResList, IWmsWorkContext unity)
        {
            // Every repository comes from the passed work context, and the per-owner
            // unitOfWork.Commit further down is the only save call made here, so the inserts and
            // updates staged below are written together for each owner.
            var repository = unity.Resolve<CrudRepository<owner>>();
            var ruleRepository = unity.Resolve<CrudRepository<owner_type_setting>>();
            var workRepository = unity.Resolve<CrudRepository<owner_work_setting>>();
            var sysSettingRepository = unity.Resolve<CrudRepository<sys_setting>>();//系统参数
            
            // These rule repositories are read only to find each rule type's default row; they are
            // not written to.
            var preallocateRuleRepository = unity.Resolve<CrudRepository<preallocate_rule>>();//预分配规则
            var allocateRuleRepository = unity.Resolve<CrudRepository<allocate_rule>>();//分配规则
            var rotationRuleRepository = unity.Resolve<CrudRepository<rotation_rule>>();//轮转规则
            var invCountDifferenceRuleRepository = unity.Resolve<CrudRepository<inv_count_difference_rule>>();//盘盈亏处理规则
            var invCountRuleRepository = unity.Resolve<CrudRepository<inv_count_rule>>();//盘点规则
            var mergeRuleRepository = unity.Resolve<CrudRepository<merge_rule>>();//合并规则
            var validationInRuleRepository = unity.Resolve<CrudRepository<validation_in_rule>>();//收货验证规则
            var validationOTRuleRepository = unity.Resolve<CrudRepository<validation_ot_rule>>();//发货验证规则
            var serialRuleRepository = unity.Resolve<CrudRepository<serial_rule>>();//序列号规则
            var qcRuleRepository = unity.Resolve<CrudRepository<qc_rule>>();//质检规则
            var distributeRuleRepository = unity.Resolve<CrudRepository<distribute_rule>>();//配发规则
            var barcodeRuleRepository = unity.Resolve<CrudRepository<barcode_rule>>();//条码规则
            // These repositories receive the order-type rows, the receipt and shipping operation
            // rows, and their status detail rows, which are created only for newly inserted
            // owners.
            var ownertypeSettingRepository = unity.Resolve<CrudRepository<owner_type_setting>>();//货主单据类型
            var oworpSettingRepository = unity.Resolve<CrudRepository<owner_rp_setting>>();//货主收货单据类型作业
            var oworpSettingListRepository = unity.Resolve<CrudRepository<owner_rp_setting_list>>();//货主仓单据类型收货作业详情
            var owopSettingRepository = unity.Resolve<CrudRepository<owner_op_setting>>();//货主单据类型发货作业
            var owopSettingListRepository = unity.Resolve<CrudRepository<owner_op_setting_list>>();//货主发货作业详情
            
            // Committed once per owner at the end of the try block, so an owner's entity, type
            // settings and work settings are saved in one call.
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            SearchParameters search = new SearchParameters();
            // A page size of 9999 fetches every owner-level system setting in a single page, as
            // long as there are no more than 9999 of them.
            search.PageInfo.PageSize = 9999;
            // Only settings flagged IS_OWNER = "Y" are copied into per-owner work settings further
            // down.
            search.QueryModel.Items.Add(new ConditionItem() { Field = "IS_OWNER", Method = QueryMethod.Equal, Value = "Y"});
            var orderWorkSetting = sysSettingRepository.GetByPage(search).OrderBy(o => o.SYS_SETTING_ID).ToList();

            //查询默认规则
            var perAllocateRule = preallocateRuleRepository.GetByQuery(s => s.IS_DEFAULT == Common.Constant.YORN_Y).FirstOrDefault();
            // Each rule table is queried once for its IS_DEFAULT = Y row. FirstOrDefault takes the
            // first if several are flagged and returns null if none are, and in that case the
            // owner gets "STD" for that rule.
            var allocateRule = allocateRuleRepository.GetByQuery(s => s.IS_DEFAULT == Common.Constant.YORN_Y).FirstOrDefault();
            var rotationRule = rotationRuleRepository.GetByQuery(s => s.IS_DEFAULT == Common.Constant.YORN_Y).FirstOrDefault();
            var invCountDifferRule = invCountDifferenceRuleRepository.GetByQuery(s => s.IS_DEFAULT == Common.Constant.YORN_Y).FirstOrDefault();
            var invCountRule = invCountRuleRepository.GetByQuery(s => s.IS_DEFAULT == Common.Constant.YORN_Y).FirstOrDefault();
            var mergeRule = mergeRuleRepository.GetByQuery(s => s.IS_DEFAULT == Common.Constant.YORN_Y).FirstOrDefault();
            var validationInRule = validationInRuleRepository.GetByQuery(s => s.IS_DEFAULT == Common.Constant.YORN_Y).FirstOrDefault();
            var validationOTRule = validationOTRuleRepository.GetByQuery(s => s.IS_DEFAULT == Common.Constant.YORN_Y).FirstOrDefault();
            var serialRule = serialRuleRepository.GetByQuery(s => s.IS_DEFAULT == Common.Constant.YORN_Y).FirstOrDefault();
            var qcRule = qcRuleRepository.GetByQuery(s => s.IS_DEFAULT == Common.Constant.YORN_Y).FirstOrDefault();
            var distributeRule = distributeRuleRepository.GetByQuery(s => s.IS_DEFAULT == Common.Constant.YORN_Y).FirstOrDefault();
            var barcodeRule = barcodeRuleRepository.GetByQuery(s => s.IS_DEFAULT == Common.Constant.YORN_Y).FirstOrDefault();

            // Unlike the other rules, a missing default barcode rule becomes an empty string
            // rather than "STD", so owners can end up with no barcode rule.
            var barcodeRuleId = (barcodeRule == null) ? "" : barcodeRule.BARCODE_RULE_ID;
            var syscodeDetail = CacheMethod.GetSysCodeDetail("StorageGenMode", unity);
            // Uses the first configured StorageGenMode code; if that code has no details it falls
            // back to "DailyInv".
            var storageMode = (syscodeDetail != null && syscodeDetail.Count > 0) ? syscodeDetail[0].SYS_CODE : "DailyInv";
            //货主同步接口
            if (objList != null && objList.Count > 0)
            {
                // Each object is handled on its own: it is mapped, saved, committed, and its
                // outcome is appended to ResList.
                foreach (Object obj in objList)
                {
                    // This mapping sits outside the try, so an exception here escapes the method
                    // instead of becoming an error entry in ResList.
                    OwnerEditDTO ownerItem = MapData<Object, OwnerEditDTO>(obj, new OwnerEditDTO(), null, "", false, false, true);
                    // A failure for one owner is caught and recorded as IS_OK = N, and the loop
                    // goes on to the next owner.
                    try
                    {
                        #region 同步货主
                        // A null result means the owner ID is unknown in this database, which
                        // selects the insert branch; otherwise the stored owner is merged.
                        owner model = repository.GetByID(ownerItem.OWNER_ID);
                        // The SKU owner defaults to the owner itself when the interface sends
                        // none.
                        if (string.IsNullOrEmpty(ownerItem.SKU_OWNER_ID))
                        {
                            ownerItem.SKU_OWNER_ID = ownerItem.OWNER_ID;
                        }
                        if (model == null)
                        {
                            // New owner: pack, lot template and putaway rule keep incoming values
                            // and fall back to "STD" only when empty.
                            ownerItem.PACK_ID = string.IsNullOrEmpty(ownerItem.PACK_ID) ? "STD" : ownerItem.PACK_ID;
                            ownerItem.LOT_TEMPLATE_ID = string.IsNullOrEmpty(ownerItem.LOT_TEMPLATE_ID) ? "STD" : ownerItem.LOT_TEMPLATE_ID;
                            ownerItem.PUTAWAY_RULE_ID = string.IsNullOrEmpty(ownerItem.PUTAWAY_RULE_ID) ? "STD" : ownerItem.PUTAWAY_RULE_ID;
                            // PUTAWAY_RULE_ID is non-empty by this point, so the replenishment and
                            // move putaway rules always take its value and any incoming values for
                            // them are replaced.
                            ownerItem.REP_PUTAWAY_RULE_ID = string.IsNullOrEmpty(ownerItem.PUTAWAY_RULE_ID) ? "STD" : ownerItem.PUTAWAY_RULE_ID;
                            ownerItem.MOVE_PUTAWAY_RULE_ID = string.IsNullOrEmpty(ownerItem.PUTAWAY_RULE_ID) ? "STD" : ownerItem.PUTAWAY_RULE_ID;
                            // These rule IDs ignore incoming values and come from the default rule
                            // rows. For example, an incoming ALLOCATE_RULE_ID of "A1" is replaced
                            // by the default allocate rule's ID, or by "STD" if no default exists.
                            ownerItem.PREALLOCATE_RULE_ID = (perAllocateRule == null) ? "STD" : perAllocateRule.PREALLOCATE_RULE_ID;
                            ownerItem.ALLOCATE_RULE_ID = (allocateRule == null) ? "STD" : allocateRule.ALLOCATE_RULE_ID;
                            ownerItem.ROTATION_RULE_ID = (rotationRule == null) ? "STD" : rotationRule.ROTATION_RULE_ID;
                            ownerItem.INVCOUNT_DIFFER_RULE_ID = (invCountDifferRule == null) ? "STD" : invCountDifferRule.INVCOUNT_DIFF_RULE_ID;
                            ownerItem.MERGE_RULE_ID = (mergeRule == null) ? "STD" : mergeRule.MERGE_RULE_ID;
                            ownerItem.INVCOUNT_RULE_ID = (invCountRule == null) ? "STD" : invCountRule.INVCOUNT_RULE_ID;
                            ownerItem.VALIDATION_IN_RULE_ID = (validationInRule == null) ? "STD" : validationInRule.VALIDATION_IN_RULE_ID;
                            ownerItem.VALIDATION_OT_RULE_ID = (validationOTRule == null) ? "STD" : validationOTRule.VALIDATION_OT_RULE_ID;
                            ownerItem.SERIAL_RULE_ID = (serialRule == null) ? "STD" : serialRule.SERIAL_RULE_ID;
                            ownerItem.QC_RULE_ID = (qcRule == null) ? "STD" : qcRule.QC_RULE_ID;
                            // Palletized and stock-up rules have no default table here, so they
                            // keep incoming values and fall back to "STD" when empty.
                            ownerItem.PALLETIZED_RULE_ID = string.IsNullOrEmpty(ownerItem.PALLETIZED_RULE_ID) ? "STD" : ownerItem.PALLETIZED_RULE_ID;
                            ownerItem.STOCKUP_RULE_ID = string.IsNullOrEmpty(ownerItem.STOCKUP_RULE_ID) ? "STD" : ownerItem.STOCKUP_RULE_ID;
                            ownerItem.DISTRIBUTE_RULE_ID = (distributeRule == null) ? "STD" : distributeRule.DISTRIBUTE_RULE_ID;
                            // New owners always get the resolved storage mode; any incoming value
                            // is overwritten.
                            ownerItem.STORAGE_GEN_MODE = storageMode;
                            // Finance control and check codes default to "10" and the
                            // logistics-finance flag to "N" when the interface leaves them empty.
                            if (string.IsNullOrEmpty(ownerItem.FINANCE_LOGISTICAL_CTRL_SC))
                            {
                                ownerItem.FINANCE_LOGISTICAL_CTRL_SC = "10";
                            }
                            if (string.IsNullOrEmpty(ownerItem.LOGISTICS_FINANCE_CHECK))
                            {
                                ownerItem.LOGISTICS_FINANCE_CHECK = "10";
                            }
                            if (string.IsNullOrEmpty(ownerItem.IS_LOGISTICS_FINANCE))
                            {
                                ownerItem.IS_LOGISTICS_FINANCE = "N";
                            }
                            // WH_ID and BARCODE_RULE_ID are assigned after AutoFillModelData, so
                            // the current warehouse and the default barcode rule are kept whatever
                            // that call fills in.
                            model = WmsAutoMapper.Mapper.Map<OwnerEditDTO, owner>(ownerItem);
                            AutoFillModelData(model);
                            model.WH_ID = WhConfigDto.WH_GID;
                            model.BARCODE_RULE_ID = barcodeRuleId;
                            CommonMethod.ConvertNULL(model, true);
                            repository.Insert(model);
                            // Collects the ASN type rows created below so that receipt operation
                            // settings can be attached to them later.
                            var ownerTyoeSettingAsnList = new List<owner_type_setting>
                            {
                            };
                            var receiptTypeMd = new SysCodeSetting(SysCodeSetting.RECEIPT_TYPE, unity);
                            // One order-type row is created per active receipt type code; inactive
                            // codes are filtered out and create nothing.
                            var receiptTypes = receiptTypeMd.Details.ToList();
                            if (receiptTypes != null && receiptTypes.Count > 0)
                            {
                                receiptTypes = receiptTypes.Where(s => s.IS_ACTIVE == Constant.YORN_Y).ToList();
                                //单据类型为ASN
                                foreach (var syscode in receiptTypes)
                                {
                                    var ownerTypeWareSetting = new owner_type_setting();
                                    ownerTypeWareSetting.WH_ID = model.WH_ID;
                                    // Each row gets a fresh 32-character GUID without hyphens
                                    // (format "N"), and is active and non-default.
                                    ownerTypeWareSetting.GUID = System.Guid.NewGuid().ToString("N");
                                    ownerTypeWareSetting.IS_ACTIVE = "Y";
                                    ownerTypeWareSetting.IS_DEFAULT = "N";
                                    ownerTypeWareSetting.OWNER_ID = model.OWNER_ID;
                                    ownerTypeWareSetting.TYPE_ID_SC = "ASN";
                                    ownerTypeWareSetting.OWNER_ORDER_TYPE_SC = syscode.SYS_CODE;
                                    ownerTypeWareSetting.OWNER_ORDER_TYPE_DESCR = syscode.SYS_CODE_DESCR_CH;
                                    // The sequence is copied from the system code, so the owner's
                                    // order types keep the same ordering as the global code list.
                                    ownerTypeWareSetting.SEQ_NO = syscode.SEQ_NO;
                                    AutoFillModelData(ownerTypeWareSetting);
                                    ownertypeSettingRepository.Insert(ownerTypeWareSetting);
                                    ownerTyoeSettingAsnList.Add(ownerTypeWareSetting);
                                }
                            }
                            // Collects the SO type rows, which get shipping operation settings
                            // later in the same way the ASN rows get receipt settings.
                            var ownerTyoeSettingOrderList = new List<owner_type_setting>
                            {
                            };
                            var shippingTypeMd = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_TYPE, unity);
                            // Same pattern as the receipt types: one "SO" row per active shipping
                            // order type code.
                            var shippingTypes = shippingTypeMd.Details.ToList();
                            if (shippingTypes != null && shippingTypes.Count > 0)
                            {
                                shippingTypes = shippingTypes.Where(s => s.IS_ACTIVE == Constant.YORN_Y).ToList();
                                //单据类型为出货单类型
                                foreach (var syscode in shippingTypes)
                                {
                                    var ownerTypeWareSetting = new owner_type_setting();
                                    ownerTypeWareSetting.WH_ID = model.WH_ID;
                                    ownerTypeWareSetting.GUID = System.Guid.NewGuid().ToString("N");
                                    ownerTypeWareSetting.IS_ACTIVE = "Y";
                                    ownerTypeWareSetting.IS_DEFAULT = "N";
                                    ownerTypeWareSetting.OWNER_ID = model.OWNER_ID;
                                    ownerTypeWareSetting.TYPE_ID_SC = "SO";
                                    ownerTypeWareSetting.OWNER_ORDER_TYPE_SC = syscode.SYS_CODE;
                                    ownerTypeWareSetting.OWNER_ORDER_TYPE_DESCR = syscode.SYS_CODE_DESCR_CH;
                                    ownerTypeWareSetting.SEQ_NO = syscode.SEQ_NO;
                                    AutoFillModelData(ownerTypeWareSetting);
                                    ownertypeSettingRepository.Insert(ownerTypeWareSetting);
                                    ownerTyoeSettingOrderList.Add(ownerTypeWareSetting);
                                }
                            }
                            // System setting SYS-10162 controls whether operation settings are
                            // created. They are created when the setting is missing, empty or "Y";
                            // only an explicit other value skips them.
                            var cache = new Common.Cache.CacheSysSetting(unity);
                            var syssetting = cache.GetSetting("SYS-10162");
                            if (syssetting == null || string.IsNullOrEmpty(syssetting.VALUE) || syssetting.VALUE == Common.Constant.YORN_Y)
                            {
                                var operationStr = C.R("BaseInfoService_000056");
                                // The keys are status codes parsed to int for each detail row, and
                                // the values are the status labels stored with them.
                                Dictionary<string, string> dicStatus = new Dictionary<string, string>()
                                {
                                    {"10","开放"},
                                    {"40","收货"},
                                    {"60","上架"},
                                    {"150","关闭"},
                                    {"160","取消"}
                                };
                                foreach (var item in ownerTyoeSettingAsnList)
                                {
                                    // Each ASN type row gets one receipt operation row, followed
                                    // by one detail row per status. For example, three active
                                    // receipt types produce 3 operation rows and 15 detail rows.
                                    var ownerRpSetting = SetOwnerrpsetting(item, operationStr);
                                    oworpSettingRepository.Insert(ownerRpSetting);
                                    // The sequence starts at 10 and rises by 10 per status, giving
                                    // 10, 20, 30, 40 and 50 for the five receipt statuses.
                                    decimal seqNo = 10;
                                    foreach (KeyValuePair<string, string> kvp in dicStatus)
                                    {
                                        var ownerRpSettingList = SetOwnerrpsettingList(ownerRpSetting, int.Parse(kvp.Key), kvp.Value, seqNo);
                                        seqNo = seqNo + 10;
                                        oworpSettingListRepository.Insert(ownerRpSettingList);
                                    }
                                }

                                // Shipping uses a separate label resource and six statuses, so
                                // each SO type row gets detail sequences 10 through 60.
                                operationStr = C.R("BaseInfoService_000067");
                                dicStatus = new Dictionary<string, string>()
                                {
                                    {"10","开放"},
                                    {"20","分配"},
                                    {"30","拣货"},
                                    {"60","发货"},
                                    {"150","关闭"},
                                    {"160","取消"}
                                };
                                foreach (var item in ownerTyoeSettingOrderList)
                                {
                                    // Each SO type row gets one shipping operation row with its
                                    // status detail rows, built the same way as on the receipt
                                    // side.
                                    var ownerOpSetting = SetOwneropsetting(item, operationStr);
                                    owopSettingRepository.Insert(ownerOpSetting);
                                    decimal seqNo = 10;
                                    foreach (KeyValuePair<string, string> kvp in dicStatus)
                                    {
                                        var ownerOpSettingList = SetOwneropsettingList(ownerOpSetting, int.Parse(kvp.Key), kvp.Value, seqNo);
                                        seqNo = seqNo + 10;
                                        owopSettingListRepository.Insert(ownerOpSettingList);
                                    }
                                }
                            }
                        }
                        else
                        {
                            #region 修改货主字段
                            // DOMAIN_NAME is saved before the mapping and restored after
                            // AutoFillModelData, so a sync never changes it.
                            var domainName = model.DOMAIN_NAME;
                            // The stored entity and the incoming DTO are combined here, and
                            // MapDataByWhFieldSetting then copies DTO fields onto the entity
                            // according to the "owner"/"SYNC" field settings.
                            ownerItem = MapData(model, ownerItem, null, "", false, false, false);
                            var commonFunc = new Service.Common.CommonMethod();
                            commonFunc.MapDataByWhFieldSetting<OwnerEditDTO, owner>(ownerItem, model, "owner", "SYNC");
                            // Existing owner: a rule ID is defaulted only when it is empty, so
                            // values already stored are kept. This differs from the insert branch,
                            // which always takes the default rules.
                            model.PACK_ID = string.IsNullOrEmpty(model.PACK_ID) ? "STD" : model.PACK_ID;
                            model.LOT_TEMPLATE_ID = string.IsNullOrEmpty(model.LOT_TEMPLATE_ID) ? "STD" : model.LOT_TEMPLATE_ID;
                            model.PUTAWAY_RULE_ID = string.IsNullOrEmpty(model.PUTAWAY_RULE_ID) ? "STD" : model.PUTAWAY_RULE_ID;
                            // Replenishment and move putaway rules fall back to the owner's
                            // putaway rule, already defaulted on the line above. So a stored "P2"
                            // putaway rule with an empty replenishment rule gives "P2", not "STD".
                            model.REP_PUTAWAY_RULE_ID = string.IsNullOrEmpty(model.REP_PUTAWAY_RULE_ID) ? model.PUTAWAY_RULE_ID : model.REP_PUTAWAY_RULE_ID;
                            model.MOVE_PUTAWAY_RULE_ID = string.IsNullOrEmpty(model.MOVE_PUTAWAY_RULE_ID) ? model.PUTAWAY_RULE_ID : model.MOVE_PUTAWAY_RULE_ID;
                            model.PREALLOCATE_RULE_ID = string.IsNullOrEmpty(model.PREALLOCATE_RULE_ID) ? ((perAllocateRule == null) ? "STD" : perAllocateRule.PREALLOCATE_RULE_ID) : model.PREALLOCATE_RULE_ID;
                            model.ALLOCATE_RULE_ID = string.IsNullOrEmpty(model.ALLOCATE_RULE_ID) ? ((allocateRule == null) ? "STD" : allocateRule.ALLOCATE_RULE_ID) : model.ALLOCATE_RULE_ID;
                            model.ROTATION_RULE_ID = string.IsNullOrEmpty(model.ROTATION_RULE_ID) ? ((rotationRule == null) ? "STD" : rotationRule.ROTATION_RULE_ID) : model.ROTATION_RULE_ID;
                            model.INVCOUNT_DIFFER_RULE_ID = string.IsNullOrEmpty(model.INVCOUNT_DIFFER_RULE_ID) ? ((invCountDifferRule == null) ? "STD" : invCountDifferRule.INVCOUNT_DIFF_RULE_ID) : model.INVCOUNT_DIFFER_RULE_ID;
                            model.MERGE_RULE_ID = string.IsNullOrEmpty(model.MERGE_RULE_ID) ? ((mergeRule == null) ? "STD" : mergeRule.MERGE_RULE_ID) : model.MERGE_RULE_ID;
                            model.INVCOUNT_RULE_ID = string.IsNullOrEmpty(model.INVCOUNT_RULE_ID) ? ((invCountRule == null) ? "STD" : invCountRule.INVCOUNT_RULE_ID) : model.INVCOUNT_RULE_ID;
                            model.VALIDATION_IN_RULE_ID = string.IsNullOrEmpty(model.VALIDATION_IN_RULE_ID) ? ((validationInRule == null) ? "STD" : validationInRule.VALIDATION_IN_RULE_ID) : model.VALIDATION_IN_RULE_ID;
                            model.VALIDATION_OT_RULE_ID = string.IsNullOrEmpty(model.VALIDATION_OT_RULE_ID) ? ((validationOTRule == null) ? "STD" : validationOTRule.VALIDATION_OT_RULE_ID) : model.VALIDATION_OT_RULE_ID;
                            model.SERIAL_RULE_ID = string.IsNullOrEmpty(model.SERIAL_RULE_ID) ? ((serialRule == null) ? "STD" : serialRule.SERIAL_RULE_ID) : model.SERIAL_RULE_ID;
                            model.QC_RULE_ID = string.IsNullOrEmpty(model.QC_RULE_ID) ? ((qcRule == null) ? "STD" : qcRule.QC_RULE_ID) : model.QC_RULE_ID;
                            model.PALLETIZED_RULE_ID = string.IsNullOrEmpty(model.PALLETIZED_RULE_ID) ? "STD" : model.PALLETIZED_RULE_ID;
                            model.STOCKUP_RULE_ID = string.IsNullOrEmpty(model.STOCKUP_RULE_ID) ? "STD" : model.STOCKUP_RULE_ID;
                            model.DISTRIBUTE_RULE_ID = string.IsNullOrEmpty(model.DISTRIBUTE_RULE_ID) ? ((distributeRule == null) ? "STD" : distributeRule.DISTRIBUTE_RULE_ID) : model.DISTRIBUTE_RULE_ID;
                            // The storage mode is defaulted only when empty, so an owner's
                            // existing mode is not reset by a sync.
                            model.STORAGE_GEN_MODE = string.IsNullOrEmpty(model.STORAGE_GEN_MODE) ? storageMode : model.STORAGE_GEN_MODE;
                            AutoFillModelData(model);
                            // The owner is always reassigned to the current warehouse, overwriting
                            // whatever was stored or mapped.
                            model.WH_ID = WhConfigDto.WH_GID;
                            model.DOMAIN_NAME = domainName;
                            // The barcode rule is filled only when empty and can stay empty if no
                            // default barcode rule exists.
                            if (string.IsNullOrEmpty(model.BARCODE_RULE_ID))
                            {
                                model.BARCODE_RULE_ID = barcodeRuleId;
                            }
                            CommonMethod.ConvertNULL(model, true);
                            repository.Update(model);
                            #endregion
                        }
                        #endregion
                        #region 保存货主工作环境参数
                        // Runs for new and existing owners alike: each owner-level system setting
                        // is copied into owner_work_setting unless this owner already has a row
                        // for that setting ID.
                        if (orderWorkSetting != null && orderWorkSetting.Count > 0)
                        {
                            foreach (var orderWorkItem in orderWorkSetting)
                            {
                                // This issues one lookup per setting per owner. Rows that already
                                // exist are left untouched, so owner-specific values are never
                                // overwritten by a sync.
                                var ownserWorkSetting = workRepository.GetByQuery(q => q.OWNER_ID == ownerItem.OWNER_ID && q.SETTING_ID == orderWorkItem.SYS_SETTING_ID).FirstOrDefault();
                                if (ownserWorkSetting == null)
                                {
                                    #region 无数据插入
                                    ownserWorkSetting = new owner_work_setting();
                                    ownserWorkSetting.IS_MODIFIABLE = orderWorkItem.IS_MODIFIABLE;
                                    ownserWorkSetting.IS_OWNER = orderWorkItem.IS_OWNER;
                                    ownserWorkSetting.KEY_WORDS = orderWorkItem.KEY_WORDS;
                                    ownserWorkSetting.OWNER_ID = ownerItem.OWNER_ID;
                                    ownserWorkSetting.PARAM_TYPE = orderWorkItem.PARAM_TYPE;
                                    ownserWorkSetting.PROFESSION = orderWorkItem.PROFESSION;
                                    ownserWorkSetting.SETTING_DESCR_CH = orderWorkItem.SYS_SETTING_DESCR_CH;
                                    ownserWorkSetting.SETTING_DESCR_EN = orderWorkItem.SYS_SETTING_DESCR_EN;
                                    ownserWorkSetting.SETTING_ID = orderWorkItem.SYS_SETTING_ID;
                                    ownserWorkSetting.SETTING_UDF_DESCR = orderWorkItem.UDF_DESCR;
                                    ownserWorkSetting.SYS_GROUP = orderWorkItem.SYS_GROUP;
                                    // A new row starts with the current system value and default,
                                    // so later changes to the system setting do not reach owners
                                    // that already have the row.
                                    ownserWorkSetting.VALUE = orderWorkItem.VALUE;
                                    ownserWorkSetting.VALUE_DEFAULT = orderWorkItem.VALUE_DEFAULT;
                                    AutoFillModelData(ownserWorkSetting);
                                    ownserWorkSetting.WH_ID = WhConfigDto.WH_GID;
                                    CommonMethod.ConvertNULL(ownserWorkSetting, true);
                                    workRepository.Insert(ownserWorkSetting);
                                    #endregion
                                }
                            }
                        }
                        #endregion
                        // Committed per owner, so owners processed earlier in the loop stay saved
                        // even if a later one fails.
                        unitOfWork.Commit(true);
                        // The result is keyed by warehouse and owner ID, with IS_OK "Y" and an
                        // empty error message.
                        ResList.Add(new SyncResult { WH_ID = WhConfigDto.WH_GID, DATA_ID = ownerItem.OWNER_ID, IS_OK = YORNEnum.Y.ToString(), ERROR_MSG = "" });
                    }
                    catch (Exception ex)
                    {
                        // Only the exception message is recorded; the loop then goes on to the
                        // next owner.
                        ResList.Add(new SyncResult { WH_ID = WhConfigDto.WH_GID, DATA_ID = ownerItem.OWNER_ID, IS_OK = YORNEnum.N.ToString(), ERROR_MSG = ex.Message });
                    }
                }
                // The caches are cleared once after the whole batch, and only when there was
                // input. The owner work setting cache is cleared before the owner cache.
                Common.CacheMethod.ClearCache<owner_work_setting>(false, WhConfigDto);
                Common.CacheMethod.ClearCache<owner>(false, WhConfigDto);
            }
            // Returns the caller's list with this batch's results appended; with null or empty
            // input it is returned unchanged.
            return ResList;
        }
                
        #endregion
    }
}
