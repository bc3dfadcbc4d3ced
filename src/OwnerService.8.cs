/*
 * Saves per-owner inventory confirmation settings. Each setting is a header row in
 * owner_inv_setting plus step rows in owner_inv_setting_list and filter rows in
 * owner_inv_setting_filter, all keyed by INV_PS_GUID. Both methods upsert the header, replace the
 * child rows by deleting every row for the GUID and inserting the submitted ones, store the
 * ordered step flow as JSON in INV_OPERATION_FLOW, commit through _unitofWork and clear the cache
 * for the three tables. SaveInvSetting handles a batch and collects errors per item, while
 * SaveOwnerInvFlow saves one setting and keeps user-defined steps from the stored flow. For the
 * PUBLIC owner, both also start one background save per warehouse from GetWhList.
 */
using System;
using System.Collections.Generic;
using System.Linq;

// 自定义引用
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.DTO;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.ConfigCenter;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Helper;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.JwtExtend;
using Quantum.FrameWorkCore.Assert;


using SCM.WMS7.DTO.Query;        // 查询DTO
using SCM.WMS7.DTO.Edit;         // 编辑DTO

using SCM.WMS7.Service.IService; // Service接口
using SCM.WMS7.Model.Models;     // Model实体

using Dapper;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.CommonModels;
using SCM.Contract.Common.Common;
using SCM.CloudContract.Service.IService;
using SCM.Configration.DTO.Edit;
using Microsoft.Extensions.DependencyInjection;
using SCM.WMS7.DTO.Enum;
using Quantum.Framework;

using SCM.WMS7.Service.Common.Extensions;
using System.Net.Http;
using System.Net.Http.Headers;
using SCM.Message.DTO;
using SCM.WMS7.DTO;
using SCM.Contract.WMS7.Common;
using System.Dynamic;

