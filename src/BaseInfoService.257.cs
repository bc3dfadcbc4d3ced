/*
 * Handles lpn, container and collection-location (location_converge) records for a warehouse
 * service. GetLpnList reads a page of lpns and adds a location from available inventory.
 * GenerateLpnByLpnType and AddLpns create lpns, inserting only ids not already stored, and
 * DeleteLpn removes lpns by id inside an explicit transaction. The container and
 * collection-location methods load existing rows by the distinct input ids, update the matches,
 * and insert new rows only when isAdd is set. Methods that return WebApiResult report a caught
 * exception as EXEC_RESULT "N" with its message instead of rethrowing.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础数据处理服务
    /// </summary>
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region Lpn处理
        /// <summary>
        /// 根据分页条件查询Lpn信息
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<LpnQueryDTO> GetLpnList(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            var result = new List<LpnQueryDTO>();
            // The container is chosen from the caller's warehouse config, which is passed by ref,
            // rather than taken from the class-level unity used elsewhere.
            var unity = UnityTool.GetUnityContainer(ref wh);
            var crud = unity.Resolve<CrudRepository<lpn>>();
            var crudinv = unity.Resolve<CrudRepository<vinventory>>();

            // The caller's search parameters decide which page of lpns is returned; the inventory
            // lookup below only enriches that page.
            var lpns = crud.GetByPage(queryparameters).ToList();
            var resultInvs = new List<vinventory>();
            // With an empty page the inventory query is skipped, so resultInvs stays empty and no
            // LOC is set.
            if(lpns.Count>0)
            {
                var lpnids = lpns.Select(s => s.LPN_ID).Distinct();
                // One page of up to 9999 inventory rows is read for all lpn ids of the page
                // together.
                var search = new SearchParameters() { PageInfo = { PageSize = 9999 } };
                search.QueryModel.Items.Add(new ConditionItem {
                    Field = "LPN_ID",
                    Method = QueryMethod.In,
                    Value = lpnids.ToArray()
                });

                // Only rows with AVAILABLE_QTY greater than zero count, so an lpn whose stock has
                // no available quantity gets no LOC.
                search.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "AVAILABLE_QTY",
                    Method = QueryMethod.Gt,
                    Value = 0
                });
                //这类请求添加授权
                CommonMethod.SearchAddAuthAreaOrLoc<vinventory>(search, wh);
                var invlist = crudinv.GetByPage(search);
                if (invlist!=null && invlist.ToList().Count>0)
                {
                    // Sorting by RECEIPT_DATE ascending makes the FirstOrDefault below pick the
                    // earliest-received row: if L1 sits in location A received on day 2 and in B
                    // received on day 1, its LOC is B.
                    resultInvs = invlist.OrderBy(o => o.RECEIPT_DATE).ToList();
                }
                
            }
            foreach (var item in lpns)
            {
                var lpndto = new LpnQueryDTO();
                WmsAutoMapper.Mapper.Map(item, lpndto);
                var inv = resultInvs.FirstOrDefault(f => f.LPN_ID == item.LPN_ID);
                if(inv!=null)
                {
                    lpndto.LOC = inv.LOC;
                }
         
                // ToConvertValue returns the converted DTO, so the result must be reassigned
                // before it is added.
                lpndto = lpndto.ToConvertValue(WmsConvertValueDataType.SCM, OtherConvertValueType.BoolType);
                result.Add(lpndto);
            }
            return result;
        }



        /// <summary>
        /// 根据LpnType生成Lpn
        /// </summary>
        /// <param name="lpntype"></param>
        /// <returns></returns>
        public string GenerateLpnByLpnType(string lpntype)
        {
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            //判断当前的Lpntype是否是已经定义好的
            var handle = new SysCodeSetting(SysCodeSetting.LPN_TYPE, unity);
            var whdto = unity.Resolve<WHConfigQueryDTO>();
            // GetDetail returns null for an lpn type that is not defined in the LPN_TYPE system
            // codes, which is turned into a business exception.
            var detail = handle.GetDetail(lpntype);
            if (null == detail)
            {
                throw new BusinessException(C.R("WebApiService_000006"));
            }
            else
            {
                // The new id is the type's SYS_CODE followed by the next "LPN_ID" sequence value
                // for this warehouse; for example, code "P" and sequence "000123" give "P000123".
                var newid = string.Format("{0}{1}", detail.SYS_CODE, NextNumGenService.GetInstance().GenNextNumStr("LPN_ID", whdto));
                // AddLpns commits the insert itself before the id is returned to the caller.
                AddLpns(new List<LpnEditDTO>
                {
                    new LpnEditDTO {IS_ACTIVE="Y",LPN_TYPE_SC=detail.SYS_CODE,LPN_ID=newid }
                });
                return newid;
            }
        }

        /// <summary>
        /// 插入Lpn
        /// </summary>
        /// <param name="lpndtos"></param>
        public void AddLpns(List<LpnEditDTO> lpndtos)
        {
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var crud = unity.Resolve<CrudRepositoryBase>();

            // Distinct ids keep the single existence query small; its result is matched per DTO in
            // memory.
            var lpnids = lpndtos.Select(s => s.LPN_ID).Distinct();

            var models = crud.GetByQuery<lpn>(q => lpnids.Contains(q.LPN_ID));
            var exceptmodels = new List<lpn>();
            foreach (var item in lpndtos)
            {
                var model = models.FirstOrDefault(f => f.LPN_ID == item.LPN_ID);
                // DTOs whose LPN_ID already exists are ignored rather than updated, so existing
                // lpns are left untouched.
                if (null == model)
                {
                    model = CommonMethod.MapData<LpnEditDTO, lpn>(item, new lpn(), null, "", false, false, true, false);
                    AutoFillModelData(model);
                    exceptmodels.Add(model);
                }
            }
            if (exceptmodels.Any())
            {
                uow.DataContext.lpns.AddRange(exceptmodels);
            }
            // Commit runs even when nothing was queued.
            uow.Commit();           
        }

        /// <summary>
        /// 根据Lpnid批量删除
        /// </summary>
        /// <param name="lpnids"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public WebApiResult DeleteLpn(List<string> lpnids, WHConfigQueryDTO wh)
        {
            // The child container is disposed together with everything resolved from it when the
            // using block ends.
            using(var unity = UnityTool.GetCreateChildContainer(ref wh))
            {
                var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
                // The explicit transaction makes the raw delete and the unit-of-work commit
                // succeed or roll back together.
                var tran = uow.DataContext.Database.BeginTransaction();
                try
                {
                    // Deletes rows from table LPN whose LPN_ID is in lpnids.
                    CommonMethod.ExecuteDeleteSqlCommandInId(uow, "LPN", "LPN_ID", lpnids);
                    uow.Commit();
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    // Rollback has its own try, so a rollback failure is only logged and the
                    // caller still gets the original error message.
                    try
                    {
                        tran.Rollback();
                    }
                    catch(Exception ex1)
                    {
                        LogEx.LogError(ex1);
                    }
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = ex.Message };
                }
                finally
                {
                    // The finally block disposes the transaction on both the success path and the
                    // early return from the catch.
                    tran.Dispose();
                }
                return new WebApiResult { EXEC_RESULT = "Y" };
            }
        }
        #endregion


        #region container处理

        /// <summary>
        /// 更新承接货器信息【全量】
        /// </summary>
        /// <param name="containerdtos"></param>
        /// <returns></returns>
        public WebApiResult UpdateContainer(List<ContainerEditDTO> containerdtos)
        {
            // isAdd stays false, so only containers that already exist are updated; unknown ids
            // are skipped and the result is still "Y".
            return UpdateContainerData(containerdtos);
        }
        #endregion
        #region container处理

        /// <summary>
        /// 更新承接货器信息【全量】
        /// </summary>
        /// <param name="containerdtos"></param>
        /// <param name="isAdd"></param>
        /// <returns></returns>
        public WebApiResult UpdateContainerData(List<ContainerEditDTO> containerdtos,bool isAdd=false)
        {
            var uow = unity.Resolve<WMSUnitOfWork>();
            var crud = unity.Resolve<WMSCrudRepository>();
            // With change detection off, modifications are registered explicitly through
            // crud.Update before the commit.
            uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            try
            {
                // The ids are materialized into a list before they are used in the query
                // predicate.
                var containerids = containerdtos.Select(s => s.CONTAINER_ID).Distinct().ToList();

                var models = crud.GetByQuery<container>(q => containerids.Contains(q.CONTAINER_ID));
                var exceptmodels = new List<container>();
                foreach (var item in containerdtos)
                {
                    var model = models.FirstOrDefault(f => f.CONTAINER_ID == item.CONTAINER_ID);
                    if (null != model)
                    {
                        // The DTO is mapped onto the loaded entity, so the existing row is changed
                        // in place.
                        model = CommonMethod.MapData<ContainerEditDTO, container>(item, model, null, "", false, false, true, false);
                        crud.Update(model);
                    }
                    else
                    {
                        if (isAdd)
                        {
                            exceptmodels.Add(CommonMethod.MapData<ContainerEditDTO, container>(item, new container(), null, "", false, false, true, false));
                        }
                    }
                }
                if (exceptmodels.Any())
                {
                    // New containers are inserted in one batch before the shared commit.
                    crud.BatchInsert(exceptmodels.ToArray());
                }
                uow.Commit();
            }
            catch (Exception ex)
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = ex.Message };
            }

            return new WebApiResult { EXEC_RESULT = "Y" };
        }

        #endregion
        #region 集货区处理
        /// <summary>
        /// 修改 集货位信息
        /// </summary>
        /// <param name="locationConvergeDto"></param>
        /// <returns></returns>
        public WebApiResult UpdateLocationConverge(List<LocationConvergeEditDTO> locationConvergeDto,bool isAdd)
        {
            var exceptmodels = new List<location_converge>();

            string failmsg = string.Empty;

            #region 验证集货位库位类型的合法性
            // Null or empty input is rejected before any container resolution or database work.
            if (locationConvergeDto == null || !locationConvergeDto.Any())
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = "参数不能为空" };
            }

            var locationConvergeloclists = new List<location>();
            var LocConvergeStatus = new List<sys_code_detail>();
            var LocConvergeStyle = new List<sys_code_detail>();
            #endregion

            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var crud = unity.Resolve<CrudRepository>();
            try
            {
                // The reference lists are only loaded when adding, because they are only checked
                // in the isAdd branch below.
                if (isAdd)
                {
                    LocConvergeStatus = CacheMethod.GetSysCodeDetail("LocConvergeStatus", unity);
                    LocConvergeStyle = CacheMethod.GetSysCodeDetail("LocConvergeStyle", unity);
                    //查询所有的集货位
                    SearchParameters search = new SearchParameters()
                    {
                        PageInfo = new PageInfo()
                        {
                            CurrentPage = 1,
                            IsPaging = true,
                            PageSize = 9999,
                            SortDirection = "",
                            SortField = "",
                            TotalCount = 10
                        }
                    };
                    search.QueryModel.Items.Add(new ConditionItem
                    {
                        Field = nameof(location.IS_ACTIVE),
                        Method = QueryMethod.Eq,
                        Value = "Y"
                    });
                    // Only active locations whose usage is CollectLoc can become new collection
                    // locations.
                    search.QueryModel.Items.Add(new ConditionItem
                    {
                        Field = nameof(location.LOC_USAGE_SC),
                        Method = QueryMethod.Eq,
                        Value = "CollectLoc"
                    });
                    locationConvergeloclists = crud.GetByPage<location>(search).ToList();

                }
                
                var locationIds = locationConvergeDto.Select(l => l.LOC_CONVERGE).Distinct().ToList();

                // One query loads all existing rows for the distinct LOC_CONVERGE values; each
                // input item is matched against them in memory.
                List<location_converge> models = crud.GetByQuery<location_converge>(l => locationIds.Contains(l.LOC_CONVERGE));
                foreach (var item in locationConvergeDto)
                {
                    LocationConvergeEditDTO outdto = new LocationConvergeEditDTO();
                    //同一个预定策略下的库位信息只能存在一条记录（唯一）
                    var model = models.FirstOrDefault(w => w.LOC_CONVERGE == item.LOC_CONVERGE);
                    if (null != model)
                    {
                        // outdto starts from the stored values, Extend applies the incoming item
                        // onto it, and the result is mapped back onto the tracked entity.
                        WmsAutoMapper.Mapper.Map(model, outdto);
                        outdto.Extend(item);
                        WmsAutoMapper.Mapper.Map(outdto, model);
                        crud.Update(model);
                    }
                    else
                    {
                        if (isAdd)
                        {
                            // A new row needs all three checks: LOC_CONVERGE is an active
                            // CollectLoc location, the status is a LocConvergeStatus code, and the
                            // mode is a LocConvergeStyle code.
                            if (locationConvergeloclists.Any(a => a.LOC == item.LOC_CONVERGE)
                            && LocConvergeStatus.Any(a => a.SYS_CODE == item.LOC_CONVERGE_STATUS)
                            && LocConvergeStyle.Any(a => a.SYS_CODE == item.LOC_CONVERGE_Mode)
                            )
                            {
                                exceptmodels.Add(WmsAutoMapper.Mapper.Map(item, model));
                            }
                            else
                            {
                                // Failures are appended to one message and processing continues
                                // with the next item.
                                failmsg += item.LOC_CONVERGE + "新建失败 集货位，或集货位状态，或集货方式,维护有误";
                            }
                        }
                        else
                        {
                            failmsg += item.LOC_CONVERGE + "集货位不存在";
                        }
                        
                    }
                }
                if (exceptmodels.Any())
                {
                    uow.DataContext.location_converge.AddRange(exceptmodels);
                }
                // The commit happens before failmsg is checked, so valid rows are saved even when
                // other items failed. For example, if A exists and B is unknown with isAdd false,
                // A is updated and committed, and the result is "N" with B's message.
                uow.Commit();

            }
            catch (Exception ex)
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = ex.Message };
            }
            // A non-empty failmsg turns the result into "N" with the combined per-item messages,
            // even though the commit already ran.
            if (!string.IsNullOrEmpty(failmsg))
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = failmsg };
            }
            return new WebApiResult { EXEC_RESULT = "Y" };
        }
        #endregion
    }
}
