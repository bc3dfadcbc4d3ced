/*
 * Manages warehouse owner master data: it deletes owners together with their settings, copies
 * owner-level rules into SKU rules, queries owner and setting records, and repeats changes to the
 * shared PUBLIC owner in other warehouses. Batch operations take comma-separated owner ids and
 * report each id's outcome as a SyncResult with IS_OK and the error message, rather than stopping
 * at the first failure. Database work for the current warehouse goes through the injected unit of
 * work and repository. Other warehouses are reached through services resolved from a child
 * container built for that warehouse. GetWhList gives the target warehouses for PUBLIC changes and
 * leaves out the current one, and a service copy made for another warehouse gets an empty list, so
 * a change is passed on only one level.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Systems.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Import;
using SCM.Contract.Common;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Proxy.ThirdParty;
using Quantum.FrameWorkCore.WebUI.TableExportExtend;
using SCM.Contract.ConvertValue;

namespace SCM.WMS7.Service
{
    public partial class OwnerService : BaseService, IOwnerService
    {
        /// <summary>
        /// Unit of work of the current warehouse's context; the delete and SKU-rule methods commit
        /// through it once per owner id.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Generic repository used for reads and updates in the current warehouse; its changes are
        /// saved when _unitofWork commits.
        /// </summary>
        private CrudRepositoryBase _crud;
        /// <summary>
        /// Work context of this service; CommonMethod reads the current warehouse from it for
        /// auto-fill and for SaveOpSettingUdf.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Shared helper that builds the paged query lists and edit models returned by the Get
        /// methods below.
        /// </summary>
        private BaseDataServiceEx _baseDataEx;
        private UdfMethod _udfmethod;

        /// <summary>
        /// All collaborators come from the container, so a service resolved from a warehouse child
        /// container works against that warehouse's context.
        /// </summary>
        public OwnerService(UnitOfWork<scmwmsContext> unitOfWork,
          CrudRepositoryBase _crud
          , IWmsWorkContext unity
          , BaseDataServiceEx baseDataEx
          , UdfMethod udfmethod)
        {

            this._unitofWork = unitOfWork;
            this._crud = _crud;
            this._unity = unity;
            this._baseDataEx = baseDataEx;
            this._udfmethod = udfmethod;
        }

        #region 公共方法
        public void AutoFillModelData<T>(T oraModel)
        {
            // CommonMethod fills the model from the work context first, and the base class fill
            // runs after it, so any field both of them set ends with the base class value.
            CommonMethod.AutoFillModelData<T>(oraModel, _unity, false, true);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// Returns the active warehouse configurations other than the current one. These are the
        /// targets when a PUBLIC owner change is repeated elsewhere.
        /// </summary>
        private List<WHConfigQueryDTO> GetWhList()
        {
            // A copy already running in another warehouse passes nothing on.
            if (_isWarehouseCopy) return new List<WHConfigQueryDTO>();
            var cacheObj = CacheManager.GetCache();
            var login = UserContext.GetLoginUser();
            var whModel = CommonHelper.GetWarehouseFromSession();
            bool isAdd = false;
            // No warehouse in the session: the user's default warehouse right is used, else the
            // first right; with no rights at all, the first warehouse the login lists is used.
            if (whModel == null)
            {
                var whRightList = login.GetListWHRight();
                if (whRightList != null && whRightList.Count > 0)
                {
                    var right = whRightList.Where(w => w.IS_DEFAULT == StringField.YES).FirstOrDefault() ?? whRightList.FirstOrDefault();
                    if (right != null)
                    {
                        // The right only carries WH_GID, so the full warehouse record is looked up
                        // among the login's warehouses and stays null if none matches.
                        whModel = login.GetListWmsWareHouses().FirstOrDefault(f => f.WH_GID == right.WH_GID);
                    }
                }
                else
                {
                    whModel = login.GetListWmsWareHouses().FirstOrDefault();
                }
                // Marks that the current warehouse was worked out here and not read from the
                // session, so it can be stored in the session further down.
                isAdd = true;
            }
            // The configuration list is fetched from the role service only when the cache has
            // none, and the result is cached for later calls.
            var whConfigs = CommonMethod.GetWhconfigsByCache();
            if (whConfigs == null)
            {
                var param = new SearchParameters();
                // A page size of 9999 together with the IS_ACTIVE = Y and TTID filters loads every
                // active configuration of the user's TTID in one call, ordered by WH_GID.
                param.PageInfo.PageSize = 9999;
                param.PageInfo.SortField = "WH_GID";
                param.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "IS_ACTIVE", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = Quantum.FrameWorkCore.YesOrNo.Y.ToString() });
                //设置tt
                param.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "TTID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = UserContext.GetLoginUser().TTID });
                whConfigs = SCMRoleManageClinet.GetInstance().GetWHConfigData(param, "");
                CommonMethod.SetWhconfigsCache(whConfigs);

                // If no warehouse could be found from the session or the login, the first
                // configuration is mapped into a warehouse record, marked as default and stamped
                // with the login's user ids.
                var first = whConfigs.FirstOrDefault();
                if (first != null && whModel == null)
                {
                    whModel = CommonMethod.MapData<WHConfigQueryDTO, Quantum.FrameWorkCore.CommonModels.DTO_WMS_WAREHOUSE_INFO>(first, new Quantum.FrameWorkCore.CommonModels.DTO_WMS_WAREHOUSE_INFO());
                    whModel.IS_DEFAULT = StringField.YES;
                    whModel.USERINFOID = login.UserInfoId.ToString();
                    whModel.USER_ID = login.UserID;
                    whModel.TTID = login.TTID;
                }

                // The warehouse is written to the session only when it was chosen in this method,
                // and only on this cache-miss path.
                if (whModel != null && isAdd)
                {
                    SessionEx.NewInstanceEachCall.SetSession("WmsWareHouses", whModel);
                }
            }

            // The current warehouse is filtered out, so a PUBLIC change made here is never
            // repeated on the warehouse that made it.
            return whConfigs.Where(w => w.WH_GID != whModel.WH_GID).ToList();
        }
        #endregion
        //------------------------------------Delete-----------------------------------------

        public List<SyncResult> DeleteOwners(string ownerids)
        {
            // The id string goes through StringUtil.ReplaceSQLInject before splitting. Empty
            // entries, such as those from "A,,B" or a trailing comma, are dropped.
            ownerids = StringUtil.ReplaceSQLInject(ownerids);
            List<SyncResult> syncResult = new List<SyncResult>();
            List<string> listpids = ownerids.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
            // PUBLIC is taken out of the list, so the per-owner loop below does not handle it. Its
            // records are deleted here in each other warehouse the user may access.
            if (listpids.Contains("PUBLIC"))
            {
                listpids.Remove("PUBLIC");
                //需要删除公共货主，
                var nowWhModel = CommonHelper.GetWarehouseFromSession();
                // Starts from the warehouses that pass the user's rights check, minus the current
                // one. Warehouses in the third-party configuration are then removed as well.
                var whModelLs = CommonMethod.GetCheckWmsWareHousesRight(UserContext.GetLoginUser()).GetListWmsWareHouses().Where(w => w.WH_GID!=nowWhModel.WH_GID).ToList();
                var whThridparty = CommonMethod.GetThridWhconfigs();
                if (!StringHelper.IsEmpty(whThridparty))
                {
                    whModelLs.RemoveAll(w=>whThridparty.Any(t=>t.WH_GID==w.WH_GID));
                }

                foreach (var whinfo in whModelLs)
                {
                    // Each warehouse gets its own child container, so the unit of work and
                    // repositories resolved from it act on that warehouse's database. Each
                    // warehouse is committed separately.
                    using (var childContainer = Tools.UnityTool.GetCreateChildContainer(whinfo))
                    {
                        var unitOfWork = childContainer.Resolve<UnitOfWork<scmwmsContext>>();
                        var _owner_rp_setting = childContainer.Resolve<CrudRepository<owner_rp_setting>>();
                        var _owner_op_setting = childContainer.Resolve<CrudRepository<owner_op_setting>>();
                        var _sku = childContainer.Resolve<CrudRepository<sku>>();
                        // The PUBLIC RP and OP setting rows are read before any delete, because
                        // their GUIDs are needed to remove the list rows after the parent rows are
                        // gone.
                        var publicOwnerRPs = _owner_rp_setting.GetByQuery(q => q.OWNER_ID == "PUBLIC").ToList();
                        var publicOwnerOPs = _owner_op_setting.GetByQuery(q => q.OWNER_ID == "PUBLIC").ToList();
                        string colName = "OWNER_ID";
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "OWNER_ALR_SETTING", colName, "PUBLIC");
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "OWNER_TYPE_SETTING", colName, "PUBLIC");
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "OWNER_WORK_SETTING", colName, "PUBLIC");
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "OWNER_WORK_SETTING", colName, "PUBLIC");
                        // List rows are removed by their parent GUID before the parent setting
                        // rows, and the OWNER row is deleted last.
                        foreach (var owner_Rp in publicOwnerRPs)
                        {
                            CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "OWNER_RP_SETTING_LIST", "ORPS_GUID", owner_Rp.ORPS_GUID);
                        }
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "OWNER_RP_SETTING", colName, "PUBLIC");
                        foreach (var owner_Op in publicOwnerOPs)
                        {
                            CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "OWNER_OP_SETTING_LIST", "OOPS_GUID", owner_Op.OOPS_GUID);
                        }
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "OWNER_OP_SETTING", colName, "PUBLIC");
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "OWNER", colName, "PUBLIC");
                        unitOfWork.Commit();
                    }
                }
            }
            // The RP and OP settings of every requested owner are loaded once, before the loop.
            // Their GUIDs are still needed for list-row deletes after earlier iterations have
            // removed settings.
            var tempOwnerRPs = _crud.GetByQuery<owner_rp_setting>(q => listpids.Contains(q.OWNER_ID)).ToList();
            var tempOwnerOPs = _crud.GetByQuery<owner_op_setting>(q => listpids.Contains(q.OWNER_ID)).ToList();
            foreach (var item in listpids)
            {
                try
                {
                    // Any SKU still using the owner blocks the delete. The BusinessException
                    // carries the localized message with the owner id, and the catch below records
                    // it.
                    if (_crud.GetByQuery<sku>(q => q.OWNER_ID == item).FirstOrDefault() != null)
                        throw new BusinessException(string.Format(C.R("TradePartner_000005"), item));

                    //OWNER_ALR_SETTING、OWNER_TYPE_SETTING、OWNER_WORK_SETTING、OWNER_OP_SETTING、OWNER_RP_SETTING、OWNER_RP_SETTING_LIST、OWNER_OP_SETTING_LIST
                    string colName = "OWNER_ID";
                    // Same order as the PUBLIC branch: the settings keyed by OWNER_ID first, then
                    // the list rows through their parent GUIDs, then the parent settings, then the
                    // OWNER row.
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "OWNER_ALR_SETTING", colName, item);
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "OWNER_TYPE_SETTING", colName, item);
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "OWNER_WORK_SETTING", colName, item);
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "OWNER_WORK_SETTING", colName, item);
                    foreach (var owner_Rp in tempOwnerRPs.Where(w => w.OWNER_ID == item))
                    {
                        CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "OWNER_RP_SETTING_LIST", "ORPS_GUID", owner_Rp.ORPS_GUID);
                    }
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "OWNER_RP_SETTING", colName, item);
                    foreach (var owner_Op in tempOwnerOPs.Where(w => w.OWNER_ID == item))
                    {
                        CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "OWNER_OP_SETTING_LIST", "OOPS_GUID", owner_Op.OOPS_GUID);
                    }
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "OWNER_OP_SETTING", colName, item);
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "OWNER", colName, item);
                    // The commit happens inside the loop, so each owner id is saved on its own. An
                    // id that throws adds a NO result with the message, and the loop goes on to
                    // the next id.
                    _unitofWork.Commit();

                    syncResult.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = item,
                        DATA_LINE_ID = "",
                        IS_OK = StringField.YES,
                        ERROR_MSG = ""
                    });
                }
                catch (System.Exception ex)
                {
                    syncResult.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = item,
                        DATA_LINE_ID = "",
                        IS_OK = StringField.NO,
                        ERROR_MSG = ex.Message
                    });
                }

            }
            //清除缓存
            CacheMethod.ClearCache<owner_op_setting>();
            // The owner and setting caches are cleared after the loop, whatever the per-id
            // outcomes, so later reads pick up the deleted rows from the database.
            CacheMethod.ClearCache<owner_op_setting_list>();
            CacheMethod.ClearCache<owner_rp_setting>();
            CacheMethod.ClearCache<owner_rp_setting_list>();
            CacheMethod.ClearCache<owner_alr_setting>();
            CacheMethod.ClearCache<owner_type_setting>();
            CacheMethod.ClearCache<owner_work_setting>();
            CacheMethod.ClearCache<owner>();

            return syncResult;
        }

        /// <summary>
        /// Copies rule and location settings from each listed owner onto that owner's SKU rules.
        /// OWNER_UDF1 of the DTO selects the mode, and OWNER_ID holds the comma-separated owner
        /// ids.
        /// </summary>
        public List<SyncResult> InitalizeSkuRule(OwnerEditDTO ownerEditDTO)
        {
            List<SyncResult> rslist = new List<SyncResult>();
            string ownerids = ownerEditDTO.OWNER_ID;
            var udf1 = ownerEditDTO.OWNER_UDF1;
            List<string> idlist = ownerids.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
            foreach (var item in idlist)
            {
                try
                {
                    // The owner is looked up by id. It is used only when the owner has SKU rules,
                    // so a missing owner causes an exception only in that case, and the catch then
                    // records it as a NO result.
                    var owner = _crud.GetByID<SCM.WMS7.Model.Models.owner>(item);
                    List<sku_rule> skuRules = _crud.GetByQuery<sku_rule>(q => q.OWNER_ID == item);
                    // An owner with no SKU rules is skipped and adds no entry to the result list.
                    // The list can therefore hold fewer entries than ids given.
                    if (skuRules != null && skuRules.Count > 0)
                    {
                        // 定义覆盖的原则
                        bool isCover = false;
                        // OWNER_UDF1 equal to "2" overwrites every listed field. Any other value,
                        // including empty, fills only the fields that are blank. Example: a rule
                        // with ALLOCATE_RULE_ID "R1" and owner value "R2" keeps "R1" unless
                        // OWNER_UDF1 is "2".
                        if (!string.IsNullOrEmpty(udf1) && udf1 == "2")
                        {
                            isCover = true;
                        }
                        foreach (var skurule in skuRules)
                        {
                            if (isCover)
                            {
                                // 覆盖
                                skurule.PALLETIZED_RULE_ID = owner.PALLETIZED_RULE_ID;
                                skurule.SERIAL_RULE_ID = owner.SERIAL_RULE_ID;
                                skurule.PUTAWAY_RULE_ID = owner.PUTAWAY_RULE_ID;
                                skurule.REP_PUTAWAY_RULE_ID = owner.REP_PUTAWAY_RULE_ID;
                                skurule.MOVE_PUTAWAY_RULE_ID = owner.MOVE_PUTAWAY_RULE_ID;
                                skurule.VALIDATION_IN_RULE_ID = owner.VALIDATION_IN_RULE_ID;
                                // The SKU rule field PUTAWAY_LOC_SC takes its value from the owner
                                // field PUTAWAY_LOCATION_SC; the names differ on the two sides.
                                skurule.PUTAWAY_LOC_SC = owner.PUTAWAY_LOCATION_SC;
                                skurule.IN_LOC = owner.IN_LOC;
                                skurule.QC_IN_LOC = owner.QC_IN_LOC;
                                skurule.ROTATION_RULE_ID = owner.ROTATION_RULE_ID;
                                skurule.PREALLOCATE_RULE_ID = owner.PREALLOCATE_RULE_ID;
                                skurule.ALLOCATE_RULE_ID = owner.ALLOCATE_RULE_ID;
                                skurule.QC_OUT_LOC = owner.QC_OUT_LOC;
                                skurule.QC_RULE_ID = owner.QC_RULE_ID;
                                skurule.INVCOUNT_DIFFER_RULE_ID = owner.INVCOUNT_DIFFER_RULE_ID;
                                skurule.RETURN_LOC = owner.RETURN_LOC;
                                skurule.FREE_STORAGE_DAYS = owner.FREE_STORAGE_DAYS;
                                skurule.STOCKUP_RULE_ID = owner.STOCKUP_RULE_ID;
                            }
                            else
                            {
                                // 判断是否存在之前的规则，存在不变（不覆盖），不存在就取货主配置
                                if (string.IsNullOrEmpty(skurule.PALLETIZED_RULE_ID))
                                {
                                    skurule.PALLETIZED_RULE_ID = owner.PALLETIZED_RULE_ID;
                                }
                                if (string.IsNullOrEmpty(skurule.SERIAL_RULE_ID))
                                {
                                    skurule.SERIAL_RULE_ID = owner.SERIAL_RULE_ID;
                                }
                                if (string.IsNullOrEmpty(skurule.PUTAWAY_RULE_ID))
                                {
                                    skurule.PUTAWAY_RULE_ID = owner.PUTAWAY_RULE_ID;
                                }
                                if (string.IsNullOrEmpty(skurule.REP_PUTAWAY_RULE_ID))
                                {
                                    skurule.REP_PUTAWAY_RULE_ID = owner.REP_PUTAWAY_RULE_ID;
                                }
                                if (string.IsNullOrEmpty(skurule.MOVE_PUTAWAY_RULE_ID))
                                {
                                    skurule.MOVE_PUTAWAY_RULE_ID = owner.MOVE_PUTAWAY_RULE_ID;
                                }
                                if (string.IsNullOrEmpty(skurule.VALIDATION_IN_RULE_ID))
                                {
                                    skurule.VALIDATION_IN_RULE_ID = owner.VALIDATION_IN_RULE_ID;
                                }
                                if (string.IsNullOrEmpty(skurule.PUTAWAY_LOC_SC))
                                {
                                    skurule.PUTAWAY_LOC_SC = owner.PUTAWAY_LOCATION_SC;
                                }
                                if (string.IsNullOrEmpty(skurule.IN_LOC))
                                {
                                    skurule.IN_LOC = owner.IN_LOC;
                                }
                                if (string.IsNullOrEmpty(skurule.QC_IN_LOC))
                                {
                                    skurule.QC_IN_LOC = owner.QC_IN_LOC;
                                }
                                if (string.IsNullOrEmpty(skurule.ROTATION_RULE_ID))
                                {
                                    skurule.ROTATION_RULE_ID = owner.ROTATION_RULE_ID;
                                }
                                if (string.IsNullOrEmpty(skurule.PREALLOCATE_RULE_ID))
                                {
                                    skurule.PREALLOCATE_RULE_ID = owner.PREALLOCATE_RULE_ID;
                                }
                                if (string.IsNullOrEmpty(skurule.ALLOCATE_RULE_ID))
                                {
                                    skurule.ALLOCATE_RULE_ID = owner.ALLOCATE_RULE_ID;
                                }
                                if (string.IsNullOrEmpty(skurule.QC_OUT_LOC))
                                {
                                    skurule.QC_OUT_LOC = owner.QC_OUT_LOC;
                                }
                                if (string.IsNullOrEmpty(skurule.QC_RULE_ID))
                                {
                                    skurule.QC_RULE_ID = owner.QC_RULE_ID;
                                }
                                if (string.IsNullOrEmpty(skurule.INVCOUNT_DIFFER_RULE_ID))
                                {
                                    skurule.INVCOUNT_DIFFER_RULE_ID = owner.INVCOUNT_DIFFER_RULE_ID;
                                }
                                if (string.IsNullOrEmpty(skurule.RETURN_LOC))
                                {
                                    skurule.RETURN_LOC = owner.RETURN_LOC;
                                }
                                if (string.IsNullOrEmpty(skurule.STOCKUP_RULE_ID))
                                {
                                    skurule.STOCKUP_RULE_ID = owner.STOCKUP_RULE_ID;
                                }
                                // Free storage days count as unset when CommonMethod.GetDecValue
                                // gives zero or less. Example: a rule with 0 days takes the
                                // owner's value, while one with 5 keeps 5.
                                if (CommonMethod.GetDecValue(skurule.FREE_STORAGE_DAYS) <= 0)
                                {
                                    skurule.FREE_STORAGE_DAYS = owner.FREE_STORAGE_DAYS;
                                }
                            }

                            // Each rule is updated through the repository, and the changes are
                            // saved by the commit that follows the success entry.
                            _crud.Update<sku_rule>(skurule);
                        }
                        rslist.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = item,
                            DATA_LINE_ID = "",
                            IS_OK = StringField.YES,
                            ERROR_MSG = ""
                        });
                        // One commit per owner. If an exception is thrown before it, that owner
                        // gets a NO result and the next owner is still handled.
                        _unitofWork.Commit();
                    }
                }
                catch (System.Exception ex)
                {
                    rslist.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = item,
                        DATA_LINE_ID = "",
                        IS_OK = StringField.NO,
                        ERROR_MSG = ex.Message
                    });
                }

            }
            return rslist;
        }

        public List<OwnerQueryDTO> GetOwnerQueryByParam(SearchParameters seachParameters)
        {
            // Paged owner list built by the base data helper from the given search parameters.
            return _baseDataEx.GetQueryModeList<owner, OwnerQueryDTO>(seachParameters, "", null, "PC");
        }

        public OwnerEditDTO GetOwnerEditDtoById(string ownerID)
        {
            // Loads one owner by key and maps it into the edit DTO through the base data helper.
            return _baseDataEx.GetEditModel<owner, OwnerEditDTO>(ownerID);
        }

        public List<OwnerAlrSettingEditDTO> GetOwnerAlrSettingEditByParam(SearchParameters seachParameters)
        {
            // Alert settings are returned in their edit DTO shape, built with the same query
            // helper.
            return _baseDataEx.GetQueryModeList<owner_alr_setting, OwnerAlrSettingEditDTO>(seachParameters, "", null, "PC");
        }

        public List<OwnerTypeSettingQueryDTO> GetOwnerTypeSettingQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<owner_type_setting, OwnerTypeSettingQueryDTO>(seachParameters, "", null, "PC");
        }

        #region 公共货主设置同步到各仓
        /// <summary>
        /// Set on an OwnerService that repeats a PUBLIC change in one more warehouse, so that it does
        /// not pass the change on again (GetWhList gives it no warehouses).
        /// </summary>
        private bool _isWarehouseCopy;

        /// <summary>
        /// Repeats a save or delete of this service in the warehouse of whModel, as the given user,
        /// on an OwnerService of that warehouse's work context.
        /// </summary>
        private T InWarehouse<T>(WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid, Func<OwnerService, T> action)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            using (var workScope = SCM.WMS7.Service.Tools.UnityTool.GetCreateChildContainer(whModel))
            {
                var service = workScope.Resolve<OwnerService>();
                // Setting the flag before the action runs makes GetWhList on the copy return an
                // empty list, so the copy applies the change only to its own warehouse.
                service._isWarehouseCopy = true;
                return action(service);
            }
        }

        private bool SaveOwnerAndLotAttr(OwnerEditDTO ownerDTO, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Runs the public SaveOwnerAndLotAttr of the target warehouse's service with the same
            // DTO object.
            return InWarehouse(whModel, loginUser, userssid, s => s.SaveOwnerAndLotAttr(ownerDTO));
        }

        private List<object> SaveOwnerType(List<OwnerTypeSettingEditDTO> objectList, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            return InWarehouse(whModel, loginUser, userssid, s => s.SaveOwnerType(objectList));
        }

        private bool DeleteOrderType(List<owner_type_setting> typesettingList, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Each type setting is reduced to a one-element key array holding its GUID, which is
            // the key shape DeleteOrderType takes.
            return InWarehouse(whModel, loginUser, userssid, s => s.DeleteOrderType(typesettingList.Select(t => new object[] { t.GUID }).ToList()));
        }

        private bool DeleteOwneRpSetting(string orpsGuid, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // The single GUID is wrapped as a list holding one key array, the shape the public
            // delete takes; the other single-GUID deletes below do the same.
            return InWarehouse(whModel, loginUser, userssid, s => s.DeleteOwneRpSetting(new List<object[]> { new object[] { orpsGuid } }));
        }

        private bool DeleteOwnerOpSetting(string oopsGuid, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            return InWarehouse(whModel, loginUser, userssid, s => s.DeleteOwnerOpSetting(new List<object[]> { new object[] { oopsGuid } }));
        }

        private List<object> SaveOpSetting(List<OwnerOPSettingEditDTO> objectList, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Passes the same DTO list to the other warehouse's SaveOpSetting and returns its
            // result list.
            return InWarehouse(whModel, loginUser, userssid, s => s.SaveOpSetting(objectList));
        }

        private bool SaveOwnerOpFlow(OwnerOPSettingEditDTO ownerOPSettingDTO, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            return InWarehouse(whModel, loginUser, userssid, s => s.SaveOwnerOpFlow(ownerOPSettingDTO));
        }

        private bool DeleteOwnerInvSetting(string invPsGuid, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            return InWarehouse(whModel, loginUser, userssid, s => s.DeleteOwnerInvSetting(new List<object[]> { new object[] { invPsGuid } }));
        }

        private List<object> SaveInvSetting(List<OwnerInvSettingEditDTO> objectList, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            return InWarehouse(whModel, loginUser, userssid, s => s.SaveInvSetting(objectList));
        }

        private string SaveOwnerWorkSetting(OwnerWorkSettingEditDTO ownerWorkSettingEditDTO, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Returns the string result of the target warehouse's SaveOwnerWorkSetting unchanged.
            return InWarehouse(whModel, loginUser, userssid, s => s.SaveOwnerWorkSetting(ownerWorkSettingEditDTO));
        }
        #endregion

        #region 出库流程下注册自定义按钮
        public OwnerOPSettingUdfEditDTO GetOwnerOPSettingUdfEditDTO(string guid)
        {
            // Loads one custom-button record of an outbound flow by GUID as an edit DTO.
            return _baseDataEx.GetEditModel<owner_op_setting_udf, OwnerOPSettingUdfEditDTO>(guid);
        }

        public List<OwnerOPSettingUdfQueryDTO> GetOwnerOPSettingUdfQueryByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<owner_op_setting_udf, OwnerOPSettingUdfQueryDTO>(seachParameters, "", null, "PC");
        }

        /// <summary>
        /// Saves the custom step in this warehouse and, for a PUBLIC flow, in every other warehouse in
        /// the background. Returns empty on success, else the message.
        /// </summary>
        public string SaveOpSettingUdf(OwnerOPSettingUdfEditDTO opudfDto)
        {
            // The user and session id are read here on the request and passed along, so the
            // background saves run as the same user.
            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            var result = SaveOpSettingUdf(opudfDto, CommonMethod.GetWh(_unity), user, userssid);
            // The change is passed on only when the local save returned no message and the parent
            // OP setting belongs to PUBLIC. A parent setting that is not found counts as not
            // PUBLIC.
            if (string.IsNullOrEmpty(result) && _crud.GetByID<owner_op_setting>(opudfDto.OOPS_GUID)?.OWNER_ID == "PUBLIC")
            {
                foreach (var item in GetWhList())
                {
                    // Each other warehouse is saved in a ScopedTask that is not awaited, so the
                    // returned result reflects only the current warehouse's save.
                    ScopedTask.Run(taskUnity => SaveOpSettingUdf(opudfDto, item, user, userssid));
                }
            }
            return result;
        }
        #endregion
    }


}
