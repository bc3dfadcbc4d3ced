/*
 * These BaseInfoService operations cover inventory moves: a paged query of move pick details
 * joined with their source and target LPN records, a put-down task list optionally narrowed by
 * area and zone, choosing the next location to pick from a set of pick detail GUIDs, and moving
 * the available stock of one LPN to a target LPN and location. Repositories come from a work
 * context, either resolved per warehouse through Tools.UnityTool.GetUnityContainer or taken from
 * the service's own unity field. Entities are mapped to DTOs with WmsAutoMapper and then passed
 * through ToConvertValue. CacheLocationData is loaded with RegisterIds first, then Register
 * selects one location before GetLocation or GetArea reads it.
 */
using ICSharpCode.SharpZipLib.Zip;
using MySql.Data.MySqlClient;
using Nacos.V2.Utils;
using Quantum.Applications.Configuration;
using Quantum.Framework;
using Quantum.FrameWork.WebApp.Mail;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.MultiTenant;
using Quantum.FrameWorkCore.SQLEx;
using Quantum.FrameWorkCore.TenantHost;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.QuantumMVCEx;
using Quantum.Infrastructure.Cache;
using Quantum.Infrastructure.ORM.DAPEx;
using Quantum.Infrastructure.ORM.MySqlServer;
using Quantum.IOTExtension.GenericRequest;
using Quantum.Reaper;
using Quantum.Reporting;
using SCM.Contract.Mobile.DTO.MQTT.Reply;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.RF.Reply;
using SCM.WMS7.DTO.CommonBean;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Listener;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.ReportX;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.AdoRepository;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.Common.Filter;
using SCM.WMS7.Service.Common.SystemSetting;
using SCM.WMS7.Service.IService;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 关联PK_MOVE_DETAIL获取

        /// <summary>
        /// 关联PK_MOVE_DETAIL获取
        /// </summary>
        public List<InvMovePickDetailQueryDTO> GetMovePickDetailListByQuery(
          SearchParameters queryparameters,
          WHConfigQueryDTO wh)
        {
            List<InvMovePickDetailQueryDTO> pickDetailQueryDtoList = new List<InvMovePickDetailQueryDTO>();
            // wh is passed by ref, so the call can change the caller's warehouse object while
            // resolving the warehouse-specific context.
            IWmsWorkContext unityContainer = Tools.UnityTool.GetUnityContainer(ref wh);
            CrudRepository<inv_move_pick_detail> crudRepository1 = unityContainer.Resolve<CrudRepository<inv_move_pick_detail>>();
            CrudRepository<lpn> crudRepository2 = unityContainer.Resolve<CrudRepository<lpn>>();
            UserContext.GetLoginUser();
            // This adds a user condition to queryparameters, so it must run before GetByPage for
            // the page to be filtered by it.
            this.AddLoggerUserSearchParameter(queryparameters, unityContainer, true);
            List<LpnQueryDTO> source = new List<LpnQueryDTO>();
            List<inv_move_pick_detail> list1 = crudRepository1.GetByPage(queryparameters).ToList<inv_move_pick_detail>();
            if (list1.Count > 0)
            {
                // IDs from LPN_ID and TO_LPN_ID are merged into one list, so the LPN table is read
                // once rather than once per row; duplicates across the two columns do no harm to
                // Contains.
                List<string> list2 = list1.Select<inv_move_pick_detail, string>((Func<inv_move_pick_detail, string>)(s => s.LPN_ID)).Distinct<string>().ToList<string>();
                list2.AddRange((IEnumerable<string>)list1.Select<inv_move_pick_detail, string>((Func<inv_move_pick_detail, string>)(s => s.TO_LPN_ID)).Distinct<string>().ToList<string>());
                List<lpn> byQuery = crudRepository2.GetByQuery((Expression<Func<lpn, bool>>)(q => list2.Contains(q.LPN_ID)));
                // Mapping fills the existing source list, which stays empty when no LPN matched,
                // so every lookup below then falls back.
                if (byQuery.Count > 0)
                    WmsAutoMapper.Mapper.Map<List<lpn>, List<LpnQueryDTO>>(byQuery, source);
            }
            foreach (inv_move_pick_detail invMovePickDetail in list1)
            {
                InvMovePickDetailQueryDTO detailQueryDto = new InvMovePickDetailQueryDTO();
                WmsAutoMapper.Mapper.Map<inv_move_pick_detail, InvMovePickDetailQueryDTO>(invMovePickDetail, detailQueryDto);
                // ToConvertValue returns the converted DTO and it is reassigned here, before the
                // lookups below capture detailQueryDto.
                detailQueryDto = detailQueryDto.ToConvertValue<InvMovePickDetailQueryDTO>(true, 5);
                if (!string.IsNullOrEmpty(detailQueryDto.LPN_ID))
                {
                    // A source LPN that is not found still gets a DTO, with LPN_ID set to "", so
                    // LPN_DTO is non-null whenever LPN_ID is set.
                    LpnQueryDTO lpnQueryDto = source.FirstOrDefault<LpnQueryDTO>((Func<LpnQueryDTO, bool>)(f => f.LPN_ID == detailQueryDto.LPN_ID));
                    if (lpnQueryDto != null)
                        detailQueryDto.LPN_DTO = lpnQueryDto;
                    else
                        detailQueryDto.LPN_DTO = new LpnQueryDTO()
                        {
                            LPN_ID = ""
                        };
                }
                // A missing target LPN gets an empty DTO, so TO_LPN_DTO is non-null whenever
                // TO_LPN_ID is set, but its LPN_ID stays unset.
                if (!string.IsNullOrEmpty(detailQueryDto.TO_LPN_ID))
                {
                    LpnQueryDTO lpnQueryDto = source.FirstOrDefault<LpnQueryDTO>((Func<LpnQueryDTO, bool>)(f => f.LPN_ID == detailQueryDto.TO_LPN_ID));
                    if (lpnQueryDto != null)
                        detailQueryDto.TO_LPN_DTO = lpnQueryDto;
                    else
                        detailQueryDto.TO_LPN_DTO = new LpnQueryDTO();
                }
                pickDetailQueryDtoList.Add(detailQueryDto);
            }
            return pickDetailQueryDtoList;
        }

        #endregion

        #region 获取上架任务列表
        /// <summary>
        /// 获取上架任务列表
        /// </summary>
        /// <param name="queryparameters">查询条件</param>
        /// <returns>上架任务DTO</returns>
        public List<InvMovePickTaskQueryDTO> GetMovePutDownTaskList(SearchParameters queryparameters, String areaId, String zoneId)
        {
            List<InvMovePickTaskQueryDTO> movePutDownTaskList = new List<InvMovePickTaskQueryDTO>();
            CrudRepositoryBase crudRepositoryBase = this.unity.Resolve<CrudRepositoryBase>();

            // areaId and zoneId are comma-separated lists, e.g. "A1,A2" becomes two AREA_ID
            // values, and both filters combine when both are given.
            if (areaId.IsNotNullOrEmpty() || zoneId.IsNotNullOrEmpty())
            {
                DefaultLambdaExpression<area_detail> lambda = new DefaultLambdaExpression<area_detail>();
                if (StringUtil.IsNotNullOrWhiteSpace(areaId))
                    lambda.Contains<string>("AREA_ID", areaId.Split(',').ToList());
                if (StringUtil.IsNotNullOrWhiteSpace(zoneId))
                    lambda.Contains<string>("ZONE_ID", zoneId.Split(',').ToList());
                Expression<Func<area_detail, bool>> expression = lambda.GetExpression();
                List<string> zoneIds = crudRepositoryBase.GetQueryableByQuery<area_detail>(expression, false).Select<area_detail, string>((Expression<Func<area_detail, string>>)(x => x.ZONE_ID)).ToList<string>();
                // If no zone matches the area and zone filters, an empty list is returned without
                // querying any tasks.
                if (StringHelper.IsEmpty((IList)zoneIds))
                {
                    return movePutDownTaskList;
                }
                else
                {
                    List<string> locs = crudRepositoryBase.GetQueryableByQuery<location>((Expression<Func<location, bool>>)(x => zoneIds.Contains(x.ZONE_ID)), false).Select<location, string>((Expression<Func<location, string>>)(x => x.LOC)).ToList<string>();
                    // The zones are turned into their locations, and the page query is restricted
                    // with an IN condition on LOC.
                    queryparameters.QueryModel.Items.Add(new ConditionItem("LOC", QueryMethod.StdIn, (object)locs.ToArray()));
                }
            }
            this.AddLoggerUserSearchParameter(queryparameters, this.unity, true);
            // The page query only yields distinct non-null task IDs; the rows themselves come from
            // the next query.
            List<string> taskIds = crudRepositoryBase.GetByPage<v_inv_move_pick_detail>(queryparameters).Select<v_inv_move_pick_detail, string>((Expression<Func<v_inv_move_pick_detail, string>>)(x => x.INV_MOVE_TASK_ID)).RemoveNull<string>().Distinct<string>().ToList<string>();
            if (StringHelper.IsEmpty((IList)taskIds))
                return movePutDownTaskList;
            // Every detail row of each task on the page is loaded, so the result can hold more
            // rows than the page size.
            List<v_inv_move_pick_detail> onloadingTaskList = crudRepositoryBase.GetByQuery<v_inv_move_pick_detail>((Expression<Func<v_inv_move_pick_detail, bool>>)(x => taskIds.Contains(x.INV_MOVE_TASK_ID)));
            List<string> strList = onloadingTaskList.Select<v_inv_move_pick_detail, string>((Func<v_inv_move_pick_detail, string>)(s => s.LOC)).Distinct<string>().ToList<string>();
            CacheLocationData cacheLocationData = this.unity.Resolve<CacheLocationData>();
            // Preloading all distinct locations lets the per-row Register calls below read from
            // the cache.
            if (!StringHelper.IsEmpty((IList)strList))
                cacheLocationData.RegisterIds(strList);
            foreach (v_inv_move_pick_detail invMovePickDetail in onloadingTaskList)
            {
                InvMovePickTaskQueryDTO source = WmsAutoMapper.Mapper.Map<v_inv_move_pick_detail, InvMovePickTaskQueryDTO>(invMovePickDetail);
                source.ToConvertValue<InvMovePickTaskQueryDTO>(true, 5);
                // Register selects the current location; GetLocation and GetArea use
                // null-conditional access, so an unknown LOC leaves ZONE_ID and AREA_ID null.
                cacheLocationData.Register(invMovePickDetail.LOC);
                source.ZONE_ID = cacheLocationData.GetLocation()?.ZONE_ID;
                source.AREA_ID = cacheLocationData.GetArea()?.AREA_ID;
                movePutDownTaskList.Add(source);
            }
            return movePutDownTaskList;
        }
        #endregion

        #region 拣货任务获取下一个待拣库位明细
        public List<InvMoveDetailQueryDTO> GetMoveDetailListByPkLocSort(List<string> Guids, GoSkipSetting skipSetting)
        {
            CrudRepositoryBase crudRepositoryBase1 = unity.Resolve<CrudRepositoryBase>();
            // The pick details are reduced to (MOVE_ID, LINE_ID) pairs, and those pairs become a
            // query model for finding the matching move detail lines.
            QueryModel queryModel = crudRepositoryBase1.GetQueryableByQuery<inv_move_pick_detail>((Expression<Func<inv_move_pick_detail, bool>>)(x => Guids.Contains(x.GUID)), true)
                .Select<inv_move_pick_detail, OrderDetailIdInfo>((Expression<Func<inv_move_pick_detail, OrderDetailIdInfo>>)(x => new OrderDetailIdInfo()
                {
                    ORDER_ID = x.MOVE_ID,
                    LINE_ID = x.LINE_ID
                })).ToList().BuildOrderIdInfoQueryModel("MOVE_ID", "LINE_ID");
            List<inv_move_detail> details = crudRepositoryBase1.GetQueryableByQuery<inv_move_detail>()
               .Where<inv_move_detail>(queryModel).ToList();
            CacheLocationData cacheLocationData = this.unity.Resolve<CacheLocationData>();
            List<string> locations = details.Select<inv_move_detail, string>((Func<inv_move_detail, string>)(x => x.LOC)).Distinct<string>().ToList<string>();
            cacheLocationData.RegisterIds(locations);
            // Locations are ordered by PK_LOGICAL_LOC as strings, so "P10" sorts before "P2". A
            // location counts as completed when it has no detail still in Allocated status.
            List<InvMoveLocation> list = cacheLocationData.GetLocations(locations)
                .OrderBy<location, string>((Func<location, string>)(x => x.PK_LOGICAL_LOC))
                .ToList()
                .Select(s => new InvMoveLocation()
                {
                    IsCompleted = !details.Any(w => w.LOC == s.LOC && w.MOVE_STATUS_SC == InvMoveStatus.Allocated),
                    LOC = s.LOC
                })
                .ToList();
            // The skip processor picks an index into the ordered locations; a negative index means
            // nothing remains to visit, so an empty list is returned.
            int skipIndex = new GoSkipProcessor<InvMoveLocation>().CalcSkipIndex(list, skipSetting);
            if (skipIndex < 0)
                return new List<InvMoveDetailQueryDTO>();
            string loc = list[skipIndex].LOC;
            // Only Allocated details at the chosen location are returned; details at the same
            // location in other statuses are left out.
            List<inv_move_detail> invMoveDetailList = details
                .Where(n => n.LOC == loc && n.MOVE_STATUS_SC == InvMoveStatus.Allocated)
                .ToList();
            List<InvMoveDetailQueryDTO> moveDetailQueryDtoList = WmsAutoMapper.Mapper.Map<List<inv_move_detail>, List<InvMoveDetailQueryDTO>>(invMoveDetailList,
                    new List<InvMoveDetailQueryDTO>()).ToConvertValue<List<InvMoveDetailQueryDTO>>(true, 5);
            return moveDetailQueryDtoList;
        }
        #endregion
        #region 根据条码移动

        /// <summary>
        /// 根据条码移动
        /// </summary>
        public string MoveByLPNMain(string fromlpnid, string tolpnid, string toloc, decimal qty, WHConfigQueryDTO wh, List<string> userIDs = null, InvMoveEditDTO moveDto = null, bool isClearToCaseId = false)
        {
            string strError = string.Empty;
            IWmsWorkContext unityContainer = Tools.UnityTool.GetUnityContainer(ref wh);
            CrudRepository<vinventory> crudRepository = unityContainer.Resolve<CrudRepository<vinventory>>();
            // Only inventory rows on the source LPN with AVAILABLE_QTY above zero are considered.
            List<vinventory> dbinvlist = crudRepository.GetByQuery(d => d.LPN_ID == fromlpnid && d.AVAILABLE_QTY > 0, true, false);
            CheckCanMoveBeforePutaway(dbinvlist);
            List<InvQueryDTO> source = WmsAutoMapper.Mapper.Map<List<vinventory>, List<InvQueryDTO>>(dbinvlist);
            List<DTOQueryUserInfo> users = new List<DTOQueryUserInfo>();
            // JudgeUserIDS fills users. On failure the method returns an error message built from
            // the serialized user ID list, before anything is moved.
            if (!JudgeUserIDS(userIDs, ref users))
            {
                strError = C.R("WebApiService_000276:") + JsonConvert.JsonSerializer(userIDs, false);
                return strError;
            }
            // A zero qty means moving everything usable, e.g. two rows with USABLE_QTY 3 and 5
            // give qty 8.
            if (qty == decimal.Zero)
                qty = source.Sum<InvQueryDTO>((Func<InvQueryDTO, decimal>)(q => q.USABLE_QTY));
            SyncResult syncResult = new SyncResult();
            // The move options are set on the shared inventory service before the move call so
            // that the call uses them.
            _invInfoService.SetMoveOptions(new MoveOptions() { IsClearToCaseId = isClearToCaseId });
            // System setting SYS-10196 chooses between NewMoveForRF and MoveForRF; both get the
            // same arguments.
            if (CacheSysSetting.IsSettingSwitchOn(unityContainer, "SYS-10196", null, false))
                syncResult = _invInfoService.NewMoveForRF(source, wh.WH_GID, qty, toloc, null, tolpnid, wh, null, "Y", moveDto, null);
            else
                syncResult = _invInfoService.MoveForRF(source, wh.WH_GID, qty, toloc, null, tolpnid, wh, null, "Y", moveDto, null);
            // An empty ERROR_MSG is treated as success, and this string is also the method's
            // return value.
            strError = syncResult.ERROR_MSG;
            if (string.IsNullOrEmpty(strError) && users.Count > 0)
            {
                try
                {
                    // Performance is recorded against the owner and SKU of the first inventory
                    // row, with the moved qty and the DATA_ID returned by the move.
                    InsertUserPerformance(users, syncResult.DATA_ID, "", source[0].OWNER_ID, source[0].SKU_ID, "20", "MV", "RF", qty, unityContainer);
                }
                catch (Exception ex)
                {
                    // A failure while recording performance is only logged, so the move's empty
                    // success result is still returned.
                    LogEx.LogInfo(C.R("WebApiService_000143:") + ex.Message);
                }
            }
            return strError;
        }
        #endregion
    }
}
