/*
 * Saves an owner's inbound operation flow. The flow has a setting header, an ordered step list,
 * filter conditions and user-defined navigation steps. SaveInvSettingUdf adds or edits a
 * user-defined step: it inserts a matching step row after a chosen existing step, shifts the later
 * sequence numbers, then rebuilds the header's INV_OPERATION_FLOW JSON. When the setting belongs
 * to owner "PUBLIC", the header, steps and filters are pushed to each warehouse from GetWhList by
 * calling SaveOwnerInvFlow through ScopedTask.Run. SaveOwnerInvFlow works inside a
 * warehouse-scoped container. There it upserts the header, merges the incoming steps with that
 * warehouse's user-defined steps, rewrites steps and filters, rebuilds the JSON, commits and
 * clears caches.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.ORM.Mapper;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Common.Utils;
using Quantum.Framework.Base;
using SCM.Contract.Common;
using SCM.Contract.WMS7.Common;
using SCM.Contract.WMS7.CommonInterface;
using SCM.Contract.WMS7.Enum;
using SCM.Contract.WMS7.Interface.OutBound;
using SCM.Contract.WMS7.Query;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;

using OwnerModel = SCM.WMS7.Model.Models.owner;

namespace SCM.WMS7.Service
{
    public partial class OwnerService
    {
        #region 物主进仓流程

        /// <summary>
        /// Writes one setting into the warehouse described by whModel and returns an empty string
        /// at the end. It takes the user and session id as arguments because it is called from
        /// inside ScopedTask.Run.
        /// </summary>
        string SaveOwnerInvFlow(OwnerInvSettingEditDTO ownerInvSettingDTO, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Sets the passed user and session as the logical login user before any repository
            // work in this call.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // The unit of work and repository are resolved from a child container built for
            // whModel, so they target that warehouse rather than the service's own _crud and
            // _unitofWork.
            using (var scopeforWh = UnityTool.GetCreateChildContainer(whModel))
            {
                var _unitofWork = scopeforWh.Resolve<UnitOfWork<scmwmsContext>>();
                var _crud = scopeforWh.Resolve<CrudRepositoryBase>();
                var lstdtl = ownerInvSettingDTO.InvSettingList;

                if (ownerInvSettingDTO != null)
                {
                    // 修改主订单信息
                    var ordermodel = _crud.GetByID<owner_inv_setting>(ownerInvSettingDTO.INV_PS_GUID);
                    // When the header already exists, the DTO is mapped onto the loaded entity;
                    // otherwise a new header is built from the DTO and inserted.
                    if (ordermodel != null)
                    {
                        WmsAutoMapper.Mapper.Map(ownerInvSettingDTO, ordermodel);
                        AutoFillModelData(ordermodel);

                        CommonMethod.ConvertNULL(ordermodel, true);
                    }
                    else
                    {
                        var ordermodel1 = WmsAutoMapper.Mapper.Map<OwnerInvSettingEditDTO, owner_inv_setting>(ownerInvSettingDTO);
                        AutoFillModelData(ordermodel1);

                        CommonMethod.ConvertNULL(ordermodel1, true);

                        _crud.Insert(ordermodel1);
                    }

                    //----获取所有状态
                    var InvOperationFlowState = _crud.GetByQuery<owner_inv_setting_list>(q => q.INV_PS_GUID == ownerInvSettingDTO.INV_PS_GUID).OrderBy(o => o.SEQ_NO).ToList();
                    //获取所有UDF状态
                    var InvOperationFlowStateUdf = _crud.GetByQuery<owner_inv_setting_udf>(q => q.INV_PS_GUID == ownerInvSettingDTO.INV_PS_GUID).ToList();
                    //重置状态的
                    var UpState = WmsAutoMapper.Mapper.Map<List<OwnerInvSettingListEditDTO>, List<owner_inv_setting_list>>(lstdtl);
                    // Existing steps trigger a merge. The incoming list stays the base order. An
                    // old step missing from it but having a matching user-defined row is kept,
                    // placed after the last step passed in old SEQ_NO order. Example: old A(10),
                    // U(20, user-defined), B(30) and incoming [A, B]. A sets the anchor, U goes in
                    // at index 1, B resets the anchor, giving [A, U, B].
                    if (InvOperationFlowState.Count > 0)
                    {
                        // Anchor for the next kept step; while still null, a kept step is inserted
                        // at index 0.
                        owner_inv_setting_list UpStatus = null;  //将要插入的位置
                        foreach (var item in InvOperationFlowState)
                        {
                            // Cancelled and Closed steps are never carried over from the old list;
                            // they survive only if the incoming list contains them.
                            if (item.EXECUTE_STEP_SC != OrderOptionStep.Cancelled && item.EXECUTE_STEP_SC != OrderOptionStep.Closed)
                            {
                                // A step present in both lists only moves the anchor; the incoming
                                // row is the one kept.
                                var kv = UpState.FirstOrDefault(f => f.EXECUTE_STEP_SC == item.EXECUTE_STEP_SC);  //查询状态相等的
                                if (kv != null)
                                {
                                    UpStatus = kv;
                                    continue;
                                }
                            }
                            else
                            {
                                continue;
                            }

                            // An old step is dropped unless some user-defined row has
                            // EXECUTE_STEP_CODE equal to its step code as text.
                            var kvudf = InvOperationFlowStateUdf.FirstOrDefault(f => f.EXECUTE_STEP_CODE == item.EXECUTE_STEP_SC.ToString());
                            if (kvudf == null)
                            {
                                continue;
                            }
                            {
                                // The kept step is mapped into a fresh instance before it is
                                // placed in UpState.
                                var nitem = CommonMethod.MapData<owner_inv_setting_list, owner_inv_setting_list>(item, new owner_inv_setting_list(), null, "");
                                var idx = 0;
                                if (UpStatus != null)
                                {
                                    // The lookup finds the first UpState row with the anchor's
                                    // step code; if none matches, idx stays 0.
                                    if (UpState.FindIndex(f => f.EXECUTE_STEP_SC == UpStatus.EXECUTE_STEP_SC) > -1)
                                        idx = UpState.FindIndex(f => f.EXECUTE_STEP_SC == UpStatus.EXECUTE_STEP_SC) + 1;
                                }
                                UpState.Insert(idx, nitem);

                                UpStatus = nitem;
                            }
                        }

                        //操作
                        _crud.Delete<owner_inv_setting_list>(d => d.INV_PS_GUID == ownerInvSettingDTO.INV_PS_GUID);

                        // The old rows were deleted just above. The merged list is reinserted with
                        // new GUIDs and SEQ_NO 10, 20, 30 in list order, so every merge restores
                        // gaps of 10.
                        int uSeqno = 10;
                        foreach (var item in UpState)
                        {
                            item.WH_ID = ownerInvSettingDTO.WH_ID;
                            item.GUID = Guid.NewGuid().ToString("N");
                            item.SEQ_NO = uSeqno;

                            AutoFillModelData(item);

                            CommonMethod.ConvertNULL(item, true);

                            _crud.Insert(item);
                            uSeqno = uSeqno + 10;

                        }
                    }
                    else
                    {
                        // With no existing steps, the incoming rows are inserted as mapped and
                        // keep their own SEQ_NO. Each still gets a new GUID and this WH_ID.
                        if (lstdtl != null && lstdtl.Count > 0)
                        {
                            foreach (var item in lstdtl)
                            {
                                var listmodel = WmsAutoMapper.Mapper.Map<OwnerInvSettingListEditDTO, owner_inv_setting_list>(item);

                                listmodel.WH_ID = ownerInvSettingDTO.WH_ID;

                                listmodel.GUID = Guid.NewGuid().ToString("N");
                                AutoFillModelData(listmodel);
                                CommonMethod.ConvertNULL(listmodel, true);
                                _crud.Insert(listmodel);

                            }
                        }
                    }

                    //删除筛选条件
                    _crud.Delete<owner_inv_setting_filter>(d => d.INV_PS_GUID == ownerInvSettingDTO.INV_PS_GUID);

                    // Filters are replaced wholesale: all rows were deleted above, then each
                    // incoming filter is inserted. A null or empty list leaves the setting with no
                    // filters.
                    if (ownerInvSettingDTO.InvSettingFilter != null && ownerInvSettingDTO.InvSettingFilter.Count > 0)
                    {
                        foreach (var filteritem in ownerInvSettingDTO.InvSettingFilter)
                        {
                            var InvSettingFilterModel = WmsAutoMapper.Mapper.Map<OwnerInvSettingFilterEditDTO, owner_inv_setting_filter>(filteritem);
                            AutoFillModelData(InvSettingFilterModel);

                            CommonMethod.ConvertNULL(InvSettingFilterModel, true);
                            _crud.Insert(InvSettingFilterModel);
                        }
                    }
                }

                // The header is reloaded and INV_OPERATION_FLOW is rebuilt as JSON of step, name
                // and SEQ_NO. It covers every step except New, Cancelled and Closed, ordered by
                // SEQ_NO.
                var tmpOrder = _crud.GetByID<owner_inv_setting>(ownerInvSettingDTO.INV_PS_GUID);
                if (tmpOrder != null)
                {
                    var tmpOrderst = _crud.GetByQuery<owner_inv_setting_list>(q => q.INV_PS_GUID == ownerInvSettingDTO.INV_PS_GUID && q.EXECUTE_STEP_SC != OrderOptionStep.New && q.EXECUTE_STEP_SC != OrderOptionStep.Cancelled && q.EXECUTE_STEP_SC != OrderOptionStep.Closed).OrderBy(o => o.SEQ_NO).ToList();
                    tmpOrder.INV_OPERATION_FLOW = JsonConvert.JsonSerializer(tmpOrderst.Select(s => new FlowJsonDTO() { STEP = s.EXECUTE_STEP_SC, STEP_NAME = s.EXECUTE_STEP_DESCR, SEQ_NO = s.SEQ_NO }).ToList(), false);
                    _crud.Update(tmpOrder);
                }

                // One commit covers header, steps, filters and JSON for this warehouse; the caches
                // of the three entity types are cleared only after it.
                _unitofWork.Commit();

                CacheMethod.ClearCache<owner_inv_setting>(true, whModel);
                CacheMethod.ClearCache<owner_inv_setting_list>(true, whModel);
                CacheMethod.ClearCache<owner_inv_setting_filter>(true, whModel);
                return string.Empty;
            }
        }
        #endregion

        #region 自定义导航

        /// <summary>
        /// Loads one user-defined step row by GUID as an edit DTO through _baseDataEx.
        /// </summary>
        public OwnerInvSettingUdfEditDTO GetOwnerInvSettingUdfById(string guid)
        {
            return _baseDataEx.GetEditModel<owner_inv_setting_udf, OwnerInvSettingUdfEditDTO>(guid);

        }

        /// <summary>
        /// Returns the user-defined step rows matching the search parameters, passing "PC" to
        /// _baseDataEx.
        /// </summary>
        public List<OwnerInvSettingUdfQueryDTO> GetOwnerInvSettingUdfQueryByParam(SearchParameters seachParameters)
        {
            var result = _baseDataEx.GetQueryModeList<owner_inv_setting_udf, OwnerInvSettingUdfQueryDTO>(seachParameters, "", null, "PC");

            return result;

        }

        /// <summary>
        /// 保存自定义导航设置
        /// </summary>
        /// <param name="invudfDto"></param>
        /// <returns></returns>
        public string SaveInvSettingUdf(OwnerInvSettingUdfEditDTO invudfDto)
        {
            // Gap of 10 used both to shift later steps and to place the new step after its anchor.
            int seqno = 10;
            string invpsguid = invudfDto.INV_PS_GUID;

            UserContext.GetLoginUser();
            UserContext.GetUserSessionID();
            CacheManager.GetCache();
            // The session warehouse supplies WH_ID for new rows; when it is null they get an empty
            // string.
            var wh = CommonHelper.GetWarehouseFromSession();

            // Existing user-defined rows of this setting, used only for the button-name clash
            // checks.
            var flowlist = _crud.GetByQuery<owner_inv_setting_udf>(q => q.INV_PS_GUID == invpsguid);

            var udfsettingModel = _crud.GetByID<owner_inv_setting_udf>(invudfDto.GUID);

            // An existing GUID means a plain edit: the DTO is mapped onto the row and updated,
            // with no name checks and no change to the step list.
            if (udfsettingModel != null)
            {
                WmsAutoMapper.Mapper.Map(invudfDto, udfsettingModel);
                AutoFillModelData(udfsettingModel);
                _crud.Update(udfsettingModel);
            }
            else
            {
                owner_inv_setting_udf flowudf = null;
                // BUTTON_NAME is checked first, and REV_BUTTON_NAME only if that finds no clash.
                // Either clash returns the TradePartner_000007 message without saving.
                if (!string.IsNullOrEmpty(invudfDto.BUTTON_NAME))
                {
                    flowudf = flowlist.FirstOrDefault(f => f.BUTTON_NAME == invudfDto.BUTTON_NAME);
                }
                if (flowudf == null && !string.IsNullOrEmpty(invudfDto.REV_BUTTON_NAME))
                {
                    flowudf = flowlist.FirstOrDefault(f => f.REV_BUTTON_NAME == invudfDto.REV_BUTTON_NAME);
                }
                if (flowudf != null)
                {
                    return C.R("TradePartner_000007");/* 该按钮名称(控件key，反操作控件key)已使用，请重新输入 */
                }
                var oflows = _crud.GetByQuery<owner_inv_setting_list>(q => q.INV_PS_GUID == invpsguid).ToList();
                // The new step code is the highest existing step code plus 10, raised to at least
                // 180. Example: highest 150 gives 160, raised to 180; highest 200 gives 210.
                invudfDto.EXECUTE_STEP_CODE = oflows.Max(m => m.EXECUTE_STEP_SC) + 10;
                if (invudfDto.EXECUTE_STEP_CODE < 180)
                {
                    invudfDto.EXECUTE_STEP_CODE = 180;
                }
                var checkflow = oflows.FirstOrDefault(f => f.EXECUTE_STEP_SC == invudfDto.EXECUTE_STEP_CODE);
                if (checkflow != null)
                {
                    return C.R("TradePartner_000008");/* 该流程状态已使用 */
                }
                // The step description must also be unused among this setting's steps, or the
                // message below is returned.
                checkflow = oflows.FirstOrDefault(f => f.EXECUTE_STEP_DESCR == invudfDto.EXECUTE_STEP_DESCR);
                if (checkflow != null)
                {
                    return "该流程名称已使用，请重新输入";
                }
                udfsettingModel = new owner_inv_setting_udf();
                WmsAutoMapper.Mapper.Map(invudfDto, udfsettingModel);
                udfsettingModel.GUID = Guid.NewGuid().ToString("N");
                udfsettingModel.INV_PS_GUID = invpsguid;
                udfsettingModel.WH_ID = wh != null ? wh.WH_GID : string.Empty;
                AutoFillModelData(udfsettingModel);
                // VISIBLE_FIELD, read as an integer step code, names the existing step that the
                // new step follows.
                var currOwnerFlowInfo = oflows.FirstOrDefault(f => f.EXECUTE_STEP_SC == Convert.ToInt32(invudfDto.VISIBLE_FIELD));
                // Example: steps at SEQ_NO 10, 20, 30 with the anchor at 20. The step at 30 moves
                // to 40 and the new step takes 30. Only rows above the anchor move, and the shift
                // relies on sequence numbers 10 apart.
                if (currOwnerFlowInfo != null)
                {
                    var seqno1 = currOwnerFlowInfo.SEQ_NO;
                    //往后面的状态都依次+10
                    foreach (var oitem in oflows.Where(f => f.SEQ_NO > seqno1).ToList())
                    {
                        oitem.SEQ_NO = oitem.SEQ_NO + seqno;
                        _crud.Update(oitem);
                    }
                    var ownerflow = new owner_inv_setting_list();
                    // The step row and the UDF row carry the same code; that match is what lets
                    // the merge in SaveOwnerInvFlow keep this step.
                    ownerflow.EXECUTE_STEP_SC = int.Parse(udfsettingModel.EXECUTE_STEP_CODE);
                    ownerflow.EXECUTE_STEP_DESCR = udfsettingModel.EXECUTE_STEP_DESCR;
                    ownerflow.GUID = Guid.NewGuid().ToString("N");
                    ownerflow.INV_PS_GUID = invpsguid;
                    ownerflow.SEQ_NO = seqno1 + seqno;
                    ownerflow.WH_ID = wh != null ? wh.WH_GID : string.Empty;
                    AutoFillModelData(ownerflow);
                    _crud.Insert(ownerflow);
                    _crud.Insert(udfsettingModel);
                }
                else
                {
                    // Without a matching anchor step, nothing is inserted or shifted and this
                    // message is returned before any commit.
                    return C.R("TradePartner_000010");/* 
                                                         * 增加的状态需要插入在流程设置已勾选要拍照的状态后面，操作步骤:
                                                         * 1、先勾选要增加的状态在哪步操作后拍照保存；
                                                         * 2、后保存按钮将自定义按钮状态在指定的操作后插入*/
                }
            }

            // The first commit stores the edit, or the new step with its shifted neighbours and
            // UDF row. The JSON flow is then rebuilt from those rows and saved by a second commit.
            _unitofWork.Commit();

            var invOwner = _crud.GetByID<owner_inv_setting>(invpsguid);
            if (invOwner != null)
            {
                // Unlike SaveOwnerInvFlow, the excluded steps here are matched against
                // CommonStatus values.
                var flows = _crud.GetByQuery<owner_inv_setting_list>(q => q.INV_PS_GUID == invpsguid && q.EXECUTE_STEP_SC != CommonStatus.New && q.EXECUTE_STEP_SC != CommonStatus.Cancelled && q.EXECUTE_STEP_SC != CommonStatus.Closed).OrderBy(o => o.SEQ_NO).ToList();
                invOwner.INV_OPERATION_FLOW = JsonConvert.JsonSerializer(flows.Select(s => new FlowJsonDTO() { STEP = s.EXECUTE_STEP_SC, STEP_NAME = s.EXECUTE_STEP_DESCR, SEQ_NO = s.SEQ_NO }).ToList(), false);
                _crud.Update(invOwner);
            }

            _unitofWork.Commit();
            // Only a setting whose OWNER_ID is "PUBLIC" is copied to other warehouses; a missing
            // header skips this.
            if (invOwner?.OWNER_ID == "PUBLIC")
            {
                // User and session id are read here, before the tasks start, and handed to each
                // SaveOwnerInvFlow call.
                var user = UserContext.GetLoginUser();
                string userssid = UserContext.GetUserSessionID();
                // The full step list, including New, Cancelled and Closed rows, and all filters
                // are loaded once and shared by every warehouse task.
                var settingLists = _crud.GetByQuery<owner_inv_setting_list>(q => q.INV_PS_GUID == invpsguid).OrderBy(o => o.SEQ_NO).ToList();
                var settingFilters = _crud.GetByQuery<owner_inv_setting_filter>(q => q.INV_PS_GUID == invpsguid).ToList();
                foreach (var whitem in GetWhList())
                {
                    // One ScopedTask.Run per warehouse. The string returned by SaveOwnerInvFlow is
                    // not inspected here, so this method returns an empty string either way.
                    ScopedTask.Run(scopelist =>
                   {
                       // The DTO carries the setting with its steps and filters, plus the warehouse's
                       // WH_ID and OWNER_ID.
                       var ownerInvSettingDTO = CommonMethod.MapData<owner_inv_setting, OwnerInvSettingEditDTO>(invOwner, new OwnerInvSettingEditDTO(), null, "");
                       ownerInvSettingDTO.INV_PS_GUID = invpsguid;
                       ownerInvSettingDTO.InvSettingList = settingLists.Select(s => CommonMethod.MapData<owner_inv_setting_list, OwnerInvSettingListEditDTO>(s, new OwnerInvSettingListEditDTO(), null, "")).ToList();
                       ownerInvSettingDTO.InvSettingFilter = settingFilters.Select(s => CommonMethod.MapData<owner_inv_setting_filter, OwnerInvSettingFilterEditDTO>(s, new OwnerInvSettingFilterEditDTO(), null, "")).ToList();
                       ownerInvSettingDTO.WH_ID = whitem.WH_ID;
                       ownerInvSettingDTO.OWNER_ID = invOwner.OWNER_ID;

                       // In each warehouse the merge keeps that warehouse's own user-defined steps
                       // that are missing from this list.
                       return SaveOwnerInvFlow(ownerInvSettingDTO, whitem, user, userssid);
                   });
                }
            }
            // An empty string means success; each rejection above returns a message instead.
            return string.Empty;
        }



        #endregion

    }
}
