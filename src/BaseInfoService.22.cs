/*
 * Saves and deletes warehouse base data: lot templates with their detail rows, import records and
 * import settings with their details, putaway rule lines, user-to-area authorizations, and
 * flattened pack detail levels. It also maps a DTO type name to the delegate that syncs that
 * entity. Most methods follow one path. They get repositories and a unit of work, either from the
 * container or from instance fields. They map each incoming DTO onto a new or loaded entity with
 * the shared mapper and run AutoFillModelData and ConvertNULL before staging it. They commit, then
 * clear the cached sets of the entity types they touched. The area authorization methods also
 * start background tasks after the commit to rebuild the current user's location and area
 * authorization caches.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CustomException;
using Quantum.FrameWorkCore.DynamicSearch;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Builder;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Tools;
using Quantum.FrameWorkCore.HTTPClient;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebModels;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.ServiceResult;
using SCM.WMS7.DTO.ServiceResult.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Query.BaseInfo;
using static SCM.WMS7.Service.Common.MiscellaneousMethod;


namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 组盘模板保存

        /// <summary>
        /// 组盘模板保存
        /// </summary>
        /// <param name="objectList">批量保存的对象</param>
        /// <returns></returns>
        public List<object> SaveLotTemplate(string operation, List<object> objectList)
        {
            // Repositories and the unit of work are resolved from the container for this call, not
            // taken from the instance fields; the per-template Commit below is the only save call
            // in the loop.
            IWmsWorkContext GetUnity = UnityTool.GetUnityContainer();
            var crud = GetUnity.Resolve<CrudRepository<lot_template>>();
            var crudDetail = GetUnity.Resolve<CrudRepository<lot_template_detail>>();
            var importsettingCrud = GetUnity.Resolve<CrudRepository<import_setting>>();
            var importsettingDetailCrud = GetUnity.Resolve<CrudRepository<import_setting_detail>>();
            var unitofWork = GetUnity.Resolve<UnitOfWork<scmwmsContext>>();
            // With a null or empty operation, importSetting stays null and CheckUpdateData
            // receives null; otherwise the import setting named by the operation is loaded once
            // and used for every template.
            import_setting importSetting = string.IsNullOrEmpty(operation) ? null : CommonMethod.GetImportSetting(importsettingCrud, importsettingDetailCrud, operation);
            List<object> saveObjectErrorList = new List<object>();
            // Each template is handled on its own, so a failure is recorded and the loop goes on
            // with the next element.
            for (var i = 0; i <= objectList.Count - 1; i++)
            {
                // The `as` cast yields null for an element that is not a LotTemplateEditDTO;
                // reading its id then throws inside the try, and the failure is recorded with a
                // null DTO.
                LotTemplateEditDTO dto = objectList[i] as LotTemplateEditDTO;
                try
                {
                    // The primary-key lookup decides between insert and update for the header.
                    var lotTemplateModel = crud.GetByID(dto.LOT_TEMPLATE_ID);
                    if (lotTemplateModel == null)
                    {
                        //头档
                        CommonMethod.CheckUpdateData("INSERT", importSetting, null, null);
                        lotTemplateModel = new lot_template();
                        WmsAutoMapper.Mapper.Map<LotTemplateEditDTO, lot_template>(dto, lotTemplateModel);
                        // AutoFillModelData runs after the mapping, so the values it fills are not
                        // overwritten by the DTO.
                        AutoFillModelData(lotTemplateModel);
                        CommonMethod.ConvertNULL(lotTemplateModel, true);
                        crud.Insert(lotTemplateModel);
                    }
                    else
                    {
                        // On update, the stored row is mapped into a fresh DTO and passed with the
                        // incoming one; the DTO returned replaces dto, so the mapping and the
                        // detail loop below use the checked values, and a result that is not a
                        // LotTemplateEditDTO becomes null.
                        dto = CommonMethod.CheckUpdateData("UPDATE", importSetting, dto, WmsAutoMapper.Mapper.Map<lot_template, LotTemplateEditDTO>(lotTemplateModel, new LotTemplateEditDTO())) as LotTemplateEditDTO;
                        WmsAutoMapper.Mapper.Map<LotTemplateEditDTO, lot_template>(dto, lotTemplateModel);
                        AutoFillModelData(lotTemplateModel);
                        //头档
                        CommonMethod.ConvertNULL(lotTemplateModel, true); ;
                        crud.Update(lotTemplateModel);
                    }
                    //明细
                    string lotTemplateId = dto.LOT_TEMPLATE_ID;
                    // A null detail list leaves the existing details as they are; no detail row is
                    // ever deleted here.
                    if (dto.LotTemplateDetailList != null)
                    {
                        for (var j = 0; j <= dto.LotTemplateDetailList.Count - 1; j++)
                        {
                            var lotTemplateDetailModel = crudDetail.GetByID(lotTemplateId, dto.LotTemplateDetailList[j].LOT_ATTR_FIELD);
                            if (lotTemplateDetailModel == null)
                            {
                                lotTemplateDetailModel = new lot_template_detail();
                                WmsAutoMapper.Mapper.Map<LotTemplateDetailEditDTO, lot_template_detail>(dto.LotTemplateDetailList[j], lotTemplateDetailModel);
                                AutoFillModelData(lotTemplateDetailModel);
                                //明细
                                CommonMethod.ConvertNULL(lotTemplateDetailModel, true);
                                crudDetail.Insert(lotTemplateDetailModel);
                            }
                            else
                            {
                                // An existing detail is changed on the loaded entity itself, with
                                // no Insert or Update call on the repository.
                                WmsAutoMapper.Mapper.Map<LotTemplateDetailEditDTO, lot_template_detail>(dto.LotTemplateDetailList[j], lotTemplateDetailModel);
                                AutoFillModelData(lotTemplateDetailModel);
                                CommonMethod.ConvertNULL(lotTemplateDetailModel, true);
                            }
                        }
                    }
                    // Committing per template saves a header and its details together; templates
                    // committed before a later failure stay saved.
                    unitofWork.Commit();
                }
                catch (Exception ex)
                {
                    // Each failure is stored as a two-item list of the DTO and the exception
                    // message. An empty return means every template was saved. The failed
                    // template's staged rows are dropped, so the next template's commit does not
                    // save them.
                    unitofWork.DataContext.ChangeTracker.Clear();
                    saveObjectErrorList.Add(new List<object>() { dto, ex.Message });
                }
            }
            // The caches are cleared once after the loop, whether or not any template was saved.
            CacheMethod.ClearCache<lot_template>();
            CacheMethod.ClearCache<lot_template_detail>();
            return saveObjectErrorList;
        }

        /// <summary>
        /// 通用查询处理机
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <typeparam name="TDestination"></typeparam>
        /// <param name="searchParameters"></param>
        /// <param name="crudRepository"></param>
        /// <returns></returns>
        private List<TDestination> CommonQueryObjectData<TSource, TDestination>(SearchParameters searchParameters, CrudRepository<TSource> crudRepository) where TSource : class, new()
        {
            // Loads the page described by searchParameters, materializes it, then maps the whole
            // list to the destination type in one call.
            var source = crudRepository.GetByPage(searchParameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<TSource>, List<TDestination>>(source);
        }
        #endregion
        #region 预入库/导入单
        /// <summary>
        /// 保存预入库/导入单
        /// </summary>
        /// <param name="importDTO"></param>
        public void SaveImport(ImportEditDTO importDTO)
        {
            // A null DTO does nothing: no commit and no cache clearing.
            if (importDTO != null)
            {
                // The import row is looked up by IMPORT_SETTING_ID, so an import record and its
                // settings share that key.
                var importModel = _importCrud.GetByID(importDTO.IMPORT_SETTING_ID);
                if (importModel != null)
                {
                    // An existing import is updated on the loaded entity with no Update call; only
                    // a new one is passed to Insert.
                    WmsAutoMapper.Mapper.Map<ImportEditDTO, import>(importDTO, importModel);
                    AutoFillModelData(importModel);
                    CommonMethod.ConvertNULL(importModel, true);
                }
                else
                {
                    var model = WmsAutoMapper.Mapper.Map<ImportEditDTO, import>(importDTO);
                    AutoFillModelData(model);
                    CommonMethod.ConvertNULL(model, true);
                    _importCrud.Insert(model);
                }

                // Every import_setting row with this IMPORT_SETTING_ID gets the DTO's
                // IMPORT_MAX_COUNT, whatever its IMPORT_TEMPLATE_ID; an empty result changes
                // nothing.
                var settingList = _importSettingCrud.GetByQuery(q => q.IMPORT_SETTING_ID == importDTO.IMPORT_SETTING_ID).ToList();
                if (settingList != null && settingList.Count > 0)
                {
                    foreach (var setting in settingList)
                    {
                        setting.IMPORT_MAX_COUNT = importDTO.IMPORT_MAX_COUNT;
                        AutoFillModelData(setting);
                        CommonMethod.ConvertNULL(setting, true);
                    }
                }
                // The import and the setting changes are saved in one commit before the import
                // setting caches are cleared.
                _unitofWork.Commit();
                CacheMethod.ClearCache<import_setting>();
                CacheMethod.ClearCache<import_setting_detail>();
            }
        }

        /// <summary>
        /// 入库设置-保存
        /// </summary>
        /// <param name="settingDTO"></param>
        /// <param name="settingDetailList"></param>

        public void SaveImportSetting(ImportSettingEditDTO settingDTO, List<ImportSettingDetailEditDTO> settingDetailList)
        {

            // A null header DTO does nothing, and the detail list is then ignored.
            if (settingDTO != null)
            {
                // Settings are keyed by the pair of IMPORT_SETTING_ID and IMPORT_TEMPLATE_ID.
                var model = _importSettingCrud.GetByID(settingDTO.IMPORT_SETTING_ID, settingDTO.IMPORT_TEMPLATE_ID);
                if (model != null)
                {
                    // The stored IMPORT_TYPE is copied into the DTO before mapping, so an update
                    // keeps the type already saved whatever the caller sent.
                    settingDTO.IMPORT_TYPE = model.IMPORT_TYPE;
                    WmsAutoMapper.Mapper.Map<ImportSettingEditDTO, import_setting>(settingDTO, model);
                    AutoFillModelData(model);
                    CommonMethod.ConvertNULL(model, true);
                }
                else
                {
                    var item = WmsAutoMapper.Mapper.Map<ImportSettingEditDTO, import_setting>(settingDTO);
                    AutoFillModelData(item);
                    CommonMethod.ConvertNULL(item, true);
                    _importSettingCrud.Insert(item);
                }
                // Details are replaced as a whole: every detail of this setting and template pair
                // is deleted first, so a null or empty list leaves the setting with no details.
                _importSettingDetailCrud.Delete(d => d.IMPORT_SETTING_ID == settingDTO.IMPORT_SETTING_ID && d.IMPORT_TEMPLATE_ID == settingDTO.IMPORT_TEMPLATE_ID);
                if (settingDetailList != null && settingDetailList.Count > 0)
                {
                    foreach (var dto in settingDetailList)
                    {
                        var item = WmsAutoMapper.Mapper.Map<ImportSettingDetailEditDTO, import_setting_detail>(dto);
                        // WH_ID and IMPORT_TEMPLATE_ID are taken from the header DTO, overriding
                        // the detail DTO; IMPORT_SETTING_ID comes from the detail's own mapping.
                        item.WH_ID = settingDTO.WH_ID;
                        item.IMPORT_TEMPLATE_ID = settingDTO.IMPORT_TEMPLATE_ID;
                        AutoFillModelData(item);
                        CommonMethod.ConvertNULL(item, true);
                        _importSettingDetailCrud.Insert(item);
                    }
                }
                // Header and details are saved in one commit.
                _unitofWork.Commit();

            }

        }

        /// <summary>
        /// 入库设置-删除
        /// </summary>
        /// <param name="keyValues"></param>
        public void DeleteImportSetting(List<object[]> keyValues)
        {
            // Each object array is the composite key passed to GetByID; keys with no matching row
            // are skipped.
            foreach (var item in keyValues)
            {
                var model = _importSettingCrud.GetByID(item);
                if (model != null)
                {
                    var IMPORT_SETTING_ID = model.IMPORT_SETTING_ID;
                    var IMPORT_TEMPLATE_ID = model.IMPORT_TEMPLATE_ID;
                    // The ids are copied into locals before the delete, and the details are
                    // removed before their header.
                    _importSettingDetailCrud.Delete(d => d.IMPORT_SETTING_ID == IMPORT_SETTING_ID && d.IMPORT_TEMPLATE_ID == IMPORT_TEMPLATE_ID);
                    _importSettingCrud.Delete(model);
                }
            }
            // All deletes are saved in one commit after the loop; an empty key list commits
            // nothing.
            _unitofWork.Commit();
        }
        #endregion

        #region 生产基础副本相关服务
        /// <summary>
        /// 卡板上架策略行删除
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineids"></param>
        public void DeletePutawayDetail(string id, string lineids)
        {
            IWmsWorkContext GetUnity = UnityTool.GetUnityContainer();
            var cpdxcrud = GetUnity.Resolve<CrudRepository<putaway_rule_detail>>();
            var cpdxpcrud = GetUnity.Resolve<CrudRepository<putaway_rule_paras_detail>>();
            var unitofWork = GetUnity.Resolve<UnitOfWork<scmwmsContext>>();
            // The line ids are comma separated and empty entries are dropped, e.g. "3,,5," gives
            // "3" and "5"; spaces are not trimmed, so "3, 5" gives "3" and " 5".
            var lineidlst = lineids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // For each line, the parameter rows that reference it by PTD_LINE_ID are deleted
            // before the rule detail row with that LINE_ID.
            foreach (var line in lineidlst)
            {
                //行上架规则
                CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "PUTAWAY_RULE_PARAS_DETAIL", new List<string>() { "PUTAWAY_RULE_ID", "PTD_LINE_ID" }, new List<string>() { id, line });
                //整单上架规则
                CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "PUTAWAY_RULE_DETAIL", new List<string>() { "PUTAWAY_RULE_ID", "LINE_ID" }, new List<string>() { id, line });
            }
            // The deletes are saved in one commit, and then both putaway detail caches are
            // cleared.
            unitofWork.Commit();
            CacheMethod.ClearCache<putaway_rule_detail>();
            CacheMethod.ClearCache<putaway_rule_paras_detail>();
        }

        #endregion

        #region 基础数据集合
        /// <summary>
        /// 区域授权
        /// </summary>
        public void AreaSetAuthorization(List<UserAreaQueryDTO> saveList, string areaid)
        {
            IWmsWorkContext GetUnity = UnityTool.GetUnityContainer();
            var unitOfWork = GetUnity.Resolve<UnitOfWork<scmwmsContext>>();
            var userareacrud = GetUnity.Resolve<CrudRepository<user_area>>();
            // These are the authorization rows this area already has.
            var originUserDataList = userareacrud.GetByQuery(q => q.AREA_ID == areaid);
            var userinfoids = originUserDataList.Select(s => s.USER_INFO_ID).Distinct().ToList();
            // Only users with no row for this area are kept, e.g. with U1 already authorized, a
            // save list of U1 and U2 inserts only U2.
            saveList = saveList.Where(w => !userinfoids.Contains(w.USER_INFO_ID)).ToList();
            var newuserareadata = WmsAutoMapper.Mapper.Map<List<UserAreaQueryDTO>, List<user_area>>(saveList); ;
            foreach (var item in newuserareadata)
            {
                AutoFillModelData(item);
            }

            // The new rows are added to the context set directly, and Notify receives them as
            // objects before the commit.
            unitOfWork.DataContext.user_area.AddRange(newuserareadata);
            unitOfWork.Notify(GetUnity, newuserareadata.ConvertAll(s => s as object));
            // The commit runs before the cache tasks are started, so the rebuilt caches can see
            // the new rows.
            unitOfWork.Commit();

            //异步重新生成区域用户缓存
            var userssid = UserContext.GetUserSessionID();
            // The session id and login user are read here and captured by both task lambdas, which
            // get their own container as taskUnity.
            var loginUser = UserContext.GetLoginUser(userssid);
            // The first task rebuilds the location authorizations for all warehouses (whid null)
            // with refreshCache set.
            MultiTaskFactory.RunTask(GetUnity, taskUnity =>
            {
                //重新生成岗位下区域缓存
                CommonMethod.GetAuthorizationLocs(loginUser: loginUser, userssid: userssid,
                    whid: null, refreshCache: true, unity: taskUnity);
            });
            // The second task rebuilds the area authorizations for the warehouse that GetWh
            // returns from the task's container.
            MultiTaskFactory.RunTask(GetUnity, taskUnity =>
            {
                CommonMethod.GetAuthorizationAreas(loginUser: loginUser, userssid: userssid, wh_id: CommonMethod.GetWh(taskUnity),
                    refreshCache: true);
            });

        }
        /// <summary>
        /// 取消区域授权
        /// </summary>
        /// <param name="areaid"></param>
        /// <param name="userInfoIdList"></param>
        public void AreaCancelAuthorization(string areaid, List<string> userInfoIdList)
        {
            IWmsWorkContext GetUnity = UnityTool.GetUnityContainer();
            var unitOfWork = GetUnity.Resolve<UnitOfWork<scmwmsContext>>();
            var userareacrud = GetUnity.Resolve<CrudRepositoryBase>();
            // The matching user_area data is read before the raw deletes below remove the rows, so
            // it can still be passed to Notify.
            var userAreaModel = userareacrud.Get<user_area>(n => userInfoIdList.Contains(n.USER_INFO_ID) && n.AREA_ID == areaid, false);
            foreach (var userInfoId in userInfoIdList)
            {
                // One raw delete runs per user id, keyed by user and area.
                CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "USER_AREA", new List<string>() { "USER_INFO_ID", "AREA_ID" }, new List<string>() { userInfoId, areaid });
            }

            // Notify is called only when the earlier read found something.
            if (userAreaModel != null)
            {
                unitOfWork.Notify(GetUnity, new List<Object>() { userAreaModel });
            }

            // The deletes are committed before the caches are rebuilt.
            unitOfWork.Commit();
            //异步重新生成区域用户缓存
            var userssid = UserContext.GetUserSessionID();
            // Same two cache rebuild tasks as after granting authorization, with the session and
            // user captured here.
            var loginUser = UserContext.GetLoginUser(userssid);
            MultiTaskFactory.RunTask(GetUnity, taskUnity =>
            {
                //重新生成岗位下区域缓存
                CommonMethod.GetAuthorizationLocs(loginUser: loginUser, userssid: userssid,
                    whid: null, refreshCache: true, unity: taskUnity);
            });
            MultiTaskFactory.RunTask(GetUnity, taskUnity =>
            {
                CommonMethod.GetAuthorizationAreas(loginUser: loginUser, userssid: userssid, wh_id: CommonMethod.GetWh(taskUnity),
                    refreshCache: true);
            });

        }

        #endregion

        #region
        /// <summary>
        /// GetDelegate
        /// </summary>
        /// <param name="type"></param>
        /// <param name="SyncStatus"></param>
        /// <returns></returns>
        public SyncDelegate GetDelegate(string type, string SyncStatus = "")
        {
            // The type is a full DTO type name. SyncStatus "DELETE", an exact and case-sensitive
            // match, picks the delete handler, and any other value, including the default empty
            // string, picks the save handler. An unknown type returns null, so callers must check
            // the result.
            switch (type)
            {
                case "SCM.WMS7.DTO.Edit.SkuEditDTO":
                    if (SyncStatus == "DELETE")
                    {
                        return new SyncDelegate(SyncDeleteSku);
                    }
                    else
                    {
                        return new SyncDelegate(SyncSku);
                    }

                case "SCM.WMS7.DTO.Edit.OwnerEditDTO":
                    if (SyncStatus == "DELETE")
                    {
                        return new SyncDelegate(SyncDeleteOwner);
                    }
                    else
                    {
                        return new SyncDelegate(SyncOwner);
                    }

                case "SCM.WMS7.DTO.Edit.CustomerEditDTO":
                    if (SyncStatus == "DELETE")
                    {
                        return new SyncDelegate(SyncDeleteCustomer);
                    }
                    else
                    {
                        return new SyncDelegate(SyncCustomer);
                    }

                case "SCM.WMS7.DTO.Edit.PackEditDTO":
                    if (SyncStatus == "DELETE")
                    {
                        return new SyncDelegate(SyncDeletePack);
                    }
                    else
                    {
                        return new SyncDelegate(SyncPack);
                    }

                case "SCM.WMS7.DTO.Edit.VendorEditDTO":
                    if (SyncStatus == "DELETE")
                    {
                        return new SyncDelegate(SyncDeleteVendor);
                    }
                    else
                    {
                        return new SyncDelegate(SyncVendor);
                    }

                case "SCM.WMS7.DTO.Edit.CarrierEditDTO":
                    if (SyncStatus == "DELETE")
                    {
                        return new SyncDelegate(SyncDeleteCarrier);
                    }
                    else
                    {
                        return new SyncDelegate(SyncCarrier);
                    }

                case "SCM.WMS7.DTO.Edit.LotTemplateEditDTO":
                    if (SyncStatus == "DELETE")
                    {
                        return new SyncDelegate(SyncDeleteLotTemplate);
                    }
                    else
                    {
                        return new SyncDelegate(SyncLotTemplate);
                    }

                case "SCM.WMS7.DTO.Edit.LotAttributeCodeEditDTO":
                    // Lot attribute codes have a single handler, so SyncStatus does not change the
                    // result for this type.
                    return new SyncDelegate(SyncLotAttrCode);

                case "SCM.WMS7.DTO.Edit.UomEditDTO":
                    if (SyncStatus == "DELETE")
                    {
                        return new SyncDelegate(SyncDeleteUom);
                    }
                    else
                    {
                        return new SyncDelegate(SyncUom);
                    }

                // Carton DTOs map to the carton group handlers.
                case "SCM.WMS7.DTO.Edit.CartonEditDTO":
                    if (SyncStatus == "DELETE")
                    {
                        return new SyncDelegate(SyncDeleteCartonGroup);
                    }
                    else
                    {
                        return new SyncDelegate(SyncCartonGroup);
                    }

                case "SCM.WMS7.DTO.Edit.BomEditDTO":
                    if (SyncStatus == "DELETE")
                    {
                        return new SyncDelegate(SyncDeleteBom);
                    }
                    else
                    {
                        return new SyncDelegate(SyncBom);
                    }
                case "SCM.WMS7.DTO.Edit.SkuClassEditDTO":
                    if (SyncStatus == "DELETE")
                    {
                        return new SyncDelegate(SyncDeleteSkuClass);
                    }
                    else
                    {
                        return new SyncDelegate(SyncSkuClass);
                    }

                case "SCM.WMS7.DTO.Edit.SkuQcSettingEditDTO":
                    if (SyncStatus == "DELETE")
                    {
                        return new SyncDelegate(SyncDeleteSkuQcSetting);
                    }
                    else
                    {
                        return new SyncDelegate(SyncSkuQcSetting);
                    }
                default:
                    return null;

            }
        }

        /// <summary>
        /// 批量同步
        /// </summary>
        /// <param name="type"></param>
        /// <param name="SyncStatus"></param>
        /// <returns></returns>
        public BatchSyncDelegate GetBatchSynDelegate(string type, string SyncStatus = "")
        {
            // Only five DTO types have a batch handler, and each uses the same handler name as the
            // single sync; any other type returns null.
            switch (type)
            {
                case "SCM.WMS7.DTO.Edit.SkuEditDTO":
                    return new BatchSyncDelegate(SyncSku);

                case "SCM.WMS7.DTO.Edit.CustomerEditDTO":
                    return new BatchSyncDelegate(SyncCustomer);

                case "SCM.WMS7.DTO.Edit.PackEditDTO":
                    return new BatchSyncDelegate(SyncPack);

                case "SCM.WMS7.DTO.Edit.VendorEditDTO":
                    return new BatchSyncDelegate(SyncVendor);

                case "SCM.WMS7.DTO.Edit.SkuClassEditDTO":
                    return new BatchSyncDelegate(SyncSkuClass);

                default:
                    return null;

            }
        }
        #endregion

        /// <summary>
        /// 导入包装明细
        /// </summary>
        /// <param name="list">导入信息</param>
        /// <param name="isBatch">是否批量提交</param>
        /// <param name="unity2">IOC对象</param>
        /// <returns>导入结果</returns>
        private List<SyncResult> ImportPackDetail(List<PackDetailFlattenEditDTO> list,bool isBatch=false, IWmsWorkContext unity2 = null)
        {
            // The caller's container is used when one is given; otherwise one is resolved here.
            var unity = unity2 == null ? SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer() : unity2;
            var user = UserContext.GetLoginUser();//当前登录用户

            List<SyncResult> result = new List<SyncResult>();

            // The mapper reads one pack level at a time from the flattened row, chosen by the
            // Suffix set in the loop below.
            AutoFlattenMapper<PackDetailEdit1DTO, PackDetailFlattenEditDTO> mapper = new AutoFlattenMapper<PackDetailEdit1DTO, PackDetailFlattenEditDTO>();
            CrudRepositoryBase crudrepository = unity.Resolve<CrudRepositoryBase>();
            UnitOfWork<scmwmsContext> unitofwork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // This PackService is used only to query the packs; the resolved ISkuPackService loads
            // each pack and supplies the detail entities to update.
            var _packservice = new PackService(unity.Resolve<BaseDataServiceEx>(), crudrepository, unitofwork,unity, unity.Resolve<UdfMethod>());
            var packService = unity.Resolve<ISkuPackService>();

            bool isOK = false;//是否有数据写入成功
            // Rows are grouped by PACK_ID and only the first row per id is kept, e.g. rows for P1,
            // P1, P2 keep P1's first row and P2.
            var packDetailDic = list.GroupBy(n => n.PACK_ID).ToDictionary(n => n.Key, n => n.First());
            var allpackids = packDetailDic.Keys.ToList();
            // The page size equals the number of distinct ids, so every pack found fits in one
            // page.
            var packList = _packservice.GetPackQueryDTOByParam(CommonMethod.BuildSearchParameters(allpackids.Count, new ConditionItem() { Field = "PACK_ID", Method = QueryMethod.IN, Value = allpackids }));

            // Only packs found in the database go on; the missing ids are reported at the end.
            var packids = packList.Select(n => n.PACK_ID).ToList();
            //验证主数据是否存在，输出已经存在的 PACK_ID清单
            packService.Register2(packids);

            //分批更新
            List<pack_detail> batchList = new List<pack_detail>();
            // In batch mode, packs whose level updates are staged are kept here until the single
            // commit after the loop.
            List<PackDetailFlattenEditDTO> passList = new List<PackDetailFlattenEditDTO>();
            foreach (var detail in packList)
            {
                //更新操作
                var updatePack = packService.Get(detail.PACK_ID);
                // The pack header's update stamp is set for every pack found, before its levels
                // are checked.
                updatePack.UPDATED_DATE = DateTime.Now;
                updatePack.UPDATED_BY = user.UserID;
                // This is the one flattened row kept for this pack.
                var pack = packDetailDic[detail.PACK_ID];
                var edits = new List<PackDetailEdit1DTO>();
                // Levels 1 through 10 are tried; the mapper returns null for a suffix whose level
                // has no data, and that level is skipped.
                for (int i = 1; i <= 10; i++)
                {
                    mapper.Suffix = i.ToString();
                    var edit = mapper.Map(pack); //根据后缀 序号 获取带数据的层级
                    if (edit != null)
                    {
                        //添加PackID
                        edit.PACK_ID = pack.PACK_ID;
                        // PACK_LEVEL is the suffix string "1" to "10" and is used as the key for
                        // GetPackDetail. The volume is set next: 0 when any dimension is missing
                        // or zero, else length × width × height, e.g. 10 × 20 × 5 = 1000, but 10 ×
                        // 0 × 5 = 0.
                        edit.PACK_LEVEL = mapper.Suffix;
                        //计算体积 VOLUME
                        edit.VOLUME = (edit.LENGTH.GetValueOrDefault() == 0 || edit.WIDTH.GetValueOrDefault() == 0 || edit.HEIGHT.GetValueOrDefault() == 0) ? 0m : edit.LENGTH * edit.WIDTH * edit.HEIGHT;

                        edits.Add(edit);
                    }
                }

                // A pack with no level data gets no update and no result entry.
                if (edits.Count > 0)
                {
                    //初始化包装
                    packService.Init(pack.PACK_ID);
                    try
                    {
                        // All levels are checked before any is changed, so a pack naming a level
                        // it lacks, e.g. level 3 when only 1 and 2 exist, fails whole and level 1
                        // is left untouched.
                        var missingLevel = edits.FirstOrDefault(e => packService.GetPackDetail(e.PACK_LEVEL) == null);
                        if (missingLevel != null)
                        {
                            throw new BusinessException(string.Format(C.R("包装明细层级[{0}]不存在"), missingLevel.PACK_LEVEL));
                        }
                        foreach (var packDetail in edits)
                        {
                            var model = packService.GetPackDetail(packDetail.PACK_LEVEL);
                            if (model == null)
                            {
                                throw new BusinessException(string.Format(C.R("包装明细层级[{0}]不存在"), packDetail.PACK_LEVEL));
                            }

                            //属性复制
                            SCM.WMS7.DTO.AutoMapper.NonMap(model, packDetail, false, true);
                            // AutoFillModelData runs after the property copy, and the entity is
                            // then staged for update.
                            AutoFillModelData(model);
                            crudrepository.Update(model);
                        }

                        // Batch mode defers the commit to after the loop; otherwise each pack is
                        // committed as soon as its levels are staged.
                        if (isBatch)
                        {
                            //等数据全部Update后，批量导入
                            passList.Add(pack);
                        }
                        else
                        {
                            //写入时验证 主数据是否存在
                            unitofwork.Commit(true);
                            isOK = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failure entry carries the pack's flattened row and the exception
                        // message.
                        result.Add(new SyncResult
                        {
                            IS_OK = "N",
                            DATA = pack,
                            ERROR_MSG = ex.Message
                        });
                    }
                }
            }

            // In batch mode, one commit saves every passed pack, and if it fails, each pack in
            // passList gets the same error.
            if (passList.Count > 0)
            {
                try
                {
                    if (batchList.Count > 0)
                    {
                        crudrepository.BatchInsert<pack_detail>(batchList.ToArray());
                    }
                    unitofwork.Commit(true);
                    isOK = true;
                }
                catch (Exception ex)
                {
                    foreach (var pass in passList)
                    {
                        result.Add(new SyncResult
                        {
                            IS_OK = "N",
                            DATA = pass,
                            ERROR_MSG = ex.Message
                        });
                    }
                }
            }

            // A smaller found count than distinct ids means some PACK_IDs do not exist; each gets
            // a failure entry with the same localized message.
            if (packList.Count < allpackids.Count)
            {
                var notInlist = packDetailDic.Keys.Except(packids).ToList();
                var errorMsg = C.R("BaseInfoService_000055");
                foreach (var key in notInlist)
                {
                    result.Add(new SyncResult
                    {
                        IS_OK = "N",
                        DATA = packDetailDic[key],
                        ERROR_MSG = errorMsg
                    });
                }
            }
            // The pack detail cache is cleared only when at least one commit succeeded.
            if (isOK)
                SCM.WMS7.Service.Common.CacheMethod.ClearCache<pack_detail>();
            // Only failures are added, so an empty result means no failure was recorded.
            return result;
        }
    }
}
