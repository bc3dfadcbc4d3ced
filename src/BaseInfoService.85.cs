/*
 * Synchronizes SKU classes into a warehouse database, deletes unreferenced SKU classes, exposes
 * BOM sync and delete calls as JSON strings, and saves allocation rules with their detail lines.
 * The sync and delete methods first register the caller's login user and session. They then open a
 * child container scope built from the warehouse config and resolve repositories and a unit of
 * work from it. They return one SyncResult per processed entry. The public wrappers read the login
 * user and session from UserContext, delegate to overloads of the same name and serialize the
 * result. SaveAllocateRule resolves from the root container instead, commits rule by rule and
 * returns only the failures.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.Enums;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration.IService;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log;
using SCM.Contract.Mobile;
using SCM.Contract.RoleManage;
using SCM.Contract.TMS7;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.TMS7.DTO;
using SCM.WMS7.DTO.Auxiliary;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.QueryDTO.WMSReport;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;

namespace SCM.WMS7.Service {                                                                             //业务处理入口类
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService {
        #region SKU
        #region 商品大类
        /// <summary>
        /// Upserts sku_class rows keyed by SKU_CLASS_ID; isBatch picks between committing each
        /// entry on its own and saving all entries in one database transaction; a null or empty
        /// list returns an empty result without touching the cache.
        /// </summary>
        private List<SyncResult> SyncSkuClass(List<object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, String userssid, bool isBatch)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> ResList = new List<SyncResult>();
            // WhConfigDto is passed by ref, so the call may replace or adjust it before WH_GID is
            // read below.
            using (IWorkContextScope childScope = UnityTool.GetCreateChildContainer(ref WhConfigDto))
            {
                CrudRepository<sku_class> sku_classRepository = childScope.Resolve<CrudRepository<sku_class>>();
                UnitOfWork<scmwmsContext> unitWork = childScope.Resolve<UnitOfWork<scmwmsContext>>();
                if (objList != null && objList.Count > 0)
                {
                    List<sku_class> list_add = new List<sku_class>();
                    var editDtos = new List<SkuClassEditDTO>();//需要保存数据的任务
                    objList.ForEach(n =>
                    {
                        // Elements are expected to be SkuClassEditDTO; the as cast yields null for
                        // any other type.
                        SkuClassEditDTO editDto = n as SkuClassEditDTO;
                        editDtos.Add(editDto);
                    });
                    // Existing rows for all distinct ids are loaded with one query instead of one
                    // lookup per entry; for input ids A, B, A with only A stored, A is mapped onto
                    // the same row twice and B is inserted.
                    string[] skuClassIds = editDtos.Select(n => n.SKU_CLASS_ID).Distinct().ToArray();
                    List<sku_class> dbSkuClassList = sku_classRepository.GetByQuery(n => skuClassIds.Contains(n.SKU_CLASS_ID));
                    foreach (SkuClassEditDTO item in editDtos)//新增
                    {
                        // Matching uses only the preloaded list, so rows queued for insert in this
                        // call are never found here and a repeated new id is queued again.
                        sku_class itemDb = dbSkuClassList.FirstOrDefault(n => n.SKU_CLASS_ID == item.SKU_CLASS_ID);
                        if (itemDb == null)
                        {
                            sku_class sku_Class = WmsAutoMapper.Mapper.Map<SkuClassEditDTO, sku_class>(item);   //自动将类型赋值
                            AutoFillModelData(sku_Class);               //填充身份或角色信息
                            CommonMethod.ConvertNULL(sku_Class, true);               //如果字段非空则转为""
                            sku_Class.WH_ID = WhConfigDto.WH_GID;
                            list_add.Add(sku_Class);
                        }
                        else
                        {
                            // DOMAIN_NAME is saved before the field-setting mapping and restored
                            // after it, so a sync can never change it on an existing row.
                            String DOMAIN_NAME = itemDb.DOMAIN_NAME;
                            // Copies fields onto the stored row according to the warehouse field
                            // settings for table sku_class and mode SYNC, rather than mapping
                            // every field.
                            new CommonMethod().MapDataByWhFieldSetting(item, itemDb, "sku_class", "SYNC");
                            AutoFillModelData(itemDb);//更新修改人
                            // WH_ID is forced to the warehouse GID in both branches, whatever the
                            // incoming DTO carries.
                            itemDb.WH_ID = WhConfigDto.WH_GID;
                            itemDb.DOMAIN_NAME = DOMAIN_NAME;
                            CommonMethod.ConvertNULL(itemDb, true);//如果字段非空则转为""
                        }
                        // Per-entry mode: no explicit Update is issued for existing rows, so their
                        // changes are written only as far as the unit of work's Commit picks up
                        // the modified entity.
                        if (!isBatch)
                        {
                            try
                            {
                                if (list_add.Any())
                                {
                                    sku_classRepository.BatchInsert(list_add.ToArray());
                                    // Cleared after a successful insert so the next entry does not
                                    // insert the same rows again.
                                    list_add.Clear();
                                }
                                unitWork.Commit();
                                ResList.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = item.SKU_CLASS_ID, IS_OK = "Y", ERROR_MSG = "", });
                            }
                            catch (Exception ex)
                            {
                                // The unit of work is reset after a failure, so changes still
                                // pending are not retried by the next entry's Commit.
                                unitWork.Reset();
                                // The failed entry's queued row is dropped as well, so only later
                                // entries are retried.
                                list_add.Clear();
                                ResList.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = item.SKU_CLASS_ID, IS_OK = "N", ERROR_MSG = ex.Message, });
                            }
                        }
                    }
                    // Batch mode is all or nothing: every entry gets the same Y result, or the
                    // same N result with one error message.
                    if (isBatch)
                    {
                        if (editDtos.Any())
                        {
                            using (var tran = unitWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                            {
                                try
                                {
                                    if (list_add.Any())
                                    {
                                        sku_classRepository.BatchInsert(list_add.ToArray());
                                    }
                                    // The unit of work saves inside the open transaction;
                                    // tran.Commit then makes those writes durable, and a failure
                                    // in either step lands in the rollback path.
                                    unitWork.Commit();
                                    tran.Commit();    //成功则提交并释放资源，失败则回滚并释放资源                                
                                    editDtos.ForEach(n =>
                                    {
                                        ResList.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = n.SKU_CLASS_ID, IS_OK = "Y", ERROR_MSG = "", });
                                    });
                                }
                                catch (Exception ex)
                                {
                                    unitWork.Reset();
                                    tran.Rollback();                               
                                    editDtos.ForEach(n =>
                                    {
                                        ResList.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = n.SKU_CLASS_ID, IS_OK = "N", ERROR_MSG = ex.Message, });
                                    });
                                    // Only batch failures are logged, and only with the stack
                                    // trace; the message itself goes into each result.
                                    LogEx.LogError("SyncSkuClass保存失败:" + ex.StackTrace);
                                }
                            }
                        }
                    }
                    // The cache is cleared after both modes, including when every entry failed.
                    CacheMethod.ClearCache<sku_class>(false, WhConfigDto);
                }
            }
            return ResList;
        }

        /// <summary>
        /// 删除品类商品
        /// </summary>
        /// <returns></returns>
        private List<SyncResult> SyncDeleteSkuClass(List<object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, String userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> R = new List<SyncResult>();
            if (objList != null && objList.Count > 0)
            {
                using (IWorkContextScope childScope = UnityTool.GetCreateChildContainer(ref WhConfigDto))
                {
                    var SKU_CLASS_Repository = childScope.Resolve<CrudRepository<sku_class>>();
                    var SKU_Repository = childScope.Resolve<CrudRepository<sku>>();
                    var unitWork = childScope.Resolve<UnitOfWork<scmwmsContext>>();
                    foreach (var item in objList)
                    {
                        var rs = item as string[];
                        try
                        {
                            var skuclassid = rs.FirstOrDefault();
                            // A class still referenced by any sku row is not deleted and is
                            // reported as N with a localized message.
                            if (SKU_Repository.GetByQuery(q => q.SKU_CLASS_ID == skuclassid).FirstOrDefault() != null)
                            {
                                R.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = string.Join(",", rs), IS_OK = "N", ERROR_MSG = skuclassid + C.R(",BaseInfoService_000003!"), });
                                continue;
                            }
                            // Deletes by id through a SQL command on the unit of work, then
                            // commits per entry, so one failure does not undo earlier deletes.
                            CommonMethod.ExecuteDeleteSqlCommand(unitWork, "SKU_CLASS", "SKU_CLASS_ID", rs.FirstOrDefault());                        
                            unitWork.Commit();
                            R.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = string.Join(",", rs), IS_OK = "Y", ERROR_MSG = "", });
                        }
                        catch (Exception ex)
                        {
                            R.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = string.Join(",", rs), IS_OK = "N", ERROR_MSG = ex.Message, });
                        }
                    }
                }
            }
            return R;
        }
        #endregion
        #endregion

        #region Demo
        /// <summary>
        /// 据条码以及所有料品更新条码，如果不存在则插入（商品信息同步）
        /// </summary>
        /// <param name="list"></param>
        /// <param name="whConfigDto"></param>
        /// <returns></returns>
        public string SyncBom(List<object> list, WHConfigQueryDTO whConfigDto)
        {
            // Delegates to the overload that takes the current login user and session id, and
            // returns its result as a JSON string.
            return JsonConvert.JsonSerializer(SyncBom(list, whConfigDto, UserContext.GetLoginUser(), UserContext.GetUserSessionID()), false);
        }
        /// <summary>
        /// 据条码以及所有料品更新条码，如果不存在则插入（商品信息同步）
        /// </summary>
        /// <param name="list"></param>
        /// <param name="whConfigDto"></param>
        /// <returns></returns>
        public string SyncBomInfo(List<object> list, WHConfigQueryDTO whConfigDto)
        {
            // Same wrapper pattern as SyncBom: current user and session are passed to the overload
            // and the result is serialized.
            return JsonConvert.JsonSerializer(SyncBomInfo(list, whConfigDto, UserContext.GetLoginUser(), UserContext.GetUserSessionID()), false);
        }
        #endregion

        #region BOM
        /// <summary>
        /// 根据条码删除BOM
        /// </summary>
        /// <param name="v"></param>
        /// <param name="whConfigDto"></param>
        /// <returns></returns>
        public string DeleteBom(List<List<string>> v, WHConfigQueryDTO whConfigDto)
        {
            // Each inner list becomes a string[] element, the same entry shape SyncDeleteSkuClass
            // reads; a null outer list makes the foreach throw before any deletion starts.
            var list = new List<object>();
            foreach (var item in v)
            {
                list.Add(item.ToArray());
            }
            return JsonConvert.JsonSerializer(SyncDeleteBom(list, whConfigDto, UserContext.GetLoginUser(), UserContext.GetUserSessionID()), false);
        }
        #endregion

        #region
        /// <summary>
        /// 分配规则保存
        /// </summary>
        /// <param name="operation"></param>
        /// <param name="objectList"></param>
        /// <returns></returns>
        public List<object> SaveAllocateRule(String operation, List<object> objectList)
        {
            // Resolved from the root container rather than a child scope, so all rules share one
            // unit of work and Reset is needed after each failure.
            var container = UnityTool.GetUnityContainer();
            var repo = container.Resolve<CrudRepository<allocate_rule>>();
            var repo_detail = container.Resolve<CrudRepository<allocate_rule_detail>>();
            var unitWork = container.Resolve<UnitOfWork<scmwmsContext>>();
            List<object> ResList = new List<object>();
            for (int i = 0; i < objectList.Count; i++)//循环保存数据
            {
                var editDto = (objectList[i] as AllocateRuleEditDTO).ToConvertValue<AllocateRuleEditDTO>(); //防止web层返回的对象非强转型而不生效
                try
                {
                    // The lookup by ALLOCATE_RULE_ID decides between insert and update.
                    var model = repo.GetByID(editDto.ALLOCATE_RULE_ID);    //执行程序执行该update或insert操作
                    if (model == null)
                    {
                        model = new allocate_rule();
                        WmsAutoMapper.Mapper.Map(editDto, model);                                  //自动将类型赋值
                        AutoFillModelData(model);                                    //填充身份或角色信息
                        CommonMethod.ConvertNULL(model, true);                                   //如果字段非空则转为""		
                        repo.Insert(model);
                    }
                    else
                    {
                        WmsAutoMapper.Mapper.Map(editDto, model);                                  //自动将类型赋值
                        AutoFillModelData(model);                                    //填充身份或角色信息 
                        CommonMethod.ConvertNULL(model, true);                                   //如果字段非空则转为""			
                        repo.Update(model);
                        // On update all stored details of the rule are deleted and rebuilt from
                        // the DTO, so details are replaced, not merged; a null detail list leaves
                        // the rule with no details.
                        List<String> ids = new List<String>();
                        ids.Add(editDto.ALLOCATE_RULE_ID);
                        //删除明细
                        repo_detail.Delete(d => ids.Contains(d.ALLOCATE_RULE_ID));
                    }
                    if (editDto.AllocateRuleDetailList != null)
                    {
                        for (int j = 0; j < editDto.AllocateRuleDetailList.Count; j++)
                        {
                            var itemDetail = editDto.AllocateRuleDetailList[j];
                            // Validation happens while the header and earlier details are already
                            // queued; a throw here reaches the catch below, which resets the unit
                            // of work so none of this rule is saved.
                            if (itemDetail.IS_WHOLE_PACKAGE == "Y" && (itemDetail.SURPLUS_ALLOCATE_SETTING == SurplusAllocateSetting.SURPLUS_ALLOCATE_PIECE.Ordinal().ToString()))
                            {
                                throw new BusinessException(string.Format(C.R("不能同时选择{0}和{1}"), C.R("IS_WHOLE_PACKAGE"), C.R("IS_ALLOCATE_WHOLE_PACK")));
                            }
                            // Null is allowed; otherwise the ratio must lie in 0 to 100 inclusive,
                            // so 100 passes and 101 is rejected.
                            if (itemDetail.WHOLE_LPN_ALLOCATE_RATIO != null && (itemDetail.WHOLE_LPN_ALLOCATE_RATIO < 0 || itemDetail.WHOLE_LPN_ALLOCATE_RATIO > 100))
                            {
                                throw new BusinessException(string.Format(C.R("{0}必须设置为0-100"), C.R("WHOLE_LPN_ALLOCATE_RATIO")));
                            }
                            // An empty operator is allowed; any other value must be exactly one of
                            // <=, = or >=.
                            if (!string.IsNullOrEmpty(itemDetail.ALLOCATE_SKU_COUNT_OPERATOR) && !new[] { "<=", "=", ">=" }.Contains(itemDetail.ALLOCATE_SKU_COUNT_OPERATOR))
                            {
                                throw new BusinessException(string.Format(C.R("{0}只能设置为[<=,=,>=]其中之一"), C.R("ALLOCATE_SKU_COUNT_OPERATOR")));
                            }
                            // Line numbers are reassigned 1..n in list order, ignoring any
                            // incoming LINE_ID.
                            editDto.AllocateRuleDetailList[j].LINE_ID = j + 1;
                            // Empty flags default to N before mapping, so stored details never
                            // carry an empty flag.
                            editDto.AllocateRuleDetailList[j].IS_ALLOCATE_PIECE_LOC = string.IsNullOrEmpty(editDto.AllocateRuleDetailList[j].IS_ALLOCATE_PIECE_LOC) ? "N" : editDto.AllocateRuleDetailList[j].IS_ALLOCATE_PIECE_LOC;
                            editDto.AllocateRuleDetailList[j].IS_ALLOCATE_CASE_LOC = string.IsNullOrEmpty(editDto.AllocateRuleDetailList[j].IS_ALLOCATE_CASE_LOC) ? "N" : editDto.AllocateRuleDetailList[j].IS_ALLOCATE_CASE_LOC;
                            editDto.AllocateRuleDetailList[j].IS_ALLOCATE_PC_LOC = string.IsNullOrEmpty(editDto.AllocateRuleDetailList[j].IS_ALLOCATE_PC_LOC) ? "N" : editDto.AllocateRuleDetailList[j].IS_ALLOCATE_PC_LOC;
                            editDto.AllocateRuleDetailList[j].IS_IGNORE_LOT = string.IsNullOrEmpty(editDto.AllocateRuleDetailList[j].IS_IGNORE_LOT) ? "N" : editDto.AllocateRuleDetailList[j].IS_IGNORE_LOT;
                            editDto.AllocateRuleDetailList[j].IS_ALLOCATE_STRATEGY_FIRST = string.IsNullOrEmpty(editDto.AllocateRuleDetailList[j].IS_ALLOCATE_STRATEGY_FIRST) ? "N" : editDto.AllocateRuleDetailList[j].IS_ALLOCATE_STRATEGY_FIRST;
                            // IS_WHOLE_PACKAGE is defaulted only after the check above, which
                            // compares against the raw incoming value.
                            editDto.AllocateRuleDetailList[j].IS_WHOLE_PACKAGE = string.IsNullOrEmpty(editDto.AllocateRuleDetailList[j].IS_WHOLE_PACKAGE) ? "N" : editDto.AllocateRuleDetailList[j].IS_WHOLE_PACKAGE;
                            // A missing execution sequence falls back to the line number, so the
                            // third detail without one gets EXECUTE_SEQ_NO 3.
                            editDto.AllocateRuleDetailList[j].EXECUTE_SEQ_NO = editDto.AllocateRuleDetailList[j].EXECUTE_SEQ_NO == null ? editDto.AllocateRuleDetailList[j].LINE_ID : editDto.AllocateRuleDetailList[j].EXECUTE_SEQ_NO;
                            var allocate_Rule_Detail = new allocate_rule_detail();
                            WmsAutoMapper.Mapper.Map(editDto.AllocateRuleDetailList[j], allocate_Rule_Detail);                              //自动将类型赋值
                            AutoFillModelData(allocate_Rule_Detail);                                                           //填充身份或角色信息
                            CommonMethod.ConvertNULL(allocate_Rule_Detail, true);                                                        //如果字段非空则转为""
                                                                                                                               //执行程序执行insert操作
                            repo_detail.Insert(allocate_Rule_Detail);
                        }
                    }
                    // Each rule commits on its own, so a later failure does not undo rules saved
                    // earlier.
                    unitWork.Commit();
                }
                catch (Exception ex)
                {
                    // Discards the failed rule's header and detail changes so they are not carried
                    // into the next rule's Commit.
                    unitWork.Reset();
                    ResList.Add(new List<object> { editDto, ex.Message });
                }
            }
            //清空缓存
            CacheMethod.ClearCache<allocate_rule>(true);
            // Both caches are cleared after the loop whether or not any rule failed.
            CacheMethod.ClearCache<allocate_rule_detail>(true);
            return ResList;
        }
        #endregion
    }
}
