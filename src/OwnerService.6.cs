/*
 * Saves owner operation settings: a header row, its ordered step rows and its filter rows. The
 * header is looked up by OOPS_GUID and inserted when absent, while child rows are replaced by
 * deleting every row for that key and inserting again. SaveOpSetting handles a batch and collects
 * per-item failures, while SaveOwnerOpFlow saves one setting, keeps some old steps, renumbers them
 * and then writes a JSON flow summary onto the header in a second unit of work. Both clear the
 * three setting caches afterwards and, for owner "PUBLIC", start one background save per warehouse
 * from GetWhList with the caller's login user and session id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.WMS7.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.CacheEx;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service
{
    public partial class OwnerService : BaseService, IOwnerService
    {


        /// <summary>
        /// Returns one entry per failed item, each a two-element list of the item and the exception
        /// message; an empty list means every item committed. A failure does not stop the loop, so
        /// later items are still saved.
        /// </summary>
        public List<object> SaveOpSetting(List<OwnerOPSettingEditDTO> objectList)
        {
            var errorList = new List<object>();
            for (var index = 0; index < objectList.Count; index++)
            {
                var item = objectList[index];
                try
                {
                    // The lookup decides insert versus update; on update the values are only
                    // mapped onto the loaded entity, with no Update call here, so saving them
                    // rests on the commit below.
                    var ownerOpSetting = _crud.GetByID<owner_op_setting>(item.OOPS_GUID);
                    if (ownerOpSetting == null)
                    {
                        ownerOpSetting = WmsAutoMapper.Mapper.Map<OwnerOPSettingEditDTO, owner_op_setting>(item);
                        AutoFillModelData(ownerOpSetting);
                        Common.CommonMethod.ConvertNULL(ownerOpSetting);
                        _crud.Insert(ownerOpSetting);
                    }
                    else
                    {
                        WmsAutoMapper.Mapper.Map(item, ownerOpSetting);
                        AutoFillModelData(ownerOpSetting);
                        Common.CommonMethod.ConvertNULL(ownerOpSetting);
                    }
                    // Step rows are replaced wholesale, so an item whose OpSettingList is null or
                    // empty ends with no step rows at all.
                    _crud.Delete<owner_op_setting_list>(d => d.OOPS_GUID == item.OOPS_GUID);
                    if (item.OpSettingList != null && item.OpSettingList.Count > 0)
                    {
                        foreach (var info in item.OpSettingList)
                        {
                            var ownerOpSettingList = WmsAutoMapper.Mapper.Map<OwnerOPSettingListEditDTO, owner_op_setting_list>(info);
                            // Each step row takes WH_ID from the header as mapped and a fresh GUID
                            // in "N" format, which is 32 hex digits with no hyphens.
                            ownerOpSettingList.WH_ID = ownerOpSetting.WH_ID;
                            ownerOpSettingList.GUID = Guid.NewGuid().ToString("N");
                            AutoFillModelData(ownerOpSettingList);
                            Common.CommonMethod.ConvertNULL(ownerOpSettingList);
                            _crud.Insert(ownerOpSettingList);
                        }
                    }

                    // Filter rows are replaced the same way, but keep whatever WH_ID and GUID the
                    // mapping gives them.
                    _crud.Delete<owner_op_setting_filter>(d => d.OOPS_GUID == item.OOPS_GUID);
                    if (item.OpSettingFilter != null && item.OpSettingFilter.Count > 0)
                    {
                        foreach (var filter in item.OpSettingFilter)
                        {
                            var ownerOpSettingList = WmsAutoMapper.Mapper.Map<OwnerOPSettingFilterEditDTO, owner_op_setting_filter>(filter);
                            AutoFillModelData(ownerOpSettingList);
                            Common.CommonMethod.ConvertNULL(ownerOpSettingList);
                            _crud.Insert(ownerOpSettingList);
                        }
                    }

                    // Commits once per item, so items before a failing one stay saved; anything
                    // thrown from lookup to commit lands in the catch below.
                    _unitofWork.Commit();
                }
                catch (Exception ex)
                {
                    errorList.Add(new List<object>() { item, ex.Message });
                }
            }
            //要对操作设置主表进行缓存
            Common.CacheMethod.ClearCache<owner_op_setting>();
            // Caches are cleared once after the whole batch, even when every item failed.
            Common.CacheMethod.ClearCache<owner_op_setting_list>();
            Common.CacheMethod.ClearCache<owner_op_setting_filter>();
            // A single "PUBLIC" item is enough to send the whole objectList, not only that item,
            // to every warehouse; user and session are read here, on the calling thread, before
            // the tasks start.
            if (objectList.FirstOrDefault(f => f.OWNER_ID == "PUBLIC") != null)
            {
                var user = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                foreach (var item in GetWhList())
                {
                    // The task result is not used, so errors from warehouse saves never reach
                    // errorList.
                    ScopedTask.Run<List<object>>(
                        taskUnity =>
                        {
                            return SaveOpSetting(objectList, item, user, userssid);
                        });
                }
            }
            return errorList;
        }

        public bool SaveOwnerOpFlow(OwnerOPSettingEditDTO ownerOPSettingDTO)
        {
            var items = ownerOPSettingDTO.OpSettingList;
            if (ownerOPSettingDTO != null)
            {
                var ownerOpSetting = _crud.GetByID<owner_op_setting>(ownerOPSettingDTO.OOPS_GUID);
                if (ownerOpSetting != null)
                {
                    WmsAutoMapper.Mapper.Map(ownerOPSettingDTO, ownerOpSetting);
                    AutoFillModelData(ownerOpSetting);
                    Common.CommonMethod.ConvertNULL(ownerOpSetting);
                }
                else
                {
                    ownerOpSetting = WmsAutoMapper.Mapper.Map<OwnerOPSettingEditDTO, owner_op_setting>(ownerOPSettingDTO);
                    AutoFillModelData(ownerOpSetting);
                    Common.CommonMethod.ConvertNULL(ownerOpSetting);
                    _crud.Insert(ownerOpSetting);
                }
                // Existing steps are read in SEQ_NO order together with the UDF rows; both are
                // used to decide which old steps survive the save.
                var ownerOpSettingLists = _crud.GetByQuery<owner_op_setting_list>(q => q.OOPS_GUID == ownerOPSettingDTO.OOPS_GUID).OrderBy(o => o.SEQ_NO).ToList();
                var ownerOpSettingUdfs = _crud.GetByQuery<owner_op_setting_udf>(q => q.OOPS_GUID == ownerOPSettingDTO.OOPS_GUID).ToList();
                var ownerOpSettingListNew = WmsAutoMapper.Mapper.Map<List<OwnerOPSettingListEditDTO>, List<owner_op_setting_list>>(items);
                // Merge: walk old steps in order, skipping Cancelled and Closed. A step also in
                // the new list becomes the anchor; one missing from it but having a UDF row is
                // copied in right after the anchor, or at the front if there is no anchor yet.
                // Other old steps are dropped. Example: old [A, X, B], new [A, B], X has a UDF
                // row: A is the anchor, X goes in at index 1 giving [A, X, B], and X becomes the
                // anchor.
                if (ownerOpSettingLists.Count > 0)
                {
                    owner_op_setting_list UpStatus = null;
                    foreach (var lObj in ownerOpSettingLists)
                    {
                        if (lObj.EXECUTE_STEP_SC != OrderOptionStep.Cancelled && lObj.EXECUTE_STEP_SC != OrderOptionStep.Closed)
                        {
                            var newSettingList = ownerOpSettingListNew.FirstOrDefault(f => f.EXECUTE_STEP_SC == lObj.EXECUTE_STEP_SC);
                            if (newSettingList != null)
                            {
                                UpStatus = newSettingList;
                            }
                            else
                            {
                                // UDF rows are matched on the string form of the step value.
                                var ownerSettingUdf = ownerOpSettingUdfs.FirstOrDefault(f => f.EXECUTE_STEP_CODE == lObj.EXECUTE_STEP_SC.ToString());
                                if (ownerSettingUdf != null)
                                {
                                    var itorderOpFlow = Common.CommonMethod.MapData(lObj, new owner_op_setting_list());
                                    var UpStatusIndex = 0;
                                    if (UpStatus != null)
                                    {
                                        if (ownerOpSettingListNew.FindIndex(f => f.EXECUTE_STEP_SC == UpStatus.EXECUTE_STEP_SC) > -1)
                                        {
                                            UpStatusIndex = ownerOpSettingListNew.FindIndex(f => f.EXECUTE_STEP_SC == UpStatus.EXECUTE_STEP_SC) + 1;
                                        }
                                    }
                                    ownerOpSettingListNew.Insert(UpStatusIndex, itorderOpFlow);
                                    UpStatus = itorderOpFlow;
                                }
                            }
                        }
                    }
                    // All old rows are deleted and the merged list is reinserted with SEQ_NO 10,
                    // 20, 30 and so on, so [A, X, B] gets 10, 20, 30. Each row also takes WH_ID
                    // from the DTO and a new GUID.
                    _crud.Delete<owner_op_setting_list>(d => d.OOPS_GUID == ownerOPSettingDTO.OOPS_GUID);
                    var seqno = 10;
                    foreach (var info in ownerOpSettingListNew)
                    {
                        info.WH_ID = ownerOPSettingDTO.WH_ID;
                        info.GUID = Guid.NewGuid().ToString("N");
                        info.SEQ_NO = seqno;
                        AutoFillModelData(info);
                        Common.CommonMethod.ConvertNULL(info);
                        _crud.Insert(info);
                        seqno += 10;
                    }
                }
                else
                {
                    // With no old steps the new ones are inserted as mapped, keeping their given
                    // SEQ_NO rather than being renumbered.
                    if (items != null && items.Count > 0)
                    {
                        foreach (var info in items)
                        {
                            var ownerOpSettingList = WmsAutoMapper.Mapper.Map<OwnerOPSettingListEditDTO, owner_op_setting_list>(info);
                            ownerOpSettingList.WH_ID = ownerOPSettingDTO.WH_ID;
                            ownerOpSettingList.GUID = Guid.NewGuid().ToString("N");
                            AutoFillModelData(ownerOpSettingList);
                            Common.CommonMethod.ConvertNULL(ownerOpSettingList);
                            _crud.Insert(ownerOpSettingList);
                        }
                    }
                }

                // Filters are replaced on both branches, same as in SaveOpSetting.
                _crud.Delete<owner_op_setting_filter>(d => d.OOPS_GUID == ownerOPSettingDTO.OOPS_GUID);
                if (ownerOPSettingDTO.OpSettingFilter != null && ownerOPSettingDTO.OpSettingFilter.Count > 0)
                {
                    foreach (var filter in ownerOPSettingDTO.OpSettingFilter)
                    {
                        var ownerOpSettingList = WmsAutoMapper.Mapper.Map<OwnerOPSettingFilterEditDTO, owner_op_setting_filter>(filter);
                        AutoFillModelData(ownerOpSettingList);
                        Common.CommonMethod.ConvertNULL(ownerOpSettingList);
                        _crud.Insert(ownerOpSettingList);
                    }
                }
            }

            _unitofWork.Commit();

            // Assigns fresh instances to the _unity and _crud fields, so any later use of _crud in
            // this object uses the new repository; the reads below see the rows just committed.
            _unity = UnityTool.GetUnityContainer();
            _crud = _unity.Resolve<CrudRepositoryBase>();
            var unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            var os = _crud.GetByID<owner_op_setting>(ownerOPSettingDTO.OOPS_GUID);
            if (os != null)
            {
                // The summary leaves out New, Cancelled and Closed steps and is stored on
                // ORDER_OPERATION_FLOW as STEP, STEP_NAME and SEQ_NO, in SEQ_NO order.
                var ownerOpSettingList = _crud.GetByQuery<owner_op_setting_list>(q => q.OOPS_GUID == ownerOPSettingDTO.OOPS_GUID && q.EXECUTE_STEP_SC != OrderOptionStep.New && q.EXECUTE_STEP_SC != OrderOptionStep.Cancelled && q.EXECUTE_STEP_SC != OrderOptionStep.Closed).OrderBy(o => o.SEQ_NO).ToList();
                os.ORDER_OPERATION_FLOW = JsonConvert.JsonSerializer(ownerOpSettingList.Select(s => new FlowJsonDTO()
                {
                    STEP = s.EXECUTE_STEP_SC,
                    STEP_NAME = s.EXECUTE_STEP_DESCR,
                    SEQ_NO = s.SEQ_NO
                }).ToList(), false);
                _crud.Update(os);
            }
            // Commits the newly resolved unit of work, not _unitofWork.
            unitOfWork.Commit();

            //要对货主操作计划进行缓存
            Common.CacheMethod.ClearCache<owner_op_setting>();
            Common.CacheMethod.ClearCache<owner_op_setting_list>();
            Common.CacheMethod.ClearCache<owner_op_setting_filter>();
            // Only this DTO's owner id is checked; the same DTO is passed to each warehouse save,
            // with its result unused.
            if (ownerOPSettingDTO.OWNER_ID == "PUBLIC")
            {
                var user = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                foreach (var item in GetWhList())
                {
                    ScopedTask.Run<bool>(
                        taskUnity =>
                        {
                            return SaveOwnerOpFlow(ownerOPSettingDTO, item, user, userssid);
                        });
                }
            }
            // Always returns true; exceptions are not caught here and reach the caller.
            return true;
        }
    }
}
