/*
 * Turns imported rows into inventory holds, LPN details and passages, and returns each failure as
 * a two-item list of the input and its error message. It also upserts billing entities in the
 * current warehouse and, when the sync setting is on, repeats the upsert for each selected
 * warehouse on background scoped tasks. Relay selection rule details are upserted keeping one row
 * per area.
 */
using SCM.WMS7.DTO;
using Quantum.Framework;
using Quantum.FrameWorkCore.Applications;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Cache.Interface;
using SCM.Contract.Cloud;
using SCM.Contract.Cloud.Enums;
using SCM.Contract.Cloud.Models;
using SCM.Contract.Cloud.Models.Input;
using SCM.Contract.Common;
using SCM.Contract.Configration.WebApi;
using SCM.Contract.Log;
using SCM.Contract.Message;
using SCM.Contract.RoleManage;
using SCM.Contract.TMS7;
using SCM.Contract.WebWork.IService;
using SCM.DataPort;
using SCM.RoleManage.DTO;
using SCM.Service.DataPortOperation.OutBound;
using SCM.WebApi.Services;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Get;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.UnityServiceToDataPort;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Serialization;
using FluentFTP;
using System.IO;
using System.Transactions;
using SCM.Contract;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using SCM.WMS7.DTO.Common;
using Quantum.FrameWorkCore;
using System.Net.Http;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// For each hold request this queries matching stock, lets InvFunction adjust the rows,
        /// keeps rows with positive AVAILABLE_QTY, and then spreads HOLD_QTY over them greedily in
        /// query order. Example: a hold of 10 over rows with 4, 5 and 3 available gives HOLD_QTY
        /// values of 4, 5 and 1. The split rows are then passed to ExecuteHold.
        /// </summary>
        private List<object> ImportInvHold(List<object> thread)
		{
            var invHolds = thread.Select(t => t.ToConvertValue<InvHoldImportEditDTO>()).ToList();
            //查询
            List<object> invError = new List<object>();
            CrudRepositoryBase crudrepository = unity.Resolve<CrudRepositoryBase>();
            InvFunction _InvFunction = unity.Resolve<InvFunction>();

            foreach (var inv in invHolds)
            {
                SearchParameters searchParameters = CommonMethod.GetInvHoldSearchParaByModel(inv);
                // The large page size is meant to bring all matching stock rows back in one page.
                searchParameters.PageInfo = new PageInfo { PageSize = 99999 };
                List<vinventory_std> datasource = crudrepository.GetByPage<vinventory_std>(searchParameters).ToList();
                List<InvHoldDataQueryDTO> datasourceResult = WmsAutoMapper.Mapper.Map<List<vinventory_std>, List<InvHoldDataQueryDTO>>(datasource);
                // This runs before the filter below, so the availability check and the split both
                // see any adjustment it makes to these rows.
                _InvFunction.ProcessStockupVinventory<InvHoldDataQueryDTO>(datasourceResult, inv.OWNER_ID, ProcessStockupFunctionEnum.LEGACY_CREATE_HOLD.ToString(), unity,"AVAILABLE_QTY");
                datasourceResult = datasourceResult.Where(n => n.AVAILABLE_QTY > 0).ToList();
              
               
                // When no stock row remains, the sum is 0, so any positive HOLD_QTY is rejected
                // here. A rejected request is reported and nothing is held for it.
                if (inv.HOLD_QTY > datasourceResult.Sum(s => s.AVAILABLE_QTY))
                {
                    invError.Add(new List<object>() { inv, "冻结数量大于可用库存数量" });
                    continue;
                }
                else
                {
                    var holdQTY = inv.HOLD_QTY;
                    List<InvHoldDataQueryDTO> result = new List<InvHoldDataQueryDTO>();
                    foreach (var row in datasourceResult)
                    {
                        // Rows after the point where the request is fully covered are not added,
                        // so they receive no hold.
                        if (holdQTY == 0)
                        {
                            break;
                        }
                        else if (holdQTY >= row.AVAILABLE_QTY)
                        {
                            // The whole row is consumed, and only the remainder moves on to the
                            // next row.
                            holdQTY = holdQTY - row.AVAILABLE_QTY;

                            row.HOLD_QTY = row.AVAILABLE_QTY;
                            result.Add(row);
                        }
                        else
                        {
                            // This row covers the rest of the request only partly, so the
                            // remaining quantity becomes zero and the loop stops at the next row.
                            row.HOLD_QTY = holdQTY;
                            result.Add(row);
                            holdQTY = 0;
                        }
                    }
                    // Only rows that received part of the quantity are mapped. With a HOLD_QTY of
                    // 0 the list is empty, and ExecuteHold is still called with it.
                    var invHoldList = Mapper.Map<List<InvHoldDataQueryDTO>, List<InvHoldEditDTO>>(result);
                    if (invHoldList.Count > 0)
                    {
                        // Every split row carries the same reason, remark and UDF values as the
                        // import record it came from.
                        invHoldList.ForEach(f =>
                        {
                            f.HOLD_REASON_SC = inv.HOLD_REASON_SC;
                            f.HOLD_REASON_DESCR = inv.HOLD_REASON_DESCR;
                            f.HOLD_REMARK = inv.HOLD_REMARK;
                            f.HOLD_UDF1 = inv.HOLD_UDF1;
                            f.HOLD_UDF2 = inv.HOLD_UDF2;
                            f.HOLD_UDF3 = inv.HOLD_UDF3;
                            f.HOLD_UDF4 = inv.HOLD_UDF4;
                            f.HOLD_UDF5 = inv.HOLD_UDF5;
                            f.HOLD_UDF6 = inv.HOLD_UDF6;
                            f.HOLD_UDF7 = inv.HOLD_UDF7;
                            f.HOLD_UDF8 = inv.HOLD_UDF8;
                            f.HOLD_UDF9 = inv.HOLD_UDF9;
                            f.HOLD_UDF10 = inv.HOLD_UDF10;
                        });    
                    }

                    var rt = _invInfoService.ExecuteHold(invHoldList);
                    if (rt.Any(x => x.IS_OK == "N"))
                    {
                        // Failures are paired with the original import record rather than the
                        // split row, so one request can produce several error entries.
                        invError.AddRange(rt.Where(x => x.IS_OK == "N").Select(x => new List<object>() { inv, x.ERROR_MSG }));
                    }
                }
            }
            return invError;
        }

        private List<object> ImportLpnDetail(List<object> objectList)
        {
            var result = new List<object>();
            // The cast uses `as`, so an element of any other type reaches the service as null.
            var values = objectList.Select(p => p as LpnDetailEditDTO).ToList();
            var unity = UnityTool.GetUnityContainer();
            var syncResults = unity.Resolve<LpnDetailAppService>().ImportLpnDetail(values);
            if (syncResults.Any(x => x.IS_OK == "N"))
            {
                // DATA here is whatever the service returns with the result, not necessarily the
                // object passed in.
                result.AddRange(syncResults.Where(x => x.IS_OK == "N").Select(x => new List<object>() { x.DATA, x.ERROR_MSG }));
            }
            return result;
        }
        private List<object> ImportPassage(List<object> objectList)
        {
            var result = new List<object>();
            // The same `as` cast applies here, and failed results are collected in the same way as
            // for LPN details.
            var values = objectList.Select(p => p as PassageEditDTO).ToList();
            var unity = UnityTool.GetUnityContainer();
            var syncResults = unity.Resolve<PassageAppService>().CreatePassage(values);
            if (syncResults.Any(x => x.IS_OK == "N"))
            {
                result.AddRange(syncResults.Where(x => x.IS_OK == "N").Select(x => new List<object>() { x.DATA, x.ERROR_MSG }));
            }
            return result;
        }


        #region 计费实体

        /// <summary>
        /// 多线程批量新增计费实体资料
        /// </summary>
        /// <param name="billingEntityDatas"></param>
        private void BatchInsertBillingEntityEditDTO(List<BillingEntityEditDTO> billingEntityDatas, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
			// This runs on a background task, so the login user and session id captured on the
			// request thread are set first. The child container then gives a work context bound to
			// the target warehouse.
			SCM.WMS7.Service.Common.CommonMethod.SetLogicalLoginUser(loginUser, userssid);
			using (var childScopedContainer = UnityTool.GetCreateChildContainer(ref whModel))
			{
				IWmsWorkContext unity = childScopedContainer.GetWorkContext<IWmsWorkContext>();
				var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
				CrudRepositoryBase _tempcrud = unity.Resolve<CrudRepositoryBase>();
				var cache = CacheManager.GetCache();
				billingEntityDatas.ForEach(item =>
				{
					#region 按照子仓资料的编号进行数据[计费实体资料子仓与任何实体资料子仓无关][绝对只对应货主信息]
					// An existing entity is updated in place through the mapper and saved by the
					// commit below, while a missing one is inserted. In both cases WH_ID is forced
					// to the target warehouse GID.
					var result = _tempcrud.GetByID<billing_entity>(item.BILLING_ENTITY_ID);
					if (result == null)
					{
						result = new billing_entity();
						WmsAutoMapper.Mapper.Map<BillingEntityEditDTO, billing_entity>(item, result);
						AutoFillModelData(result);
						result.WH_ID = whModel.WH_GID;//计费实体资料子仓与任何实体资料子仓无关
						_tempcrud.Insert(result);
					}
					else
					{
						WmsAutoMapper.Mapper.Map(item, result);
						result.WH_ID = whModel.WH_GID;
						AutoFillModelData(result);
					}
					#endregion
				});
				// One commit covers the whole list for this warehouse.
				unitOfWork.Commit(true);
				// The key has the same shape as the one at 255, with the first dot-separated part
				// of WH_GID in place of TTID. Example: "T1.WH01" gives
				// "T1_WMS_T1.WH01billing_service".
				cache.Remove(whModel.WH_GID.Split('.').FirstOrDefault() + "_WMS_" + whModel.WH_GID + typeof(billing_service).Name);//缓存
			}
        }

        /// <summary>
        /// 批量新增计费实体信息
        /// </summary>
        /// <param name="billingEntityDatas">计费实体对象信息列表</param>
        /// <param name="id">Id</param>
        /// <returns></returns>
        public List<SyncResult> BatchInsertBillingEntityEditDTO(List<BillingEntityEditDTO> billingEntityDatas, string id, bool isCheckDataSource = true, List<string> whids = null)
        {
            ICache cache = CacheManager.GetCache();
            List<SyncResult> rt = new List<SyncResult>();
            // An empty input returns at once, with no cache removal and no sync.
            if (!billingEntityDatas.Any())
            {
                return rt;
            }

            IWmsWorkContext unity = UnityTool.GetUnityContainer();
            IBillingEntityService server = unity.Resolve<IBillingEntityService>();

            var crudRepotitory = unity.Resolve<CrudRepositoryBase>();

            // All existing entities for the batch are loaded with one query, so lookups inside the
            // loop do not hit the database.
            List<string> ids = billingEntityDatas.Select(b => b.BILLING_ENTITY_ID).Distinct().ToList();
            List<billing_entity> billingEntityList = crudRepotitory.GetByQuery<billing_entity>(b => ids.Contains(b.BILLING_ENTITY_ID));
            List<string> createdBillingEntiyIdList = new List<string>();
            foreach (var item in billingEntityDatas)
            {

                billing_entity BillingEntity = billingEntityList.FirstOrDefault(l => l.BILLING_ENTITY_ID == item.BILLING_ENTITY_ID);
                try
                {
                    // If an ID appears twice in the batch, the first occurrence is created and the
                    // later ones go to Edit. isCheckDataSource only affects Edit.
                    if (BillingEntity == null && !createdBillingEntiyIdList.Contains(item.BILLING_ENTITY_ID))
                    {
                        server.Create(item);
                        createdBillingEntiyIdList.Add(item.BILLING_ENTITY_ID); //服务层批量插入遍历时未插入数据库 List<billing_entity>获取时查不到数据导致执行Create方法报错 改为记录begin
                    }
                    else
                    {
                        server.Edit(item, isCheckDataSource);
                    }
                }
                catch (Exception ex)
                {
                    // A failure is recorded for that item only, and the loop goes on with the
                    // rest.
                    rt.Add(new SyncResult() { ERROR_MSG = string.Format(C.R("BaseInfoService_000011"), ex.Message), DATA = item });
                }
            }
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            DTO_WMS_WAREHOUSE_INFO whModel = CommonHelper.GetWarehouseFromSession();
            // The billing cache for the session's tenant and warehouse is cleared after the local
            // upsert.
            cache.Remove(user.TTID + "_WMS_" + whModel.WH_GID + typeof(billing_service).Name);//缓存

            var serve = unity.Resolve<BillingService>();
            var syncSet = GetSyncSysSet(unity);
            if (syncSet)
            {
                var datas = serve.GetWhList(false);
                if (whids != null && whids.Count > 0)
                {
                    // Warehouses can be matched by either WH_ID or WH_GID.
                    datas = datas.FindAll(f => whids.Contains(f.WH_ID) || whids.Contains(f.WH_GID));
                }

                // The session id is read here, on the request thread, because the background tasks
                // take it as a parameter.
                var userssid = UserContext.GetUserSessionID();
                foreach (var item in datas)
                {
                    // One task is started per warehouse, and each task gets the full input list,
                    // including items that failed locally. Results from these tasks never reach
                    // rt, and the method returns without waiting for them.
                    new ScopedTask(() => BatchInsertBillingEntityEditDTO(billingEntityDatas, item, user, userssid)).Start();
                }
            }

            return rt;
        }

        #endregion

        #region 接驳口
        /// <summary>
        /// 批量新增接驳口明细
        /// </summary>
        /// <param name="details">接驳口明细信息列表</param>
        /// <param name="id">接驳口ID</param>
        /// <returns></returns>
        private List<SyncResult> BatchInsertRelaySelectionRuleDetail(List<RelaySelectionRuleDetailEditDTO> details, string id)
        {
            List<SyncResult> rt = new List<SyncResult>();
            if (!details.Any())
            {
                return rt;
            }
            IWmsWorkContext unity = UnityTool.GetUnityContainer();
            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var service = unity.Resolve<IRelaySelectionService>();

            // Existing details of this relay selection are loaded once, and each area group is
            // matched against them by AREA_ID.
            List<relay_selection_rule_detail> result = crudRepository.GetByQuery<relay_selection_rule_detail>(r => r.RELAY_SELECTION_ID == id);

            // Sorting by SORT_ID and then reversing, grouping by area and reversing the groups
            // makes each group's first element the row with the highest SORT_ID. Example: A(1),
            // B(2), A(3) becomes groups B[B2] and A[A3, A1], so A is saved from A3.
            details = details.OrderBy(d => d.SORT_ID).ToList();
            details.Reverse();

            foreach (var group in details.GroupBy(d => d.AREA_ID).Reverse())
            {
                var first = group.FirstOrDefault();
                relay_selection_rule_detail RelaySelectionDetail = result.FirstOrDefault(l => l.AREA_ID == first.AREA_ID);
                try
                {
                    // Only the chosen row per area is stamped with the relay id and saved; the
                    // other rows in its group are not written.
                    first.RELAY_SELECTION_ID = id;

                    if (RelaySelectionDetail == null)
                    {
                        service.CreateDetail(first);
                    }
                    else
                    {
                        // Copying LINE_ID (0 when null) and GUID makes the update target the
                        // existing row for that area.
                        first.LINE_ID = RelaySelectionDetail.LINE_ID ?? 0;
                        first.GUID = RelaySelectionDetail.GUID;
                        service.UpdateDetail(first);
                    }
                }
                catch (Exception ex)
                {
                    // On failure, every input row of the area is reported, including the rows that
                    // were never sent to the service.
                    foreach (var item in group)
                    {
                        rt.Add(new SyncResult() { ERROR_MSG = string.Format(C.R("BaseInfoService_000011"), ex.Message), DATA = item });
                    }
                }

            }

            return rt;
        }
        #endregion
    }
}
