/*
 * Maintains sku_vendor rules, each tying an owner's SKU and optional vendor to a validity period
 * and to exactly one kind of lot constraint: a global lot, an exact production date, or a
 * production-date range with one or both bounds. Single saves and deletes go through the injected
 * repository and unit of work, then write an event log from a scoped task. Imports first check the
 * whole batch for mixed or duplicate constraints, then expand alias-only rows into one row per
 * matching SKU. The private save then inserts the rows one by one, collecting per-row errors
 * before a single commit. IsVaild applies a set of rules to production dates to decide whether
 * receipt is allowed.
 */
using SCM.WMS7.DTO;
using AutoMapper;

using Dapper;

using Microsoft.EntityFrameworkCore;

using Panda.DynamicWebApi.Attributes;

using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.WebUI;

using SCM.Contract.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.SkuManage
{
    /// <summary>
    /// 商品供应商
    /// </summary>
    public class SkuVendorService : BaseService, ISkuVendorService
    {

        /// <summary>
        /// Used by the single-record save, delete and search; its changes are persisted only when a
        /// unit of work is committed afterwards.
        /// </summary>
        private readonly CrudRepository<sku_vendor> _sku_vendorRepository;
        /// <summary>
        /// Default unit of work, committed by DeleteSkuVendor and by SaveSkuVendor when the caller
        /// passes none.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> _punitOfWork;

        private Quantum.Framework.IWmsWorkContext pubunity;


        /// <summary>
        /// Initializes a new instance of the <see cref="SkuVendorService"/> class.
        /// </summary>
        /// <param name="sku_vendorRepository">The sku vendor repository.</param>
        /// <param name="punitOfWork">The unit of work.</param>
        /// <param name="_pubunity">The work context.</param>
        public SkuVendorService(CrudRepository<sku_vendor> sku_vendorRepository, UnitOfWork<scmwmsContext> punitOfWork, Quantum.Framework.IWmsWorkContext _pubunity) {
            _sku_vendorRepository = sku_vendorRepository;
            _punitOfWork = punitOfWork;
            pubunity = _pubunity;
        }

        /// <summary>
        /// 保存商品供应商
        /// </summary>
        /// <param name="skuVendorDTO"></param>
        /// <param name="_unitofWork"></param>
        public void SaveSkuVendor(SkuVendorEditDTO skuVendorDTO, UnitOfWork<scmwmsContext> _unitofWork = null) {

            // Read here and captured by the logging lambdas below, so each event log records the
            // caller of this request.
            var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            string userssid = UserContext.GetUserSessionID();

            // With a caller-supplied unit of work, the final commit runs on that one; the
            // repository used for the update or insert is still the injected one.
            if (_unitofWork == null) {
                _unitofWork = this._punitOfWork;
            }
            // A non-empty GUID selects the update path, which loads the stored row; a null or
            // empty GUID selects insert.
            if (!string.IsNullOrEmpty(skuVendorDTO.SKU_VENDOR_GUID)) {
                sku_vendor newSkuVendor = _sku_vendorRepository.GetByID(skuVendorDTO.SKU_VENDOR_GUID);
                // The mapper copies the DTO onto the loaded entity, then the audit fields are
                // overwritten so the submitted values cannot set them.
                WmsAutoMapper.Mapper.Map(skuVendorDTO, newSkuVendor);
                newSkuVendor.UPDATED_BY = user.UserID;
                newSkuVendor.UPDATED_DATE = DateTime.Now;
                _sku_vendorRepository.Update(newSkuVendor);

                // The logged JSON is the DTO as submitted, not the entity read back from the
                // database.
                ScopedTask.Run(taskUnity => {
                    MessageTool.SaveEventLog("WMS", C.R("SkuManage_000761"), JsonConvert.JsonSerializer(skuVendorDTO, false), user, userssid);
                });
            }
            else {
                // The new GUID and sequence ID are written into the DTO before mapping, so the
                // inserted row and the logged JSON both carry them and the caller's DTO holds the
                // new keys afterwards.
                skuVendorDTO.SKU_VENDOR_GUID = System.Guid.NewGuid().ToString();
                skuVendorDTO.SKU_VENDOR_ID = GenerateId();
                sku_vendor model = new sku_vendor();
                WmsAutoMapper.Mapper.Map(skuVendorDTO, model);
                AutoFillModelData(model);
                _sku_vendorRepository.Insert(model);

                ScopedTask.Run(taskUnity => {
                    MessageTool.SaveEventLog("WMS", C.R("SkuManage_000762"), JsonConvert.JsonSerializer(skuVendorDTO, false), user, userssid);
                });
            }

            // Nothing reaches the database until this commit, for both the update and the insert
            // path.
            _unitofWork.Commit();
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteSkuVendor(string id) {
            UnityTool.GetUnityContainer();
            var results = new List<SyncResult>();
            var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var userssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();

            // Looks the row up by SKU_VENDOR_ID, the generated sequence value, not by the GUID
            // that SaveSkuVendor uses to find rows for update.
            var sku_vendorObj = _sku_vendorRepository.Get(r => r.SKU_VENDOR_ID == id,  false);
            if (!results.Any()) {
                _sku_vendorRepository.Delete(sku_vendorObj);
                ScopedTask.Run(taskUnity => {

                    // The deleted entity is mapped back to SkuVendorEditDTO so the delete log has
                    // the same shape as the save logs.
                    MessageTool.SaveEventLog("WMS", C.R("SkuManage_000763"), JsonConvert.JsonSerializer(CommonMethod.MapData<sku_vendor, SkuVendorEditDTO>(sku_vendorObj, new SkuVendorEditDTO()), false), user, userssid);
                });

                // The returned list is the one created above; no entries are added to it in this
                // method.
                _punitOfWork.Commit();
            }
            return results;
        }

        /// <summary>
        /// 导入商品供应商
        /// </summary>
        /// <param name="objectList"></param>
        /// <returns></returns>
        public List<object> SaveImportSkuVendor(List<object> objectList) {
            var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            CacheManager.GetCache();
            // The warehouse ID in the session decides which warehouse model, and so which
            // container, the import uses.
            var warehouse_id = SessionEx.NewInstanceEachCall.GetSession<string>(Utility.SESSION_ID_WHGID);

            var TempwhModel = default(DTO_WMS_WAREHOUSE_INFO);
            // For the global warehouse, the model is built from the global warehouse info and
            // stamped with the current user as default; otherwise it comes from the session.
            if (CommonMethod.IsGlobalWh(warehouse_id)) {
                TempwhModel = CommonMethod.GetGlobalWhInfo().MapData(new DTO_WMS_WAREHOUSE_INFO());
                TempwhModel.IS_DEFAULT = "Y";
                TempwhModel.USERINFOID = user.UserInfoId.ToString();
                TempwhModel.USER_ID = user.UserID;
                TempwhModel.TTID = user.TTID;
            }
            else {
                TempwhModel = CommonHelper.GetWarehouseFromSession();
            }
            // The container is chosen by WH_GID, or by an empty string when no warehouse model was
            // found; the alias lookup below resolves from it.
            var unityContainer = UnityTool.GetUnityContainer(TempwhModel != null ? TempwhModel.WH_GID : string.Empty);
            var punitOfWork = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();
            // An empty list is rejected before any conversion or database access.
            if (!objectList.Any()) {
                throw new BusinessException(C.R("SkuManage_000764"));
            }

            var importSkuVendorDTOList = new List<ImportSkuVendorDTO>();
            // Items are cast with as, so an entry of another type yields null before
            // ToConvertValue runs.
            objectList.ForEach(r => {
                importSkuVendorDTOList.Add((r as ImportSkuVendorDTO).ToConvertValue<ImportSkuVendorDTO>());
            });

            // Batch rule one: any row that is not a global lot must have at least one
            // production-date field; a single row with IS_GLOBAL_LOT "N" and all three dates null
            // fails the whole import.
            if (importSkuVendorDTOList.Exists(r => r.IS_GLOBAL_LOT != "Y" && r.PRODUCE_DATE == null && r.PRODUCE_DATE_BEGIN == null && r.PRODUCE_DATE_END == null)) {
                throw new BusinessException(C.R("SkuManage_000765"));
            }

            // Batch rule two: the constraint kinds are exclusive. A global lot takes no dates, and
            // an exact PRODUCE_DATE excludes both range bounds; for example, PRODUCE_DATE together
            // with PRODUCE_DATE_END fails the import.
            if (importSkuVendorDTOList.Exists(r => (r.IS_GLOBAL_LOT == "Y" && r.PRODUCE_DATE != null) || (r.IS_GLOBAL_LOT == "Y" && (r.PRODUCE_DATE_BEGIN != null || r.PRODUCE_DATE_END != null)) || (r.PRODUCE_DATE != null && (r.PRODUCE_DATE_BEGIN != null || r.PRODUCE_DATE_END != null)))) {
                throw new BusinessException(C.R("SkuManage_000766"));
            }

            // In-batch duplicates are checked per kind on VALIDITY_PERIOD_TYPE and SKU_ID plus
            // dates formatted to the day, so two rows on the same day at different times collide.
            // Every row in these groups needs VALIDITY_PERIOD_DATE, because .Value on null throws
            // InvalidOperationException rather than BusinessException.
            importSkuVendorDTOList.Where(r => r.IS_GLOBAL_LOT == "Y").GroupBy(r => new {
                r.VALIDITY_PERIOD_TYPE,
                r.SKU_ID,
                r.IS_GLOBAL_LOT,
                VALIDITY_PERIOD_DATE = r.VALIDITY_PERIOD_DATE.Value.ToString("yyyy-MM-dd")
            }).ToList().ForEach(r => {
                if (r.Count() > 1) {
                    throw new BusinessException(string.Format(C.R("SkuManage_000767"), r.Key.VALIDITY_PERIOD_TYPE, r.Key.SKU_ID, r.Key.IS_GLOBAL_LOT, r.Key.VALIDITY_PERIOD_DATE));
                }
            });

            // Exact-date rows conflict when the production day and the validity day both match for
            // the same SKU and period type.
            importSkuVendorDTOList.Where(r => r.PRODUCE_DATE != null).GroupBy(r => new {
                r.VALIDITY_PERIOD_TYPE,
                r.SKU_ID,
                PRODUCE_DATE = r.PRODUCE_DATE.Value.ToString("yyyy-MM-dd"),
                VALIDITY_PERIOD_DATE = r.VALIDITY_PERIOD_DATE.Value.ToString("yyyy-MM-dd")
            }).ToList().ForEach(r => {
                if (r.Count() > 1) {
                    throw new BusinessException(string.Format(C.R("SkuManage_000768"), r.Key.VALIDITY_PERIOD_TYPE, r.Key.SKU_ID, r.Key.PRODUCE_DATE, r.Key.VALIDITY_PERIOD_DATE));
                }
            });

            // Range rows are compared only with rows of the same shape; this group needs both
            // bounds, and the two groups below cover begin-only and end-only rows, each with its
            // own message.
            importSkuVendorDTOList.Where(r => r.PRODUCE_DATE_BEGIN != null && r.PRODUCE_DATE_END != null).GroupBy(r => new {
                r.VALIDITY_PERIOD_TYPE,
                r.SKU_ID,
                PRODUCE_DATE_BEGIN = r.PRODUCE_DATE_BEGIN.Value.ToString("yyyy-MM-dd"),
                PRODUCE_DATE_END = r.PRODUCE_DATE_END.Value.ToString("yyyy-MM-dd"),
                VALIDITY_PERIOD_DATE = r.VALIDITY_PERIOD_DATE.Value.ToString("yyyy-MM-dd")
            }).ToList().ForEach(r => {
                if (r.Count() > 1) {
                    throw new BusinessException(string.Format(C.R("SkuManage_000769"), r.Key.VALIDITY_PERIOD_TYPE, r.Key.SKU_ID, r.Key.PRODUCE_DATE_BEGIN, r.Key.PRODUCE_DATE_END, r.Key.VALIDITY_PERIOD_DATE));
                }
            });

            importSkuVendorDTOList.Where(r => r.PRODUCE_DATE_BEGIN != null && r.PRODUCE_DATE_END == null).GroupBy(r => new {
                r.VALIDITY_PERIOD_TYPE,
                r.SKU_ID,
                PRODUCE_DATE_BEGIN = r.PRODUCE_DATE_BEGIN.Value.ToString("yyyy-MM-dd"),
                VALIDITY_PERIOD_DATE = r.VALIDITY_PERIOD_DATE.Value.ToString("yyyy-MM-dd")
            }).ToList().ForEach(r => {
                if (r.Count() > 1) {
                    throw new BusinessException(string.Format(C.R("SkuManage_000770"), r.Key.VALIDITY_PERIOD_TYPE, r.Key.SKU_ID, r.Key.PRODUCE_DATE_BEGIN, r.Key.VALIDITY_PERIOD_DATE));
                }
            });

            importSkuVendorDTOList.Where(r => r.PRODUCE_DATE_BEGIN == null && r.PRODUCE_DATE_END != null).GroupBy(r => new {
                r.VALIDITY_PERIOD_TYPE,
                r.SKU_ID,
                PRODUCE_DATE_END = r.PRODUCE_DATE_END.Value.ToString("yyyy-MM-dd"),
                VALIDITY_PERIOD_DATE = r.VALIDITY_PERIOD_DATE.Value.ToString("yyyy-MM-dd")
            }).ToList().ForEach(r => {
                if (r.Count() > 1) {
                    throw new BusinessException(string.Format(C.R("SkuManage_000771"), r.Key.VALIDITY_PERIOD_TYPE, r.Key.SKU_ID, r.Key.PRODUCE_DATE_END, r.Key.VALIDITY_PERIOD_DATE));
                }
            });

            var v_sku_listRepository = unityContainer.Resolve<CrudRepository<v_sku_list>>();
            var addedImportSkuVendorDTOList = new List<ImportSkuVendorDTO>();
            // Rows with no SKU_ID but with CUSTOMER_ALIAS1 name SKUs by alias; one query loads
            // every v_sku_list row for all such aliases at once.
            var nullOwnerIDList = importSkuVendorDTOList.Where(r => string.IsNullOrWhiteSpace(r.SKU_ID) && !string.IsNullOrWhiteSpace(r.CUSTOMER_ALIAS1)).ToList();
            var customer_alias1_List = nullOwnerIDList.Select(r => r.CUSTOMER_ALIAS1).ToList();
            var vSkuList = v_sku_listRepository.GetByQuery(t => customer_alias1_List.Contains(t.CUSTOMER_ALIAS1));
            // Each alias must match at least one SKU or the whole import fails. An alias matching
            // three SKUs across owners yields three rows that copy the rule fields, take OWNER_ID
            // and SKU_ID from the view, and leave CUSTOMER_ALIAS1 empty.
            nullOwnerIDList.ForEach(r => {
                var skuList = vSkuList.Where(t => t.CUSTOMER_ALIAS1 == r.CUSTOMER_ALIAS1).ToList();
                if (!skuList.Any()) {
                    throw new BusinessException(string.Format(C.R("SkuManage_000772"), r.CUSTOMER_ALIAS1));
                }
                addedImportSkuVendorDTOList.AddRange(skuList.Select(t => {
                    return new ImportSkuVendorDTO() {
                        OWNER_ID = t.OWNER_ID,
                        SKU_ID = t.SKU_ID,
                        IS_GLOBAL_LOT = r.IS_GLOBAL_LOT,
                        VENDOR_ID = r.VENDOR_ID,
                        PRODUCE_DATE = r.PRODUCE_DATE,
                        PRODUCE_DATE_BEGIN = r.PRODUCE_DATE_BEGIN,
                        PRODUCE_DATE_END = r.PRODUCE_DATE_END,
                        VALIDITY_PERIOD_DATE = r.VALIDITY_PERIOD_DATE,
                        VALIDITY_PERIOD_TYPE = r.VALIDITY_PERIOD_TYPE,
                        EXPIRING_DATE = r.EXPIRING_DATE,
                        ARRIVAL_CD = r.ARRIVAL_CD,
                        INTERVAL_DAYS = r.INTERVAL_DAYS,
                        REMARKS1 = r.REMARKS1,
                        REMARKS2 = r.REMARKS2,
                        REMARKS3 = r.REMARKS3,
                        REMARKS4 = r.REMARKS4
                    };
                }).ToList());
            });
            // The rebuilt list keeps rows that have a SKU_ID or no alias, then appends the
            // expanded rows; alias-only originals are dropped. Rows with neither value stay and
            // are rejected later by the SKU_ID check.
            objectList = new List<object>();
            importSkuVendorDTOList.Where(r => !string.IsNullOrWhiteSpace(r.SKU_ID) || string.IsNullOrWhiteSpace(r.CUSTOMER_ALIAS1)).ToList().ForEach(r => {
                objectList.Add(r);
            });
            addedImportSkuVendorDTOList.ForEach(r => {
                objectList.Add(r);
            });

            return SaveSkuVendor(objectList);
        }

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="objectList"></param>
        /// <returns></returns>
        private List<object> SaveSkuVendor(List<object> objectList) {
            // Resolved without a warehouse argument, so this container is obtained separately from
            // the one in SaveImportSkuVendor.
            var unityContainer = UnityTool.GetUnityContainer();
            var punitOfWork = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();
            var baseRepository = unityContainer.Resolve<CrudRepositoryBase>();
            var skuVendorRepository = unityContainer.Resolve<CrudRepository<sku_vendor>>();
            var skuRepository = unityContainer.Resolve<CrudRepository<sku>>();
            var skuRuleRepository = unityContainer.Resolve<CrudRepository<sku_rule>>();
            var v_sku_listRepository = unityContainer.Resolve<CrudRepository<v_sku_list>>();
            // Cache keyed by OWNER_ID and SKU_ID concatenated, so repeated rows for one SKU load
            // the sku and its rule only once.
            var skuDictionary = new Dictionary<string, sku>();

            // Collects failures only; an empty result means every row was inserted.
            var lst = new List<object>();
            for (var i = 0; i < objectList.Count; i++) {
                var item = (objectList[i] as ImportSkuVendorDTO).ToConvertValue<ImportSkuVendorDTO>();
                // Any exception inside a row is caught below, so one bad row does not stop the
                // others, and valid rows are still committed after the loop.
                try {
                    var v_sku_listDBModel = v_sku_listRepository.Get(r => r.OWNER_ID == item.OWNER_ID && r.SKU_ID == item.SKU_ID, false);
                    if (v_sku_listDBModel != null) {
                        // Alias consistency: if both the view and the row have an alias and they
                        // differ, the row fails; if only the view has one, the row takes it.
                        if (!string.IsNullOrWhiteSpace(v_sku_listDBModel.CUSTOMER_ALIAS1) && !string.IsNullOrWhiteSpace(item.CUSTOMER_ALIAS1) && v_sku_listDBModel.CUSTOMER_ALIAS1 != item.CUSTOMER_ALIAS1) {
                            throw new BusinessException(C.R("SkuManage_000773"));
                        }
                        else if (!string.IsNullOrWhiteSpace(v_sku_listDBModel.CUSTOMER_ALIAS1) && string.IsNullOrWhiteSpace(item.CUSTOMER_ALIAS1)) {
                            item.CUSTOMER_ALIAS1 = v_sku_listDBModel.CUSTOMER_ALIAS1;
                        }
                    }
                    // The batch rules are repeated per row, so they also apply to rows added by
                    // alias expansion.
                    if (item.IS_GLOBAL_LOT != "Y" && item.PRODUCE_DATE == null && item.PRODUCE_DATE_BEGIN == null && item.PRODUCE_DATE_END == null) {
                        throw new BusinessException(C.R("SkuManage_000765"));
                    }

                    if ((item.IS_GLOBAL_LOT == "Y" && item.PRODUCE_DATE != null) || (item.IS_GLOBAL_LOT == "Y" && (item.PRODUCE_DATE_BEGIN != null || item.PRODUCE_DATE_END != null)) || (item.PRODUCE_DATE != null && (item.PRODUCE_DATE_BEGIN != null || item.PRODUCE_DATE_END != null))) {
                        throw new BusinessException(C.R("SkuManage_000766"));
                    }

                    // Database duplicate checks follow the same kinds as the batch checks but
                    // compare full values rather than days. The GUID inequality excludes a stored
                    // row with the item's own GUID, and neither OWNER_ID nor VENDOR_ID is part of
                    // the match.
                    if (item.IS_GLOBAL_LOT == "Y") {
                        if (skuVendorRepository.Get(r => r.VALIDITY_PERIOD_TYPE == item.VALIDITY_PERIOD_TYPE && r.SKU_ID == item.SKU_ID && r.IS_GLOBAL_LOT == item.IS_GLOBAL_LOT && r.VALIDITY_PERIOD_DATE == item.VALIDITY_PERIOD_DATE && r.SKU_VENDOR_GUID != item.SKU_VENDOR_GUID, false) != null) {
                            throw new BusinessException(C.R("SkuManage_000774"));
                        }
                    }
                    else if (item.PRODUCE_DATE != null) {
                        if (skuVendorRepository.Get(r => r.VALIDITY_PERIOD_TYPE == item.VALIDITY_PERIOD_TYPE && r.SKU_ID == item.SKU_ID && r.PRODUCE_DATE == item.PRODUCE_DATE && r.VALIDITY_PERIOD_DATE == item.VALIDITY_PERIOD_DATE && r.SKU_VENDOR_GUID != item.SKU_VENDOR_GUID, false) != null) {
                            throw new BusinessException(C.R("SkuManage_000775"));
                        }
                    }
                    else if (item.PRODUCE_DATE_BEGIN != null || item.PRODUCE_DATE_END != null) {
                        // Begin-only rows match stored rows with the same begin whatever their
                        // end; for example, a stored 1-Jan to 10-Jan rule blocks a new begin-only
                        // 1-Jan rule with the same SKU, period type and validity date.
                        if (item.PRODUCE_DATE_BEGIN != null && item.PRODUCE_DATE_END != null) {
                            if (skuVendorRepository.Get(r => r.VALIDITY_PERIOD_TYPE == item.VALIDITY_PERIOD_TYPE && r.SKU_ID == item.SKU_ID && r.PRODUCE_DATE_BEGIN == item.PRODUCE_DATE_BEGIN && r.PRODUCE_DATE_END == item.PRODUCE_DATE_END && r.VALIDITY_PERIOD_DATE == item.VALIDITY_PERIOD_DATE && r.SKU_VENDOR_GUID != item.SKU_VENDOR_GUID, false) != null) {
                                throw new BusinessException(C.R("SkuManage_000776"));
                            }
                        }
                        else if (item.PRODUCE_DATE_BEGIN != null) {
                            if (skuVendorRepository.Get(r => r.VALIDITY_PERIOD_TYPE == item.VALIDITY_PERIOD_TYPE && r.SKU_ID == item.SKU_ID && r.PRODUCE_DATE_BEGIN == item.PRODUCE_DATE_BEGIN && r.VALIDITY_PERIOD_DATE == item.VALIDITY_PERIOD_DATE && r.SKU_VENDOR_GUID != item.SKU_VENDOR_GUID, false) != null) {
                                throw new BusinessException(C.R("SkuManage_000777"));
                            }
                        }
                        else if (item.PRODUCE_DATE_END != null) {
                            if (skuVendorRepository.Get(r => r.VALIDITY_PERIOD_TYPE == item.VALIDITY_PERIOD_TYPE && r.SKU_ID == item.SKU_ID && r.PRODUCE_DATE_END == item.PRODUCE_DATE_END && r.VALIDITY_PERIOD_DATE == item.VALIDITY_PERIOD_DATE && r.SKU_VENDOR_GUID != item.SKU_VENDOR_GUID, false) != null) {
                                throw new BusinessException(C.R("SkuManage_000778"));
                            }
                        }
                    }

                    #region 验证必填
                    // The owner must exist; the message joins resource text with the owner ID.
                    if (baseRepository.GetByID<owner>(item.OWNER_ID) == null) {
                        throw new BusinessException(C.R("Outbound_000543") + item.OWNER_ID + "," + C.R("SkuManage_000779"));
                    }
                    // SKU_ID is required, but this check runs after the duplicate queries above.
                    if (string.IsNullOrWhiteSpace(item.SKU_ID)) {
                        throw new BusinessException(C.R("SkuManage_000780"));
                    }
                    #endregion

                    #region 验证SKUID存在性(dictionary一本地缓存)
                    sku sku = null;
                    // Only active SKUs that were found are cached, so a missing or inactive SKU is
                    // queried again for each repeated row with the same key.
                    if (!skuDictionary.ContainsKey(item.OWNER_ID + item.SKU_ID)) {
                        sku = skuRepository.GetByID(item.OWNER_ID, item.SKU_ID);
                        if (sku != null) {
                            // A SKU flagged IS_ACTIVE "N" fails the row.
                            if (sku.IS_ACTIVE == "N") {
                                throw new BusinessException(item.SKU_ID + C.R("SkuManage_000781"));
                            }
                            sku.sku_rule = skuRuleRepository.GetByID(item.OWNER_ID, item.SKU_ID);
                            skuDictionary.Add(item.OWNER_ID + item.SKU_ID, sku);
                        }
                        else {
                            throw new BusinessException(item.SKU_ID + "," + C.R("SkuManage_000782"));
                        }
                    }
                    else {
                        sku = skuDictionary[item.OWNER_ID + item.SKU_ID];
                    }
                    // A supplied SKU_NAME is kept; otherwise the master SKU name fills it.
                    item.SKU_NAME = string.IsNullOrWhiteSpace(item.SKU_NAME) ? sku.SKU_NAME : item.SKU_NAME;
                    #endregion

                    #region 验证供应商
                    // The vendor is optional, but a given VENDOR_ID must exist, and its name fills
                    // an empty VENDOR_NAME.
                    if (!string.IsNullOrWhiteSpace(item.VENDOR_ID)) {
                        var vendor_info = baseRepository.GetByID<vendor>(item.VENDOR_ID);
                        if (vendor_info == null) {
                            throw new BusinessException(C.R("Outbound_000129") + item.VENDOR_ID + "," + C.R("SkuManage_000779"));
                        }
                        item.VENDOR_NAME = string.IsNullOrWhiteSpace(item.VENDOR_NAME) ? vendor_info.VENDOR_NAME : item.VENDOR_NAME;
                    }
                    #endregion

                    // Import never updates: each row becomes a new sku_vendor entity, and no GUID
                    // or ID is assigned in this method.
                    sku_vendor dbInfo = new sku_vendor();


                    WmsAutoMapper.Mapper.Map(item, dbInfo);
                    AutoFillModelData(dbInfo);
                    skuVendorRepository.Insert(dbInfo);
                }
                catch (Exception ex) {
                    // Each failure is added as one element, a two-item list holding the converted
                    // row and the exception message.
                    lst.Add(new List<object> { item, ex.Message });
                }
            }
            // One commit covers every row inserted in the loop.
            punitOfWork.Commit();
            return lst;
        }

        /// <summary>
        /// 搜索
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<sku_vendor> Search(SearchParameters seachParameters) {
            // Paging and filtering come from the supplied parameters; the page is materialized
            // into a list.
            return _sku_vendorRepository.GetByPage(seachParameters).ToList();
        }

        /// <summary>
        /// 验证商品供应商信息是否无效
        /// </summary>
        /// <param name="skuVendors">商品供应商</param>
        /// <param name="productDates">生产日期</param>
        /// <param name="isProhibit">是否禁收</param>
        /// <returns></returns>
        public bool IsVaild(List<sku_vendor> skuVendors, List<DateTime> productDates, bool isProhibit) {
            // Rule kinds have priority: a global lot beats exact dates, which beat ranges, and
            // only the highest kind present is consulted. An empty rule list returns true.
            if (skuVendors.Count > 0) {

                // A global rule ignores the dates entirely: with isProhibit true the result is
                // false, and with isProhibit false it is true.
                if (skuVendors.FirstOrDefault(n => n.IS_GLOBAL_LOT == "Y") != null) {
                    return !isProhibit;//全局禁收||非全局批次允许收货

                }
                var skuVendorsTemp1 = skuVendors.Where(n => n.PRODUCE_DATE != null).ToList();
                if (skuVendorsTemp1.Count > 0) {
                    skuVendors = skuVendorsTemp1;
                    // In prohibit mode any date matching a rule returns false; with no match,
                    // control falls through to the final return true.
                    if (isProhibit) {
                        foreach (var productDate in productDates) {
                            // Matching is exact DateTime equality, so a time component on either
                            // side prevents a match.
                            if (skuVendors.FirstOrDefault(n => n.PRODUCE_DATE == productDate) != null) {
                                return false;
                            }
                        }
                    }
                    else {
                        // In allow mode every date must match some rule; for rules on 2-Jan and
                        // dates {2-Jan, 3-Jan}, 3-Jan is unmatched and the result is false. No
                        // dates gives true.
                        var guard = true;
                        foreach (var productDate in productDates) {
                            if (skuVendors.FirstOrDefault(n => n.PRODUCE_DATE == productDate) == null) {
                                guard = false;
                            }
                        }
                        return guard;
                    }
                }
                else {
                    var skuVendorsTemp2 = skuVendors.Where(n => n.PRODUCE_DATE_BEGIN != null || n.PRODUCE_DATE_END != null).ToList();
                    if (skuVendorsTemp2.Count > 0) {
                        skuVendors = skuVendorsTemp2;
                        if (isProhibit) {
                            foreach (var productDate in productDates) {
                                // A null begin is unbounded below and a null end unbounded above,
                                // with both bounds inclusive; for a 1-Jan to 10-Jan rule, a 10-Jan
                                // date matches.
                                if (skuVendors.FirstOrDefault(n => (n.PRODUCE_DATE_BEGIN != null && productDate >= n.PRODUCE_DATE_BEGIN || n.PRODUCE_DATE_BEGIN == null) && (n.PRODUCE_DATE_END != null ? productDate <= n.PRODUCE_DATE_END : true)) != null) {
                                    return false;
                                }
                            }
                        }
                        else {
                            var guard = true;
                            foreach (var productDate in productDates) {
                                if (skuVendors.FirstOrDefault(n => (n.PRODUCE_DATE_BEGIN != null && productDate >= n.PRODUCE_DATE_BEGIN || n.PRODUCE_DATE_BEGIN == null) && (n.PRODUCE_DATE_END != null ? productDate <= n.PRODUCE_DATE_END : true)) == null) {
                                    guard = false;
                                }
                            }
                            return guard;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 生成货品供应商ID
        /// </summary>
        private string GenerateId()
        {
            // Takes the next value of the "SKU_VENDOR" number sequence as a string; only the
            // insert path of the single-record save uses it.
            return NextNumGenService.GetInstance().GenNextNumStr("SKU_VENDOR");
        }
    }
}
