/*
 * Manages user performance records (user_performance_data): paged queries, loading one record for
 * editing, single and batch saves, deletes, bulk import and loading rows for a quantity update.
 * The simple operations hand off to BaseDataServiceEx, keyed by GUID plus USER_ID. Deletes and
 * imports query through CrudRepositoryBase instead. On import, each row is validated, matched
 * against existing rows, checked against the user service and the order tables for its work type,
 * given a SKU name and price by FullModel, filled by AutoFillModelData, and committed on its own.
 * Per-row failures are collected and returned rather than thrown.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Applications;
using Quantum.Applications.Attributes;
using Quantum.Applications.BaseApp;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.Logger;
using Quantum.Framework.WebApp.MvcApp.Validation;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.CustomAttributes;
using Quantum.FrameWorkCore.CommonModels.CustomModel;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.FormulateSearch.BaseClass;
using Quantum.FrameWorkCore.EFEx.FormulateSearch.Implement;
using Quantum.FrameWorkCore.EFEx.Metadata;
using Quantum.FrameWorkCore.EFEx.Owin;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.SnowflakeID;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WordFlow;
using SCM.OCS.Proxies.WebApiProxies;
using SCM.OCS.Service;
using SCM.OCS.ServiceProxies;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.Tools;
using SCMTMS7.ServiceProxies;
using SCMTMS7.ServiceProxies.Implements;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using WEBMENU;
using static SCM.WMS7.Service.Common.ValidatedExtensions;

namespace SCM.WMS7.Service.TaskPerformance
{
    /// <summary>
    /// Its dependencies come in through the constructor and stay fixed for the service's lifetime.
    /// The import method is the exception: it resolves its own repository and unit of work from the
    /// container.
    /// </summary>
    public class UserPerformanceDataService : BaseService, IUserPerformanceDataService
    {
        /// <summary>
        /// Does the generic query, edit-load, save and delete work for user_performance_data, keyed
        /// by GUID and USER_ID.
        /// </summary>
        private BaseDataServiceEx _baseDataEx = null;
        /// <summary>
        /// Unit of work whose Commit persists the changes staged through the repository; the import
        /// path calls Commit once for each row.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Repository used for the filtered queries and inserts below; FullModel also reads
        /// sku_rule through this field.
        /// </summary>
        private CrudRepositoryBase _crud;
        /// <summary>
        /// Work context passed to CommonMethod.AutoFillModelData when a model is filled.
        /// </summary>
        private IWmsWorkContext _unity;
        private UdfMethod _udfmethod;
        public UserPerformanceDataService(BaseDataServiceEx baseDataEx, UnitOfWork<scmwmsContext> unitOfWork, CrudRepositoryBase _crud, IWmsWorkContext unity, UdfMethod udfmethod)
        {
            this._baseDataEx = baseDataEx;
            this._unitofWork = unitOfWork;
            this._crud = _crud;
            this._unity = unity;
            _udfmethod = udfmethod;
        }

        /// <summary>
        /// Runs two filling steps in a fixed order: CommonMethod fills from the work context first,
        /// then the base class fills. The import calls this on every row it saves, whether new or
        /// existing.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, _unity);
            base.AutoFillModelData(oraModel); //填充必须的字段
        }
        #region 接口

        /// <summary>
        /// 用户操作任务信息表 分页数据
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<UserPerformanceDataQueryDTO> GetUserPerformanceDataDtoList(SearchParameters searchParameters)
        {
            // Filtering and paging come from searchParameters; each entity found is projected to
            // the query DTO.
            return _baseDataEx.GetQueryModeList<user_performance_data, UserPerformanceDataQueryDTO>(searchParameters);
        }

        /// <summary>
        /// 用户操作任务信息表 删除多个
        /// </summary>
        /// <param name="keyValues"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteUserPerformanceData(List<string> keyValues)
        {
            // Holds one result per record found; keys that match no row add nothing, so the list
            // can be shorter than keyValues.
            List<SyncResult> list = new List<SyncResult>();
            var models = _crud.GetByQuery<user_performance_data>(c => keyValues.Contains(c.GUID));

            foreach (var item in models)
            {
                // Records whose CREATE_MODE is "20" are refused and reported with IS_OK "N". The
                // loop then goes on to the next key. Imported rows default to "10" and can be
                // deleted.
                if (item.CREATE_MODE == "20")
                {
                    list.Add(new SyncResult { DATA_ID = item.GUID, IS_OK = "N", ERROR_MSG = C.R("TaskPerformance_000851") });
                    continue;
                }
                // Deletes by GUID together with USER_ID, the same composite key used by the edit
                // and save methods.
                _baseDataEx.Delete<user_performance_data>(item.GUID, item.USER_ID);
                list.Add(new SyncResult { DATA_ID = item.GUID, IS_OK = "Y" });
            }

            return list;
        }

        /// <summary>
        /// 用户操作任务信息表 使用Guid获取
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="userid"></param>
        /// <returns></returns>
        public UserPerformanceDataEditDTO GetUserPerformanceDataEditDto(string guid, string userid)
        {
            // Looks the record up by both guid and userid, so a guid paired with a different user
            // does not load it.
            return _baseDataEx.GetEditModel<user_performance_data, UserPerformanceDataEditDTO>(guid, userid);
        }

        /// <summary>
        /// 用户操作任务信息表 保存
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public bool SaveUserPerformanceData(UserPerformanceDataEditDTO model)
        {
            // Saves under the model's GUID and USER_ID. The method always returns true; any
            // failure reaches the caller as an exception.
            _baseDataEx.SaveModel<user_performance_data, UserPerformanceDataEditDTO>(model, model.GUID, model.USER_ID);
            return true;
        }

        /// <summary>
        /// 批量保存: each record is saved as SaveUserPerformanceData does, a record without GUID as a
        /// new one. The warehouse is the one this service was resolved for (the caller resolves it
        /// from wh's container), so wh itself is not needed here.
        /// </summary>
        public void BatchSaveUserPerformanceData(List<UserPerformanceDataEditDTO> models, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            foreach (var model in models)
            {
                if (string.IsNullOrEmpty(model.GUID))
                {
                    // Writes the new key back into the caller's DTO before saving, so after the
                    // batch the caller can read the key of every row.
                    model.GUID = CommonMethod.GenerateGUID();
                }
                SaveUserPerformanceData(model);
            }
        }

        /// <summary>
        /// 用户绩效 批量导入
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        public List<object> ImportUserPerformanceData(List<UserPerformanceDataEditDTO> items)
        {
            // These locals hide the fields of the same names for the rest of this method, so the
            // inserts and commits below go through the container's instances.
            var _unity = UnityTool.GetUnityContainer();
            CrudRepositoryBase _crud = _unity.Resolve<CrudRepositoryBase>();
            UnitOfWork<scmwmsContext> _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            List<object> returnList = new List<object>();

            // Existing rows for all incoming GUIDs are fetched once, before the loop; a row
            // without a GUID puts null into this array.
            var Ids = items.Select(n => n.GUID).ToArray();
            user_performance_data model = null;
            var olds = _crud.GetByQuery<user_performance_data>(n => Ids.Contains(n.GUID));
            // The login user's TTID limits the user lookup below.
            var loginUser = Common.Utility.GetLoginUser();
            // Each item is processed inside its own try, so one bad row does not stop the import.
            // The returned list holds only failures, each a two-element list of the item and its
            // message; an empty list means every row was saved.
            for (int i = 0; i < items.Count; i++)
            {
                UserPerformanceDataEditDTO item = items[i];
                try
                {
                    var validResult = item.ToValidate();
                    if (!validResult.IsValid)
                    {
                        // Each validation error is reported as C.R of the field name plus its
                        // message, all joined with commas.
                        returnList.Add(new List<object> { item, string.Join(",", validResult.Validators.Select(s => C.R(s.Field) + s.ErrorMessage).ToArray()) });
                        continue;
                    }

                    // A match needs both GUID and USER_ID to agree; otherwise the row takes the
                    // new-record path.
                    model = olds.FirstOrDefault(n => n.GUID == item.GUID && n.USER_ID == item.USER_ID);

                    if (model == null)
                    {
                        model = WmsAutoMapper.Mapper.Map<UserPerformanceDataEditDTO, user_performance_data>(item);
                        if (string.IsNullOrEmpty(model.USER_ID))
                        {
                            returnList.Add(new List<object> { item, C.R("TaskPerformance_000852") + model.USER_ID + C.R("TaskPerformance_000853") });
                            continue;
                        }

                        SearchParameters sp = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters();
                        // The page size is set large so a single call returns every matching user;
                        // only the first match's UserName is used.
                        sp.PageInfo.PageSize = 99999;
                        sp.QueryModel.Items.Add(new ConditionItem() { Field = "TTID", Method = QueryMethod.Equal, Value = loginUser.TTID });
                        sp.QueryModel.Items.Add(new ConditionItem() { Field = "UserID", Method = QueryMethod.Equal, Value = model.USER_ID });
                        var user = global::SCM.WMS7.Proxy.ThirdParty.SCMRoleManageClinet.GetInstance().GetUsers(sp);
                        if (user == null || user.Count == 0)
                        {
                            returnList.Add(new List<object> { item, C.R("TaskPerformance_000852") + model.USER_ID + C.R("TaskPerformance_000854") });
                            continue;
                        }

                        model.USER_NAME = user.FirstOrDefault().UserName;

                        if (string.IsNullOrEmpty(model.WORK_TYPE_SC))
                        {
                            returnList.Add(new List<object> { item, C.R("TaskPerformance_000852") + model.USER_ID + C.R("TaskPerformance_000855") });
                            continue;
                        }
                        if (string.IsNullOrEmpty(model.WORK_ORDER_ID))
                        {
                            returnList.Add(new List<object> { item, C.R("TaskPerformance_000852") + model.USER_ID + C.R("TaskPerformance_000856") });
                            continue;
                        }
                        if (string.IsNullOrEmpty(model.SKU_ID))
                        {
                            returnList.Add(new List<object> { item, C.R("TaskPerformance_000852") + model.USER_ID + C.R("TaskPerformance_000857") });
                            continue;
                        }
                        // A missing or non-positive quantity is rejected. For example, 0 fails and
                        // 1 passes. This message also starts with the row's GUID.
                        if (model.ORIGINAL_QTY == null || model.ORIGINAL_QTY <= 0)
                        {
                            returnList.Add(new List<object> { item, "GUID" + model.GUID + C.R("TaskPerformance_000852") + model.USER_ID + C.R("TaskPerformance_000858") });
                            continue;
                        }

                        var workType = model.WORK_TYPE_SC;
                        var workorderid = model.WORK_ORDER_ID;
                        var skuid = model.SKU_ID;

                        // The work type chooses the order table: IN reads receipt history by
                        // RECEIPT_ID, PT reads putaway task detail by RECEIPT_ID, PK reads
                        // shipping pick detail by SHIPPING_ORDER_ID, and MV reads replenishment.
                        // Any other work type skips the lookup, so SKU_NAME and OPERATION_PRICE
                        // stay as imported. Two failures are reported separately: no lines for the
                        // order, and the order found without the SKU.
                        if (workType == "IN")
                        {
                            var rts = _crud.GetByQuery<receipt_detail_history>(c => c.RECEIPT_ID == workorderid);
                            if (rts.Any())
                            {
                                if (rts.Where(c => c.SKU_ID == skuid).ToList().Any())
                                {
                                    var rt = rts.FirstOrDefault(c => c.SKU_ID == skuid);
                                    FullModel(model, rt.SKU_NAME, rt.SKU_ID);
                                }
                                else
                                {
                                    returnList.Add(new List<object> { item, C.R("TaskPerformance_000852") + model.USER_ID + C.R("TaskPerformance_000859") + "【" + workorderid + "】" + C.R("TaskPerformance_000860") + "【" + skuid + "】" + C.R("Outbound_000393") + "!" });
                                    continue;
                                }
                            }
                            else
                            {
                                returnList.Add(new List<object> { item, C.R("TaskPerformance_000852") + model.USER_ID + C.R("TaskPerformance_000859") + "【" + workorderid + "】" + C.R("Outbound_000393") + "!" });
                                continue;
                            }
                        }
                        else if (workType == "PT")
                        {
                            var rts = _crud.GetByQuery<putaway_task_detail>(c => c.RECEIPT_ID == workorderid);
                            if (rts.Any())
                            {
                                if (rts.Where(c => c.SKU_ID == skuid).ToList().Any())
                                {
                                    var rt = rts.FirstOrDefault(c => c.SKU_ID == skuid);
                                    FullModel(model, rt.SKU_NAME, rt.SKU_ID);
                                }
                                else
                                {
                                    returnList.Add(new List<object> { item, C.R("TaskPerformance_000852") + model.USER_ID + C.R("TaskPerformance_000859") + "【" + workorderid + "】" + C.R("TaskPerformance_000860") + "【" + skuid + "】" + C.R("Outbound_000393") + "!" });
                                    continue;
                                }
                            }
                            else
                            {
                                returnList.Add(new List<object> { item, C.R("TaskPerformance_000852") + model.USER_ID + C.R("TaskPerformance_000859") + "【" + workorderid + "】" + C.R("Outbound_000393") + "!" });
                                continue;
                            }
                        }
                        else if (workType == "PK")
                        {
                            var rts = _crud.GetByQuery<shipping_pick_detail>(c => c.SHIPPING_ORDER_ID == workorderid);
                            if (rts.Any())
                            {
                                if (rts.Where(c => c.SKU_ID == skuid).ToList().Any())
                                {
                                    var rt = rts.FirstOrDefault(c => c.SKU_ID == skuid);
                                    FullModel(model, rt.SKU_NAME, rt.SKU_ID);
                                }
                                else
                                {
                                    returnList.Add(new List<object> { item, C.R("TaskPerformance_000852") + model.USER_ID + C.R("TaskPerformance_000859") + "【" + workorderid + "】" + C.R("TaskPerformance_000860") + "【" + skuid + "】" + C.R("Outbound_000393") + "!" });
                                    continue;
                                }
                            }
                            else
                            {
                                returnList.Add(new List<object> { item, C.R("TaskPerformance_000852") + model.USER_ID + C.R("TaskPerformance_000859") + "【" + workorderid + "】" + C.R("Outbound_000393") + "!" });
                                continue;
                            }
                        }
                        else if (workType == "MV")
                        {
                            var rts = _crud.GetByQuery<replenishment>(c => c.REPLENISHMENT_ID == workorderid);
                            if (rts.Any())
                            {
                                if (rts.Where(c => c.SKU_ID == skuid).ToList().Any())
                                {
                                    var rt = rts.FirstOrDefault(c => c.SKU_ID == skuid);
                                    FullModel(model, rt.SKU_NAME, rt.SKU_ID);
                                }
                                else
                                {
                                    returnList.Add(new List<object> { item, C.R("TaskPerformance_000852") + model.USER_ID + C.R("TaskPerformance_000859") + "【" + workorderid + "】" + C.R("TaskPerformance_000860") + "【" + skuid + "】" + C.R("Outbound_000393") + "!" });
                                    continue;
                                }
                            }
                            else
                            {
                                // For MV, when no replenishment exists under the order id,
                                // inventory move pick detail is tried by MOVE_ID before the row is
                                // rejected.
                                var rtsi = _crud.GetByQuery<inv_move_pick_detail>(c => c.MOVE_ID == workorderid);
                                if (rtsi.Any())
                                {
                                    if (rtsi.Where(c => c.SKU_ID == skuid).ToList().Any())
                                    {
                                        var rt = rtsi.FirstOrDefault(c => c.SKU_ID == skuid);
                                        FullModel(model, rt.SKU_NAME, rt.SKU_ID);
                                    }
                                    else
                                    {
                                        returnList.Add(new List<object> { item, C.R("TaskPerformance_000852") + model.USER_ID + C.R("TaskPerformance_000859") + "【" + workorderid + "】" + C.R("TaskPerformance_000860") + "【" + skuid + "】" + C.R("Outbound_000393") + "!" });
                                        continue;
                                    }
                                }
                                else
                                {
                                    returnList.Add(new List<object> { item, C.R("TaskPerformance_000852") + model.USER_ID + C.R("TaskPerformance_000859") + "【" + workorderid + "】" + C.R("Outbound_000393") + "!" });
                                    continue;
                                }
                            }
                        }
                        // A row imported without a create mode is saved as "10"; the delete method
                        // refuses only "20".
                        if (string.IsNullOrEmpty(item.CREATE_MODE))
                        {
                            model.CREATE_MODE = "10";
                        }

                        // The key is set before the row is added: the context tracks a row by its key.
                        if (string.IsNullOrEmpty(model.GUID))
                            model.GUID = Guid.NewGuid().ToString("N");

                        // The new row is only staged here; nothing is written until the commit
                        // below.
                        _crud.Insert<user_performance_data>(model);
                    }
                    else
                    {
                        // For a row that already exists, the two-argument AutoFillModelData
                        // overload gets the imported item and the tracked row; no insert is made.
                        this.AutoFillModelData(item, model);
                    }

                    this.AutoFillModelData(model);

                    // Committing per row saves earlier rows even when a later one fails. An
                    // exception from the commit is caught below and reported against that item.
                    _unitofWork.Commit();
                }
                catch (Exception ex)
                {
                    returnList.Add(new List<object> { item, ex.Message });
                }
            }
            return returnList;
        }

        /// <summary>
        /// Copies the SKU name from the order line. OPERATION_PRICE is taken from sku_rule only
        /// when the model's price is 0 and the rule's price is non-zero. For example, an imported
        /// price of 0 with a rule price of 1.5 gives 1.5; an imported price of 2 stays 2.
        /// </summary>
        private void FullModel(user_performance_data model, string skuname, string skuid)
        {
            model.SKU_NAME = skuname;

            if (model.OPERATION_PRICE == 0)
            {
                // Only the first sku_rule row for the SKU is used.
                var sku = _crud.GetByQuery<sku_rule>(c => c.SKU_ID == skuid).FirstOrDefault();
                if (sku != null)
                {
                    if (sku.OPERATION_PRICE != 0)
                    {
                        model.OPERATION_PRICE = sku.OPERATION_PRICE;
                    }
                }
            }
        }

        /// <summary>
        /// 根据条件查询需要修改数量的工作量
        /// </summary>
        /// <param name="keyValues"></param>
        /// <returns></returns>
        public List<UserPerformanceDataUpdateQtyQueryDTO> GetUpdateQty(List<object[]> keyValues)
        {
            // Joins the first element of each key array into a comma-wrapped string. For example,
            // keys ["a1"] and ["b2"] give ",a1,b2,".
            var ids = ",";
            foreach (var arr in keyValues)
            {
                ids += arr[0].ToString() + ",";
            }

            // Selects rows whose GUID occurs inside that string, rather than comparing against a
            // list of keys.
            var its = _crud.GetByQuery<user_performance_data>(c => ids.Contains(c.GUID)).ToList();
            var list = new List<UserPerformanceDataUpdateQtyQueryDTO>();
            foreach (var item in its)
            {
                // Each row found is mapped to the quantity-update DTO, in the order the query
                // returns them.
                list.Add(WmsAutoMapper.Mapper.Map<user_performance_data, UserPerformanceDataUpdateQtyQueryDTO>(item));
            }
            return list;
        }
        #endregion
    }
}