namespace SCM.WMS7.Service
{
    public partial class OwnerService : BaseService, IOwnerService
    {
        /// <summary>
        ///  保存库存确认设定
        /// </summary>
        /// <param name="objectList">保存数据</param>
        /// <returns></returns>
        public List<object> SaveInvSetting(List<OwnerInvSettingEditDTO> objectList)
        {
            // Each entry added here is a two-element list holding the failing DTO and its
            // exception message, so an empty result means every item was saved.
            List<object> errorMessage = new List<object>() { };
            for (int i = 0; i < objectList.Count; i++)
            {

                //单据选项
                OwnerInvSettingEditDTO item = objectList[i];
                // Each item is committed on its own at the end of this block, so an exception for
                // one item is recorded and the loop goes on to the next. The flow JSON is built
                // from InvSettingList sorted by SEQ_NO, with EXECUTE_STEP_SC converted to an int
                // for STEP, and no step is filtered out.
                try
                {
                    //ToList后再转换避免排序丢失
                    item.INV_OPERATION_FLOW = (item.InvSettingList.OrderBy(o => o.SEQ_NO).Select(s => new FlowJsonDTO { STEP = Convert.ToInt32(s.EXECUTE_STEP_SC), STEP_NAME = s.EXECUTE_STEP_DESCR, SEQ_NO = s.SEQ_NO }).ToList()).JsonSerializer(false);

                    owner_inv_setting ownerInvSetting = _crud.GetByID<owner_inv_setting>(item.INV_PS_GUID);


                    // A missing header is mapped from the DTO and inserted, while an existing one
                    // has the DTO values copied onto it.
                    if (ownerInvSetting == null)
                    {
                        ownerInvSetting = WmsAutoMapper.Mapper.Map<OwnerInvSettingEditDTO, owner_inv_setting>(item);
                        // AutoFillModelData and ConvertNULL run after mapping, so the DTO values
                        // cannot overwrite what they set.
                        AutoFillModelData(ownerInvSetting);
                        ownerInvSetting.ConvertNULL();
                        _crud.Insert(ownerInvSetting);

                    }
                    else
                    {
                        WmsAutoMapper.Mapper.Map(item, ownerInvSetting);
                        AutoFillModelData(ownerInvSetting);
                        ownerInvSetting.ConvertNULL();
                    }

                    // Step rows are replaced, not merged, so an empty or null InvSettingList
                    // leaves the setting with no steps.
                    _crud.Delete<owner_inv_setting_list>(d => d.INV_PS_GUID == item.INV_PS_GUID);
                    if (item.InvSettingList != null && item.InvSettingList.Count > 0)
                    {
                        foreach (OwnerInvSettingListEditDTO editDetailDTO in item.InvSettingList)
                        {
                            owner_inv_setting_list detailModel = WmsAutoMapper.Mapper.Map<OwnerInvSettingListEditDTO, owner_inv_setting_list>(editDetailDTO);
                            // Each step row takes WH_ID from the header and a fresh 32-character
                            // hex GUID, so any GUID in the DTO is discarded.
                            detailModel.WH_ID = ownerInvSetting.WH_ID;
                            detailModel.GUID = Guid.NewGuid().ToString("N");
                            AutoFillModelData(detailModel);
                            detailModel.ConvertNULL();
                            _crud.Insert(detailModel);
                        }
                    }
                    // Filter rows are replaced the same way, but they are inserted as mapped,
                    // without the WH_ID or GUID assignment used for step rows.
                    _crud.Delete<owner_inv_setting_filter>(d => d.INV_PS_GUID == item.INV_PS_GUID);
                    if (item.InvSettingFilter != null && item.InvSettingFilter.Count > 0)
                    {
                        foreach (var editDetailDTO in item.InvSettingFilter)
                        {
                            owner_inv_setting_filter detailModel = WmsAutoMapper.Mapper.Map<OwnerInvSettingFilterEditDTO, owner_inv_setting_filter>(editDetailDTO);
                            AutoFillModelData(detailModel);
                            detailModel.ConvertNULL();
                            _crud.Insert(detailModel);
                        }
                    }

                    _unitofWork.Commit();
                }
                catch (Exception ex)
                {
                    errorMessage.Add(new List<object>() { item, ex.Message });
                }
            }
            // The caches are cleared once after the loop, even if some or all items failed.
            CacheMethod.ClearCache<owner_inv_setting>();
            CacheMethod.ClearCache<owner_inv_setting_list>();
            CacheMethod.ClearCache<owner_inv_setting_filter>();

            //处理PUBLIC的配置
            if (objectList.FirstOrDefault(f => f.OWNER_ID == "PUBLIC") != null)
            {
                // User and session are read here on the calling thread and passed to each task. A
                // single PUBLIC item is enough to send the whole objectList, including non-PUBLIC
                // items, to every warehouse.
                var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                var userssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();

                //异步处理多个库
                foreach (var whitem in GetWhList())
                {
                    // The task result is not awaited or inspected, so errorMessage reports only
                    // the saves made above.
                    ScopedTask.Run<List<object>>((IWmsWorkContext taskUnity) =>
                    {
                        return SaveInvSetting(objectList, whitem, user, userssid);
                    });
                }
            }

            return errorMessage;
        }

