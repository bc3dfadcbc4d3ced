/*
 * Saves owner receipt-processing settings: an owner_rp_setting header plus its
 * owner_rp_setting_list step rows and owner_rp_setting_filter rows, all keyed by ORPS_GUID. Each
 * save inserts or updates the header, then replaces the child rows by deleting every row for that
 * ORPS_GUID and inserting the submitted ones. It then commits through the unit of work and clears
 * the three tables' caches. SaveOwnerRpFlow also merges kept old steps into the submitted order,
 * renumbers them and writes a JSON summary of the active steps back onto the header. When a
 * setting belongs to the PUBLIC owner, the save is repeated for every warehouse from GetWhList on
 * background scoped tasks, carrying the current login user and session ID.
 */
using Quantum.FrameWorkCore.BaseClass.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Filters;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.WMS7.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Shared;
using SCM.WMS7.Model.EFEx;
using SCM.WMS7.Model.ECXEF;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Table;
using SCM.WMS7.Service.Tools;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class OwnerService : BaseService, IOwnerService
    {        
        /// <summary>
        /// Saves each setting in its own try block with its own commit, so one failing item does
        /// not stop the rest. The returned list holds one two-element list per failure, made of the
        /// failing DTO and its exception message, and is empty when all items succeed.
        /// </summary>
        public List<object> SaveRpSetting(List<OwnerRPSettingEditDTO> objectList)
        {
            var result = new List<object>();
            for (int i = 0; i < objectList.Count; i++)
            {
                var item = objectList[i];
                try
                {
                    // ORPS_GUID decides between insert and update. A miss maps a new header and
                    // inserts it; a hit maps the DTO's values onto the loaded entity without an
                    // explicit Update call.
                    var model =  _crud.GetByID<owner_rp_setting>(item.ORPS_GUID);
                    if (model == null)
                    {
                        model = WmsAutoMapper.Mapper.Map<OwnerRPSettingEditDTO, owner_rp_setting>(item);
                        AutoFillModelData(model);
                        CommonMethod.ConvertNULL(model);
                        _crud.Insert(model);
                    }
                    else
                    {
                        WmsAutoMapper.Mapper.Map(item, model);
                        AutoFillModelData(model);
                        CommonMethod.ConvertNULL(model);
                    }
                    // Step rows are replaced wholesale: every row for this ORPS_GUID is deleted
                    // before the submitted ones are inserted, so a null or empty RpSettingList
                    // leaves the header with no steps.
                    _crud.Delete<owner_rp_setting_list>(d => d.ORPS_GUID == item.ORPS_GUID);
                    if (item.RpSettingList != null && item.RpSettingList.Count > 0)
                    {
                        foreach (var rportSetItem in item.RpSettingList)
                        {
                            var rportSet = WmsAutoMapper.Mapper.Map<OwnerRPSettingListEditDTO, owner_rp_setting_list>(rportSetItem);
                            // Step rows take WH_ID from the header and a fresh GUID in 32-digit
                            // hex form ("N" format, no hyphens), so any GUID in the submitted rows
                            // is replaced.
                            rportSet.WH_ID = model.WH_ID;
                            rportSet.GUID = System.Guid.NewGuid().ToString("N");
                            AutoFillModelData(rportSet);
                            CommonMethod.ConvertNULL(rportSet);
                            _crud.Insert(rportSet);
                        }
                    }
                    // Filters follow the same delete-then-insert rule, but keep whatever WH_ID and
                    // GUID the mapping gives them.
                    _crud.Delete<owner_rp_setting_filter>(d => d.ORPS_GUID == item.ORPS_GUID);
                    if (item.RpSettingFilter != null && item.RpSettingFilter.Count > 0)
                    {
                        foreach (var rpFilterSetItem in item.RpSettingFilter)
                        {
                            var rpFilterSet = WmsAutoMapper.Mapper.Map<OwnerRPSettingFilterEditDTO, owner_rp_setting_filter>(rpFilterSetItem);
                            AutoFillModelData(rpFilterSet);
                            CommonMethod.ConvertNULL(rpFilterSet);
                            _crud.Insert(rpFilterSet);
                        }
                    }                  
                    // The commit runs per item, so items committed before a failing one stay
                    // saved.
                    _unitofWork.Commit(true);                    
                }
                catch (System.Exception ex)
                {
                    // The failure is recorded and the loop moves on to the next DTO.
                    result.Add(new List<object>() { item, ex.Message });
                }
            }
            // Caches are cleared once after the loop, whether or not any item failed.
            CacheMethod.ClearCache<owner_rp_setting>(true);
            CacheMethod.ClearCache<owner_rp_setting_list>(true);
            CacheMethod.ClearCache<owner_rp_setting_filter>(true);

            // A single PUBLIC item is enough to replay the whole objectList, not only the PUBLIC
            // items, into every warehouse.
            if (objectList.FirstOrDefault(f => { return f.OWNER_ID == "PUBLIC"; }) != null)
            {
                // The user and session are read here on the calling thread and passed in, since
                // each background task sets them itself through SetLogicalLoginUser.
                var user = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                foreach (var item in GetWhList())
                {
                    // Each warehouse gets its own scoped task. The failure lists those tasks
                    // return are not read here, so replay errors do not reach this method's
                    // result.
                    ScopedTask.Run((taskUnity) =>
                    {
                        return SaveRpSetting(objectList, item, user, userssid);
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Replays the same header, steps and filters save against one warehouse. Repositories and
        /// the unit of work come from a child container created for whModel rather than from the
        /// service's fields, and the caches cleared at the end are the ones tied to whModel.
        /// </summary>
        private List<object> SaveRpSetting(List<OwnerRPSettingEditDTO> objectList, SCM.RoleManage.DTO.WHConfigQueryDTO whModel, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Restores the caller's login user and session on this task before any repository
            // work.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var result = new List<object>();
            using (var scope = UnityTool.GetCreateChildContainer(ref whModel))
            {
                var _crud = scope.Resolve<CrudRepository<owner_rp_setting>>();
                var _crud_rp_setting_list = scope.Resolve<CrudRepository<owner_rp_setting_list>>();
                var _crud_rp_setting_filter = scope.Resolve<CrudRepository<owner_rp_setting_filter>>();
                var _unitofWork = scope.Resolve<UnitOfWork<scmwmsContext>>();
                for (int i = 0; i < objectList.Count; i++)
                {
                    var item = objectList[i];
                    try
                    {
                        // Uses the same insert-or-update of the header as the public overload,
                        // here through the warehouse-scoped repository.
                        var model = _crud.GetByID(item.ORPS_GUID);
                        if (model == null)
                        {
                            model = WmsAutoMapper.Mapper.Map<OwnerRPSettingEditDTO, owner_rp_setting>(item);
                            AutoFillModelData(model);
                            CommonMethod.ConvertNULL(model);
                            _crud.Insert(model);
                        }
                        else
                        {
                            WmsAutoMapper.Mapper.Map(item, model);
                            AutoFillModelData(model);
                            CommonMethod.ConvertNULL(model);
                        }
                        // Steps and filters are replaced wholesale, exactly as in the public
                        // overload.
                        _crud_rp_setting_list.Delete(d => d.ORPS_GUID == item.ORPS_GUID);
                        if (item.RpSettingList != null && item.RpSettingList.Count > 0)
                        {
                            foreach (var rportSetItem in item.RpSettingList)
                            {
                                var rportSet = WmsAutoMapper.Mapper.Map<OwnerRPSettingListEditDTO, owner_rp_setting_list>(rportSetItem);
                                rportSet.WH_ID = model.WH_ID;
                                rportSet.GUID = System.Guid.NewGuid().ToString("N");
                                AutoFillModelData(rportSet);
                                CommonMethod.ConvertNULL(rportSet);
                                _crud_rp_setting_list.Insert(rportSet);
                            }
                        }
                        _crud_rp_setting_filter.Delete(d => d.ORPS_GUID == item.ORPS_GUID);
                        if (item.RpSettingFilter != null && item.RpSettingFilter.Count > 0)
                        {
                            foreach (var rpFilterSetItem in item.RpSettingFilter)
                            {
                                var rpFilterSet = WmsAutoMapper.Mapper.Map<OwnerRPSettingFilterEditDTO, owner_rp_setting_filter>(rpFilterSetItem);
                                AutoFillModelData(rpFilterSet);
                                CommonMethod.ConvertNULL(rpFilterSet);
                                _crud_rp_setting_filter.Insert(rpFilterSet);
                            }
                        }                        
                        // Each item commits separately on the warehouse's unit of work, and a
                        // failure only adds that item to result.
                        _unitofWork.Commit(true);
                    }
                    catch (System.Exception ex)
                    {
                        result.Add(new List<object>() { item, ex.Message });
                    }                    
                }
                CacheMethod.ClearCache<owner_rp_setting>(true, whModel);
                CacheMethod.ClearCache<owner_rp_setting_list>(true, whModel);
                CacheMethod.ClearCache<owner_rp_setting_filter>(true, whModel);
            }            
            return result;
        }

        /// <summary>
        /// 保存流程设定
        /// </summary>
        /// <param name="ownerRPSettingDTO"></param>
        /// <returns></returns>
        public bool SaveOwnerRpFlow(OwnerRPSettingEditDTO ownerRPSettingDTO)
        {
            if (ownerRPSettingDTO != null)
            {               
                // currFlows is the submitted step list. It feeds both the merge below and the
                // plain insert used when no steps exist yet.
                var currFlows = ownerRPSettingDTO.RpSettingList;
                //更新Head
                var oORSmodel = _crud.GetByID<owner_rp_setting>(ownerRPSettingDTO.ORPS_GUID);
                if (oORSmodel != null)
                {
                    WmsAutoMapper.Mapper.Map(ownerRPSettingDTO, oORSmodel);
                    AutoFillModelData(oORSmodel);
                    CommonMethod.ConvertNULL(oORSmodel);
                }
                else
                {
                    var model = WmsAutoMapper.Mapper.Map<OwnerRPSettingEditDTO, owner_rp_setting>(ownerRPSettingDTO);
                    AutoFillModelData(model);
                    CommonMethod.ConvertNULL(model);
                    _crud.Insert(model);
                }
                //操作列表
                var queryOldOurList = _crud.GetByQuery<owner_rp_setting_list>(q => q.ORPS_GUID == ownerRPSettingDTO.ORPS_GUID).OrderBy(o => o.SEQ_NO).ToList();
                //操作列表UDF
                var rfUdfList = _crud.GetByQuery<owner_rp_setting_udf>(q => q.ORPS_GUID == ownerRPSettingDTO.ORPS_GUID).ToList();
                // editRFList starts as the submitted steps in their submitted order; the merge
                // below inserts kept old steps into it.
                var editRFList = WmsAutoMapper.Mapper.Map<List<OwnerRPSettingListEditDTO>, List<owner_rp_setting_list>>(currFlows);
                //auto fill BaseFlowList             
                if (queryOldOurList.Count > 0)
                {
                    // UpStatus is the anchor: the latest old step already placed in editRFList,
                    // after which the next kept old step is inserted.
                    owner_rp_setting_list UpStatus = null;
                    //1、设定新增的数据至对应位置
                    foreach (var item in queryOldOurList)
                    {
                        // Cancelled and Closed old steps are never carried over and never become
                        // anchors.
                        if (item.EXECUTE_STEP_SC == CommonStatus.Cancelled)
                        {
                            continue;
                        }
                        if (item.EXECUTE_STEP_SC == CommonStatus.Closed)
                        {
                            continue;
                        }
                        // An old step that was resubmitted is not copied again; it only becomes
                        // the anchor for the old steps that follow it.
                        var exist = editRFList.FirstOrDefault(f => { return f.EXECUTE_STEP_SC == item.EXECUTE_STEP_SC; });
                        if (exist != null)//表示没有新增落单过来的操作
                        {
                            UpStatus = exist;
                            continue;
                        }
                        // An old step missing from the submission is kept only if
                        // owner_rp_setting_udf has a row whose EXECUTE_STEP_CODE equals the step
                        // code as a string. Otherwise the step is dropped by the delete below.
                        if (rfUdfList.FirstOrDefault(f => { return f.EXECUTE_STEP_CODE == item.EXECUTE_STEP_SC.ToString(); }) == null)
                        {
                            continue;
                        }
                        // The kept step is copied from the old row into a new entity, because the
                        // old rows are deleted before the list is reinserted.
                        owner_rp_setting_list newModel = CommonMethod.MapData(item, new owner_rp_setting_list());
                        // The insert position is right after the anchor, or index 0 when there is
                        // no anchor yet. Example: old steps A, B, C, with B kept by a UDF row, and
                        // submitted [A, C]. A becomes the anchor and B goes to index 1, giving [A,
                        // B, C].
                        var kv = 0;
                        if (UpStatus != null)
                        {                           
                            if (editRFList.FindIndex(f => { return f.EXECUTE_STEP_SC == UpStatus.EXECUTE_STEP_SC; }) > -1)
                            {
                                kv = editRFList.FindIndex(f => { return f.EXECUTE_STEP_SC == UpStatus.EXECUTE_STEP_SC; }) + 1;
                            }
                        }
                        editRFList.Insert(kv, newModel);
                        // The copied step becomes the anchor, so consecutive kept steps stay in
                        // their old relative order.
                        UpStatus = newModel;
                    }
                    //2、删除原来Detail
                    _crud.Delete<owner_rp_setting_list>(d => d.ORPS_GUID == ownerRPSettingDTO.ORPS_GUID);
                    //3、插入新的Detail
                    var newSeqNo = 10;
                    // All steps are renumbered in the merged order as 10, 20, 30 and so on, each
                    // with the header's WH_ID and a fresh GUID.
                    foreach (var item in editRFList)
                    {
                        item.WH_ID = ownerRPSettingDTO.WH_ID;
                        item.GUID = System.Guid.NewGuid().ToString("N");
                        item.SEQ_NO = newSeqNo;
                        AutoFillModelData(item);
                        CommonMethod.ConvertNULL(item);
                        _crud.Insert(item);
                        newSeqNo = newSeqNo + 10;
                    }
                }
                else if (currFlows != null && currFlows.Count > 0)
                {
                    // With no old steps, the submitted steps are inserted as given and keep their
                    // mapped SEQ_NO, without renumbering.
                    foreach (var item in currFlows)
                    {
                        var detailModel = WmsAutoMapper.Mapper.Map<OwnerRPSettingListEditDTO, owner_rp_setting_list>(item);
                        detailModel.WH_ID = ownerRPSettingDTO.WH_ID;
                        detailModel.GUID = System.Guid.NewGuid().ToString("N");
                        AutoFillModelData(detailModel);
                        CommonMethod.ConvertNULL(detailModel);
                        _crud.Insert(detailModel);
                    }
                }                
                //Filter
                _crud.Delete<owner_rp_setting_filter>(d => d.ORPS_GUID == ownerRPSettingDTO.ORPS_GUID);
                // Filters are replaced wholesale, as in SaveRpSetting.
                if (ownerRPSettingDTO.RpSettingFilter != null && ownerRPSettingDTO.RpSettingFilter.Count > 0)
                {
                    foreach (var fitem in ownerRPSettingDTO.RpSettingFilter)
                    {
                        var filterModel = WmsAutoMapper.Mapper.Map<OwnerRPSettingFilterEditDTO, owner_rp_setting_filter>(fitem);
                        AutoFillModelData(filterModel);
                        CommonMethod.ConvertNULL(filterModel);
                        _crud.Insert(filterModel);
                    }
                }
            }
            //Submit
            _unitofWork.Commit(true);
            // After the first commit, a newly resolved repository and unit of work read the saved
            // header and steps back to build the flow summary.
            _crud = _unity.Resolve<CrudRepositoryBase>();
            var unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            var baseModel = _crud.GetByID<owner_rp_setting>(ownerRPSettingDTO.ORPS_GUID);
            if (baseModel != null)
            {
                // Only active steps go into the summary: New, Closed and Cancelled are excluded,
                // and the rest are ordered by SEQ_NO.
                var listOwnerRPSSeting = _crud.GetByQuery<owner_rp_setting_list>(q => q.ORPS_GUID == ownerRPSettingDTO.ORPS_GUID
                     && q.EXECUTE_STEP_SC != ReceiptStep.New
                     && q.EXECUTE_STEP_SC != CommonStatus.Closed
                     && q.EXECUTE_STEP_SC != CommonStatus.Cancelled).OrderBy(o => o.SEQ_NO).ToList();
                //serialize 
                baseModel.RECEIPT_OPERATION_FLOW = JsonConvert.JsonSerializer(listOwnerRPSSeting.Select(s => new FlowJsonDTO() { STEP = s.EXECUTE_STEP_SC, STEP_NAME = s.EXECUTE_STEP_DESCR, SEQ_NO = s.SEQ_NO }).ToList(), false);
                // The header is stored with RECEIPT_OPERATION_FLOW as a JSON list of step code,
                // description and SEQ_NO, then saved by a second commit.
                _crud.Update(baseModel);
            }
            unitOfWork.Commit(true);

            CacheMethod.ClearCache<owner_rp_setting>(true);
            CacheMethod.ClearCache<owner_rp_setting_list>(true);
            CacheMethod.ClearCache<owner_rp_setting_filter>(true);

            // For the PUBLIC owner, the same DTO is saved into every warehouse through the
            // four-argument overload. Each save runs on its own scoped task with the captured user
            // and session ID.
            if (ownerRPSettingDTO.OWNER_ID == "PUBLIC")
            {
                var user = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                foreach (var item in GetWhList())
                {
                    ScopedTask.Run(taskUnity =>
                    {
                        return SaveOwnerRpFlow(ownerRPSettingDTO, item, user, userssid);
                    });
                }
            }
            // Returns true whenever execution gets this far; failures surface as exceptions, not
            // as false.
            return true;
        }

    }
}
