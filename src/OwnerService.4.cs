/*
 * Saves an owner's receipt-process settings: a master owner_rp_setting row, its ordered
 * owner_rp_setting_list steps, its filters and its user-defined step buttons. SaveOwnerRpFlow
 * upserts the master and rebuilds the step list, keeping custom steps that the incoming list
 * leaves out. It then replaces the filters, commits, and rebuilds the master's
 * RECEIPT_OPERATION_FLOW JSON from the saved steps. SaveRpSettingUdf edits a custom button, or
 * adds one together with a new step placed after the last step. It refreshes the same flow JSON,
 * commits, and for a master whose OWNER_ID is "PUBLIC" copies the flow into each entry from
 * GetWhList. Both methods build the flow JSON the same way: steps other than New, Closed and
 * Cancelled, ordered by SEQ_NO.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass;
using SCM.WMS7.Service.IService;
using System.Transactions;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.Cache;
using SCM.Contract.Common;
using Quantum.FrameWorkCore.JsonEx;
using SCM.Contract.WMS7.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.Constants;

namespace SCM.WMS7.Service
{
    public partial class OwnerService : BaseService, IOwnerService
    {
        #region 委托流程
        /// <summary>
        /// Upserts a whole flow inside a child scope for whModel and returns true when nothing
        /// throws. The step, filter and master work only runs when ownerRPSettingDTO is not null.
        /// Two commits are made: one for the rows, then one for the master's recomputed flow JSON,
        /// followed by cache clearing.
        /// </summary>
        private bool SaveOwnerRpFlow(SCM.WMS7.DTO.Edit.OwnerRPSettingEditDTO ownerRPSettingDTO, SCM.RoleManage.DTO.WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // Every repository and unit of work below is resolved from this child scope, so all
            // reads and writes use the context built for whModel; the scope is disposed when the
            // method returns.
            using (var scope = UnityTool.GetCreateChildContainer(whModel))
            {
                var unitPluginOfWork = scope.Resolve<UnitOfWork<scmwmsContext>>();
                var ownerRPSettingRepository = scope.Resolve<CrudRepository<owner_rp_setting>>();
                var ownerRPSettingListRepository = scope.Resolve<CrudRepository<owner_rp_setting_list>>();
                var ownerRPSettingFilterRepository = scope.Resolve<CrudRepository<owner_rp_setting_filter>>();
                var ownerRPSettingUdfRepository = scope.Resolve<CrudRepository<owner_rp_setting_udf>>();
                
                if (ownerRPSettingDTO != null)
                {
                    #region 1保存ownerRPSettingListDTO

                    List<OwnerRPSettingListEditDTO> ownerRPSettingListListDTO = ownerRPSettingDTO.RpSettingList;
                    // An existing master with this ORPS_GUID is edited by mapping the DTO onto it;
                    // otherwise a new master is mapped from the DTO and inserted.
                    var ownerRPSettingRequest = ownerRPSettingRepository.GetByID(ownerRPSettingDTO.ORPS_GUID);

                    if (ownerRPSettingRequest != null)
                    {
                        // 编辑
                        WmsAutoMapper.Mapper.Map(ownerRPSettingDTO, ownerRPSettingRequest);
                        this.AutoFillModelData(ownerRPSettingRequest);
                        CommonMethod.ConvertNULL(ownerRPSettingRequest, true);
                    }
                    else
                    {
                        var ownerRPSettingData = WmsAutoMapper.Mapper.Map<OwnerRPSettingEditDTO, owner_rp_setting>(ownerRPSettingDTO);
                        this.AutoFillModelData(ownerRPSettingData);
                        CommonMethod.ConvertNULL(ownerRPSettingData, true);
                        ownerRPSettingRepository.Insert(ownerRPSettingData);
                    }

                    // 此处修改涉及到当前状态非新建/关闭/删除状态的流程，此步骤的不允许被编辑、删除
                    var currentStateItemList = ownerRPSettingListRepository.GetByQuery(q => q.ORPS_GUID == ownerRPSettingDTO.ORPS_GUID, true).OrderBy(o => o.SEQ_NO).ToList();
                    // These custom-button rows decide which existing steps survive even when the
                    // incoming list omits them.
                    var ownerRPSettingIvList = ownerRPSettingUdfRepository.GetByQuery(q => q.ORPS_GUID == ownerRPSettingDTO.ORPS_GUID, true).ToList();
                    // This mapped incoming list is the working list: retained custom steps are
                    // inserted into it, and it is then written back in full.
                    var ownerRPSettingListDataList = WmsAutoMapper.Mapper.Map<List<OwnerRPSettingListEditDTO>, List<owner_rp_setting_list>>(ownerRPSettingListListDTO);
                    // With existing steps, the list is rebuilt and renumbered; with none, the
                    // incoming steps are inserted as mapped.
                    if (currentStateItemList.Count > 0)
                    {
                        // Holds the most recent step, in existing SEQ_NO order, that is already in
                        // the working list, so that the next retained custom step is placed right
                        // after it.
                        owner_rp_setting_list UpStatus = null;
                        //当前状态非关闭/取消
                        foreach (var item in currentStateItemList)
                        {
                            // Existing Cancelled or Closed steps are skipped, so they are neither
                            // anchors nor kept.
                            if (item.EXECUTE_STEP_SC != CommonStatus.Cancelled && item.EXECUTE_STEP_SC != CommonStatus.Closed)
                            {
                                // Steps are matched by EXECUTE_STEP_SC; if the incoming list has
                                // duplicates, the first one becomes the anchor.
                                owner_rp_setting_list tempOwnerRPSettingListItem = ownerRPSettingListDataList.FirstOrDefault(f => f.EXECUTE_STEP_SC == item.EXECUTE_STEP_SC);

                                if (tempOwnerRPSettingListItem != null)
                                {
                                    UpStatus = tempOwnerRPSettingListItem;
                                }
                                else if (ownerRPSettingIvList.FirstOrDefault(f => f.EXECUTE_STEP_CODE == item.EXECUTE_STEP_SC.ToString()) != null)
                                {
                                    //自定义步骤保留，插入到上一步骤之后
                                    var ownerRPSettingList = CommonMethod.MapData(item, new owner_rp_setting_list(),
                                        null, "", false, false, true, false);

                                    // Example: existing steps A, U (custom), B and incoming A, B.
                                    // A matches and becomes the anchor, so U goes in at A's index
                                    // + 1, giving A, U, B. Existing steps that are neither matched
                                    // nor custom are dropped.
                                    int index = 0;
                                    if (UpStatus != null)
                                    {
                                        // If the anchor is no longer in the list, FindIndex
                                        // returns -1 and the custom step goes to index 0.
                                        if (ownerRPSettingListDataList.FindIndex(f => f.EXECUTE_STEP_SC == UpStatus.EXECUTE_STEP_SC) > -1)
                                        {
                                            index = ownerRPSettingListDataList.FindIndex(f => f.EXECUTE_STEP_SC == UpStatus.EXECUTE_STEP_SC) + 1;
                                        }
                                    }
                                    ownerRPSettingListDataList.Insert(index, ownerRPSettingList);
                                    UpStatus = ownerRPSettingList;
                                }
                            }
                        }

                        // All old rows of the flow are deleted, and the working list is reinserted
                        // with new GUIDs, so row identities change on every save.
                        ownerRPSettingListRepository.Delete(d => d.ORPS_GUID == ownerRPSettingDTO.ORPS_GUID);

                        // SEQ_NO is reassigned by list position in steps of 10; three rows get 10,
                        // 20 and 30.
                        int index2 = 10;
                        foreach (var NotSaveNew in ownerRPSettingListDataList)
                        {
                            NotSaveNew.WH_ID = ownerRPSettingDTO.WH_ID;
                            NotSaveNew.GUID = Guid.NewGuid().ToString("N");
                            NotSaveNew.SEQ_NO = index2;
                            this.AutoFillModelData(NotSaveNew);
                            CommonMethod.ConvertNULL(NotSaveNew, true);
                            ownerRPSettingListRepository.Insert(NotSaveNew);
                            index2 += 10;
                        }
                    }
                    else
                    {
                        // On a first save, each incoming step keeps its mapped SEQ_NO; only WH_ID
                        // and GUID are set here.
                        if (ownerRPSettingListListDTO != null && ownerRPSettingListListDTO.Count > 0)
                        {
                            foreach (var item in ownerRPSettingListListDTO)
                            {
                                owner_rp_setting_list ownerRPSettingListData = WmsAutoMapper.Mapper.Map<OwnerRPSettingListEditDTO, owner_rp_setting_list>(item);
                                ownerRPSettingListData.WH_ID = ownerRPSettingDTO.WH_ID;
                                ownerRPSettingListData.GUID = Guid.NewGuid().ToString("N");
                                this.AutoFillModelData(ownerRPSettingListData);
                                CommonMethod.ConvertNULL(ownerRPSettingListData, true);
                                ownerRPSettingListRepository.Insert(ownerRPSettingListData);
                            }
                        }
                    }


                    // 开关闸总流程先全量删除，再插入，无需修改
                    ownerRPSettingFilterRepository.Delete(d => d.ORPS_GUID == ownerRPSettingDTO.ORPS_GUID);
                    // The filters were deleted just above, so an empty or null RpSettingFilter
                    // leaves the flow with no filters.
                    if (ownerRPSettingDTO.RpSettingFilter != null && ownerRPSettingDTO.RpSettingFilter.Count > 0)
                    {
                        foreach (var filterItem in ownerRPSettingDTO.RpSettingFilter)
                        {
                            owner_rp_setting_filter ownerRPSettingFilterData = WmsAutoMapper.Mapper.Map<OwnerRPSettingFilterEditDTO, owner_rp_setting_filter>(filterItem);
                            this.AutoFillModelData(ownerRPSettingFilterData);
                            CommonMethod.ConvertNULL(ownerRPSettingFilterData, true);

                            ownerRPSettingFilterRepository.Insert(ownerRPSettingFilterData);
                        }
                    }


                    #endregion

                }

                // This commit runs first so that the step query below reads the rebuilt rows.
                unitPluginOfWork.Commit(true);

                // 将此action的开始步骤保存至主表，方便查询
                var crud = scope.Resolve<CrudRepositoryBase>();
                var unitOfWork = scope.Resolve<UnitOfWork<scmwmsContext>>();

                var ownerRPSettingMaster = crud.GetByID<owner_rp_setting>(ownerRPSettingDTO.ORPS_GUID);
                if (ownerRPSettingMaster != null)
                {
                    // Only real operation steps go into the flow: New, Closed and Cancelled are
                    // excluded, and the rest are ordered by SEQ_NO.
                    var details = crud.GetByQuery<owner_rp_setting_list>(q => q.ORPS_GUID == ownerRPSettingDTO.ORPS_GUID
                                    && q.EXECUTE_STEP_SC != ReceiptStep.New
                                    && q.EXECUTE_STEP_SC != CommonStatus.Closed
                                    && q.EXECUTE_STEP_SC != CommonStatus.Cancelled, true).OrderBy(o => o.SEQ_NO).ToList();

                    // Serialized as a JSON list of STEP, STEP_NAME and SEQ_NO, one entry per step.
                    ownerRPSettingMaster.RECEIPT_OPERATION_FLOW = details.Select(s => new FlowJsonDTO()
                    {
                        STEP = s.EXECUTE_STEP_SC,
                        STEP_NAME = s.EXECUTE_STEP_DESCR,
                        SEQ_NO = s.SEQ_NO
                    }).ToList().JsonSerializer();

                    crud.Update(ownerRPSettingMaster);
                }

                // The cache for each table written above is cleared for whModel only after the
                // second commit, so a reload sees the committed rows.
                unitOfWork.Commit(true);
                CacheMethod.ClearCache<owner_rp_setting>(true, whModel);
                CacheMethod.ClearCache<owner_rp_setting_list>(true, whModel);
                CacheMethod.ClearCache<owner_rp_setting_filter>(true, whModel);

                return true;
            }
        }
        #endregion

        #region  委托流程下注册自定义按钮
        /// <summary>
        /// Loads one custom-button row by id as an edit DTO.
        /// </summary>
        public SCM.WMS7.DTO.Edit.OwnerRPSettingUdfEditDTO GetOwnerRPSettingUdfEditById(string Id)
        {
            return _baseDataEx.GetEditModel<owner_rp_setting_udf, OwnerRPSettingUdfEditDTO>(Id);
        }
        /// <summary>
        /// Lists custom-button rows matching the search parameters.
        /// </summary>
        public List<OwnerRPSettingUdfQueryDTO> GetOwnerRPSettingUdfQueryByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<SCM.WMS7.Model.Models.owner_rp_setting_udf, OwnerRPSettingUdfQueryDTO>(seachParameters, "", null, "PC");
        }

        /// <summary>
        /// Returns an empty string on success; a non-empty return is a message, and in that case
        /// nothing has been written. Editing updates only the button row. Adding checks names,
        /// assigns a step code, and appends a matching step after the last one.
        /// </summary>
        public string SaveRpSettingUdf(OwnerRPSettingUdfEditDTO rpudfDto)
        {
            int gapStepNumber = 10;

            var orpsguid = rpudfDto.ORPS_GUID;
            UserContext.GetLoginUser();
            UserContext.GetUserSessionID();

            CacheManager.GetCache();
            // The warehouse in the session supplies WH_ID for new rows; without one, WH_ID is an
            // empty string.
            var wh = CommonHelper.GetWarehouseFromSession();

            // All custom buttons of this flow, used for the duplicate-name checks when adding.
            var udflist = _crud.GetByQuery<owner_rp_setting_udf>(q => q.ORPS_GUID == orpsguid, true);
            owner_rp_setting_udf EXIT = null;
            var udfsettingModel = _crud.GetByID<owner_rp_setting_udf>(rpudfDto.GUID);

            // Materialized so that the new step can be appended below and the flow JSON built
            // without reading again.
            var step_dataElement = _crud.GetByQuery<owner_rp_setting_list>(q => q.ORPS_GUID == orpsguid, true).ToList();

            // An existing button is only remapped and updated: no name checks run and no step rows
            // change.
            if (udfsettingModel != null)//存在编辑
            {
                WmsAutoMapper.Mapper.Map<OwnerRPSettingUdfEditDTO, owner_rp_setting_udf>(rpudfDto, udfsettingModel);
                this.AutoFillModelData(udfsettingModel);//自动生成修改用户和修改时间

                _crud.Update(udfsettingModel);
            }
            else//新增
            {
                if (!string.IsNullOrEmpty(rpudfDto.BUTTON_NAME))
                {
                    // A new BUTTON_NAME may not match either an existing BUTTON_NAME or an
                    // existing REV_BUTTON_NAME.
                    EXIT = udflist.FirstOrDefault(f => f.BUTTON_NAME == rpudfDto.BUTTON_NAME || (!string.IsNullOrEmpty(f.REV_BUTTON_NAME) && f.REV_BUTTON_NAME == rpudfDto.BUTTON_NAME));
                }
                // REV_BUTTON_NAME is checked the same way, but only when BUTTON_NAME found no
                // clash.
                if (EXIT == null && !string.IsNullOrEmpty(rpudfDto.REV_BUTTON_NAME))
                {
                    EXIT = udflist.FirstOrDefault(f => f.BUTTON_NAME == rpudfDto.REV_BUTTON_NAME || (!string.IsNullOrEmpty(f.REV_BUTTON_NAME) && f.REV_BUTTON_NAME == rpudfDto.REV_BUTTON_NAME));
                }
                if (EXIT != null)
                {
                    return Quantum.FrameWorkCore.WebUI.C.R("TradePartner_000007");//该按钮名称已使用，请重新输入
                }

                // Example: if the highest step code is 150, this gives 160, which is then raised
                // to 170. If the highest is 200, it gives 210.
                rpudfDto.EXECUTE_STEP_CODE = step_dataElement.Max(m => m.EXECUTE_STEP_SC) + gapStepNumber;//当前最大值+gapStepNumber，确保独一无二

                if (rpudfDto.EXECUTE_STEP_CODE < 170)
                {
                    rpudfDto.EXECUTE_STEP_CODE = 170;//用户自定义的编号从170开始
                }

                if (step_dataElement.FirstOrDefault(f => f.EXECUTE_STEP_SC == rpudfDto.EXECUTE_STEP_CODE) != null)
                {
                    return Quantum.FrameWorkCore.WebUI.C.R("TradePartner_000008");//该阶段编号已使用，请重新点击保存流程
                }

                // The new step's description must differ from every existing EXECUTE_STEP_DESCR
                // and from every FRONT_STEP value.
                if (step_dataElement.FirstOrDefault(f => f.EXECUTE_STEP_DESCR == rpudfDto.EXECUTE_STEP_DESCR) != null)
                {
                    return Quantum.FrameWorkCore.WebUI.C.R("TradePartner_000009");//该阶段名称已使用，请重新输入
                }
                if (step_dataElement.FirstOrDefault(f => f.FRONT_STEP == rpudfDto.EXECUTE_STEP_DESCR) != null)
                {
                    return "该流程名称已使用，请重新输入";
                }

                udfsettingModel = new SCM.WMS7.Model.Models.owner_rp_setting_udf();
                WmsAutoMapper.Mapper.Map<OwnerRPSettingUdfEditDTO, owner_rp_setting_udf>(rpudfDto, udfsettingModel);

                // The new button gets a fresh GUID and is tied to this flow and the session
                // warehouse.
                udfsettingModel.GUID = Guid.NewGuid().ToString("N");
                udfsettingModel.ORPS_GUID = orpsguid;
                udfsettingModel.WH_ID = wh != null ? wh.WH_GID : string.Empty;
                this.AutoFillModelData(udfsettingModel);//自动生成修改用户和修改时间

                // 在此步的前后，做相应动作联动：1是Edit界面独立编辑，如有流程插入特殊步骤后（与publicconst-userdefinebutton的插入逻辑不同！）；2是与步骤下发的联动！
                decimal? seqno;
                // The preceding step is the one with the highest SEQ_NO; if there is none the
                // method returns the missing-step message and nothing is inserted.
                var frontStepSeqNo = step_dataElement.OrderByDescending(f => f.SEQ_NO).FirstOrDefault();
                if (frontStepSeqNo != null)
                {
                    seqno = frontStepSeqNo.SEQ_NO;
                    foreach (var item in step_dataElement.Where(w => w.SEQ_NO > seqno).ToList())
                    {
                        item.SEQ_NO = item.SEQ_NO + gapStepNumber;
                        _crud.Update(item);
                    }

                    // The step's code is parsed from the button's EXECUTE_STEP_CODE. Example: if
                    // the last SEQ_NO is 40, the new step gets 50.
                    var step = new owner_rp_setting_list()
                    {
                        EXECUTE_STEP_SC = int.Parse(udfsettingModel.EXECUTE_STEP_CODE),
                        EXECUTE_STEP_DESCR = udfsettingModel.EXECUTE_STEP_DESCR,
                        GUID = Guid.NewGuid().ToString("N"),
                        ORPS_GUID = orpsguid,
                        SEQ_NO = seqno + gapStepNumber,
                        WH_ID = wh != null ? wh.WH_GID : string.Empty
                    };
                    this.AutoFillModelData(step);//自动生成修改用户和修改时间
                    _crud.Insert(step);
                    // The step row and the button row are inserted together here and are committed
                    // together below.
                    _crud.Insert(udfsettingModel);
                    // Added to the in-memory list so that the flow JSON below includes the new
                    // step.
                    step_dataElement.Add(step);
                }
                else
                {
                    return Quantum.FrameWorkCore.WebUI.C.R("TradePartner_000010");//指定的前置步骤不存在
                }
            }

            // Uses the same step filter and order as SaveOwnerRpFlow, but reads from the in-memory
            // list rather than the database.
            var ownerpr_master = _crud.GetByID<SCM.WMS7.Model.Models.owner_rp_setting>(orpsguid);
            if (ownerpr_master != null)
            {
                var details = step_dataElement.Where(s => s.EXECUTE_STEP_SC != ReceiptStep.New && s.EXECUTE_STEP_SC != CommonStatus.Closed && s.EXECUTE_STEP_SC != CommonStatus.Cancelled)
                    .OrderBy(o => o.SEQ_NO).ToList();

                ownerpr_master.RECEIPT_OPERATION_FLOW = details.Select(s => new FlowJsonDTO()
                {
                    STEP = s.EXECUTE_STEP_SC,
                    STEP_NAME = s.EXECUTE_STEP_DESCR,
                    SEQ_NO = s.SEQ_NO
                }).ToList().JsonSerializer();

                _crud.Update(ownerpr_master);
            }

            // A single commit persists the button, the step and the master update together.
            _unitofWork.Commit(true);

            //将"PUBLIC"状态的流程下发至Owner的数据库中
            if (ownerpr_master?.OWNER_ID == "PUBLIC")
            {
                // The user and session are captured here because each per-warehouse task sets them
                // on its own context before committing.
                var user2 = UserContext.GetLoginUser();
                var userSessionID2 = UserContext.GetUserSessionID();
                var whlist = GetWhList();
                foreach (var item in whlist)
                {
                    // Each entry from GetWhList gets its own resolved context, unit of work and
                    // repository, and its own commit.
                    ScopedTask.Run((IWmsWorkContext scope) =>
                    {
                        var wmsContext = scope.Resolve<IWmsWorkContext>();
                        var unitOfWork = scope.Resolve<UnitOfWork<scmwmsContext>>();
                        var crud = scope.Resolve<CrudRepositoryBase>();

                        var ownerRpFlow = crud.GetByID<owner_rp_setting>(orpsguid);
                        if (ownerRpFlow != null)
                        {
                            // Copies the steps whose EXECUTE_STEP_SC is greater than
                            // ReceiptStep.New, in SEQ_NO order, along with all filters of the
                            // flow.
                            var rpSettingList = ownerRpFlow.owner_rp_setting_lists.Where(w => w.EXECUTE_STEP_SC > ReceiptStep.New).OrderBy(o => o.SEQ_NO).ToList();
                            var rpSettingFilter = ownerRpFlow.owner_rp_setting_filters.ToList();

                            var ownerRpSetting_Info = new owner_rp_setting();
                            // The master is copied through MapData with GUID named in the property
                            // list, then given the entry's OwnerId so that the copy belongs to
                            // that owner.
                            CommonMethod.MapData(ownerRpFlow, ownerRpSetting_Info, new[] { nameof(ownerRpFlow.GUID) });
                            ownerRpSetting_Info.OWNER_ID = item.OwnerId;

                            var ownerRpSetting_List = new List<owner_rp_setting_list>();
                            rpSettingList.ForEach(f =>
                            {
                                var ownerRpSetting = new owner_rp_setting_list();
                                CommonMethod.MapData(f, ownerRpSetting, new[] { nameof(f.GUID) });
                                ownerRpSetting_List.Add(ownerRpSetting);
                            });

                            var ownerRpSetting_Filter = new List<owner_rp_setting_filter>();
                            rpSettingFilter.ForEach(f =>
                            {
                                var ownerRpSetting = new owner_rp_setting_filter();
                                CommonMethod.MapData(f, ownerRpSetting, new[] { nameof(f.GUID) });
                                ownerRpSetting_Filter.Add(ownerRpSetting);
                            });

                            crud.Insert(ownerRpSetting_Info);

                            ownerRpSetting_List.ForEach(f =>
                            {
                                crud.Insert(f);
                            });

                            ownerRpSetting_Filter.ForEach(f =>
                            {
                                crud.Insert(f);
                            });
                        }

                        // Set on the task's context just before the commit, using the values
                        // captured outside the task.
                        wmsContext.SetUser(user2);
                        wmsContext.SetUserSession(userSessionID2);

                        unitOfWork.Commit(true);
                        return string.Empty;
                    });
                }
            }

            return string.Empty;
        }

        #endregion
    }
}