        /// <summary>
        /// 保存物权操作流程
        /// </summary>
        /// <param name="ownerInvSettingDTO">物权操作流程</param>
        /// <returns></returns>
        public string SaveOwnerInvFlow(OwnerInvSettingEditDTO ownerInvSettingDTO)
        {

            List<OwnerInvSettingListEditDTO> list = ownerInvSettingDTO.InvSettingList;

            if (ownerInvSettingDTO != null)
            {
                //处理 表 owner_inv_setting
                owner_inv_setting ownerInvSetting = _crud.GetByID<owner_inv_setting>(ownerInvSettingDTO.INV_PS_GUID);
                // This is the same header upsert as in SaveInvSetting.
                if (ownerInvSetting != null)
                {
                    WmsAutoMapper.Mapper.Map(ownerInvSettingDTO, ownerInvSetting);
                    AutoFillModelData(ownerInvSetting);
                    ownerInvSetting.ConvertNULL();
                }
                else
                {
                    ownerInvSetting = WmsAutoMapper.Mapper.Map<OwnerInvSettingEditDTO, owner_inv_setting>(ownerInvSettingDTO);
                    AutoFillModelData(ownerInvSetting);
                    ownerInvSetting.ConvertNULL();
                    _crud.Insert(ownerInvSetting);
                }

                //处理 表 owner_inv_setting_list
                List<owner_inv_setting_list> oldconfig = _crud.GetByQuery<owner_inv_setting_list>(q => q.INV_PS_GUID == ownerInvSettingDTO.INV_PS_GUID).OrderBy(o => o.SEQ_NO).ToList();
                // The walk below depends on the stored steps arriving in SEQ_NO order.
                List<owner_inv_setting_udf> udfCFG = _crud.GetByQuery<owner_inv_setting_udf>(q => q.INV_PS_GUID == ownerInvSettingDTO.INV_PS_GUID).ToList();

                List<owner_inv_setting_list> newconfig = WmsAutoMapper.Mapper.Map<List<OwnerInvSettingListEditDTO>, List<owner_inv_setting_list>>(list);

                // Stored user-defined steps that are missing from the submission are kept. While
                // walking the old steps, each one also present in newconfig becomes the anchor.
                // Any other step whose code matches an owner_inv_setting_udf row is copied in
                // right after the anchor, or at the front if there is no anchor yet, and then
                // becomes the anchor itself. For example, old A,U1,B,U2 with new A,C,B gives
                // A,U1,C,B,U2. Stored non-UDF steps absent from the submission are dropped, and
                // stored Cancelled or Closed steps are skipped.
                if (oldconfig.Count > 0)
                {
                    owner_inv_setting_list UpStatus = null;

                    foreach (owner_inv_setting_list item in oldconfig)
                    {
                        if ((item.EXECUTE_STEP_SC != OrderOptionStep.Cancelled && item.EXECUTE_STEP_SC != OrderOptionStep.Closed))
                        {
                            //设定操作配置
                            owner_inv_setting_list copyItem = newconfig.FirstOrDefault(f => f.EXECUTE_STEP_SC == item.EXECUTE_STEP_SC);
                            if (copyItem != null)
                            {
                                UpStatus = copyItem;
                            }
                            else if (udfCFG.FirstOrDefault(f => f.EXECUTE_STEP_CODE == item.EXECUTE_STEP_SC.ToString()) != null)//UDF操作
                            {
                                // The old row is copied into a new object, and its GUID and WH_ID
                                // are replaced when newconfig is saved.
                                owner_inv_setting_list itemRow = item.MapData<owner_inv_setting_list>(new owner_inv_setting_list(), null, "", false, false, true);
                                int index = 0;
                                if (UpStatus != null)
                                {
                                    // If the anchor's step is not found in newconfig, index stays
                                    // 0 and the copy goes to the front.
                                    if (newconfig.FindIndex(f => f.EXECUTE_STEP_SC == UpStatus.EXECUTE_STEP_SC) > -1)
                                    {
                                        index = newconfig.FindIndex(f => f.EXECUTE_STEP_SC == UpStatus.EXECUTE_STEP_SC) + 1;
                                    }

                                }
                                newconfig.Insert(index, itemRow);

                                UpStatus = itemRow;

                            }
                        }
                    }

                    // The stored rows are deleted only after the walk has used them.
                    _crud.Delete<owner_inv_setting_list>(d => d.INV_PS_GUID == ownerInvSettingDTO.INV_PS_GUID);
                    // SEQ_NO is renumbered in steps of 10 in list order, so the spliced rows get
                    // real positions. The example above ends as A=10, U1=20, C=30, B=40, U2=50.
                    int seqno = 10;
                    foreach (owner_inv_setting_list editDetailDTO in newconfig)
                    {
                        editDetailDTO.WH_ID = ownerInvSettingDTO.WH_ID;
                        editDetailDTO.GUID = Guid.NewGuid().ToString("N");
                        //修正序列从新排序
                        editDetailDTO.SEQ_NO = seqno;
                        AutoFillModelData(editDetailDTO);
                        editDetailDTO.ConvertNULL();
                        _crud.Insert(editDetailDTO);
                        seqno += 10;
                    }
                }
                else if (list != null && list.Count > 0)
                {
                    // With no stored steps there is nothing to merge, and the submitted rows keep
                    // their own SEQ_NO values instead of being renumbered.
                    foreach (OwnerInvSettingListEditDTO editDetailDTO in list)
                    {
                        owner_inv_setting_list detailModel = WmsAutoMapper.Mapper.Map<OwnerInvSettingListEditDTO, owner_inv_setting_list>(editDetailDTO);
                        detailModel.WH_ID = ownerInvSettingDTO.WH_ID;
                        detailModel.GUID = Guid.NewGuid().ToString("N");
                        AutoFillModelData(detailModel);
                        detailModel.ConvertNULL();
                        _crud.Insert(detailModel);
                    }
                }

                //处理 表 owner_inv_setting_filter
                //先把旧数据删除添加新数据
                _crud.Delete<owner_inv_setting_filter>(d => d.INV_PS_GUID == ownerInvSettingDTO.INV_PS_GUID);
                if (ownerInvSettingDTO.InvSettingFilter != null && ownerInvSettingDTO.InvSettingFilter.Count > 0)
                {
                    foreach (var editDetailDTO in ownerInvSettingDTO.InvSettingFilter)
                    {
                        owner_inv_setting_filter detailModel = WmsAutoMapper.Mapper.Map<OwnerInvSettingFilterEditDTO, owner_inv_setting_filter>(editDetailDTO);
                        AutoFillModelData(detailModel);
                        detailModel.ConvertNULL();
                        _crud.Insert(detailModel);
                    }
                }
            }

            //更新INV_OPERATION_FLOW单据内容清单
            owner_inv_setting flowSetting = _crud.GetByID<owner_inv_setting>(ownerInvSettingDTO.INV_PS_GUID);
            if (flowSetting != null)
            {
                // Here the flow JSON is rebuilt from the step rows stored for the GUID rather than
                // from the DTO. It is ordered by SEQ_NO and leaves out New, Cancelled and Closed
                // steps.
                List<owner_inv_setting_list> FlowList = _crud.GetByQuery<owner_inv_setting_list>(q => q.INV_PS_GUID == ownerInvSettingDTO.INV_PS_GUID
                                                            && q.EXECUTE_STEP_SC != OrderOptionStep.New && q.EXECUTE_STEP_SC != OrderOptionStep.Cancelled && q.EXECUTE_STEP_SC != OrderOptionStep.Closed).OrderBy(o => o.SEQ_NO).ToList();
                flowSetting.INV_OPERATION_FLOW = (FlowList.Select(s => new FlowJsonDTO { STEP = s.EXECUTE_STEP_SC, STEP_NAME = s.EXECUTE_STEP_DESCR, SEQ_NO = s.SEQ_NO }).ToList()).JsonSerializer(false);
                _crud.Update(flowSetting);
            }

            // One commit covers the header, steps, filters and flow. With no try/catch, an
            // exception propagates to the caller.
            _unitofWork.Commit();

            CacheMethod.ClearCache<owner_inv_setting>();
            CacheMethod.ClearCache<owner_inv_setting_list>();
            CacheMethod.ClearCache<owner_inv_setting_filter>();

            //处理PUBLIC的配置
            if (ownerInvSettingDTO.OWNER_ID == "PUBLIC")
            {
                //异步保存
                var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                // The per-warehouse saves start only after the local commit and the cache clears,
                // and their results are discarded.
                var userssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();

                //异步处理多个库
                foreach (var whitem in GetWhList())
                {
                    var executeRes = ScopedTask.Run<string>((IWmsWorkContext taskUnity) =>
                    {
                        return SaveOwnerInvFlow(ownerInvSettingDTO, whitem, user, userssid);
                    });
                }
            }

            // The empty string is returned no matter how the background saves turn out.
            return string.Empty;
        }

    }
}
