/*
 * Saves a warehouse owner's master data and its receipt-flow settings through CRUD repositories
 * that share one unit of work, committing at the end and then clearing the cached entity sets.
 * SaveOwnerAndLotAttr updates or inserts the owner. It replaces the owner's alert settings and
 * adds owner-level copies of any IS_OWNER system settings the owner lacks. SaveOwnerRpFlow updates
 * or inserts a receipt-flow header, rebuilds its step list and replaces its filters, then commits.
 * It then rebuilds the header's flow text from the saved steps and commits again.
 */
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Tool;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Entity;
using Newtonsoft.Json;
using System.Linq.Expressions;
using Quantum.Framework.ExtendEx;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Common;
using StackExchange.Redis.Extensions.Core.Abstractions;
using SCM.WMS7.DTO.Edit;
using Dapper;
using System.Transactions;
using SCM.WMS7.DTO.Enum;
using System.Data;
using Quantum.Library.ExtendEx;
using System.Xml.Serialization;
using SCM.WMS7.Service.IService.Sys;
using SCM.WMS7.Service.IService.Event;
using SCM.WMS7.DTO.DataX.Event;
using SCM.WMS7.Service.IService.Inv;
using DocumentFormat.OpenXml.Office2016.Drawing.ChartDrawing;
using IdentityModel.OidcClient;
using Panda.DynamicWebApi.Attributes;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.SearchQuery;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 货主管理接口

        /// <summary>
        /// 保存货主基本信息和货主预警配置信息
        /// </summary>
        public void SaveOwnerAndLotAttr(OwnerEditDTO ownerDTO, List<OwnerAlrSettingEditDTO> ownerAlrList)
        {
            // When ownerDTO is null nothing is written, but the commit and cache clearing below
            // still run.
            if (ownerDTO != null)
            {
                #region 保存货主信息

                owner owner = _ownerCrud.GetByID(ownerDTO.OWNER_ID);
                // The default barcode rule is the first rule flagged IS_DEFAULT "Y"; if none
                // exists the fallback is an empty string.
                barcode_rule barcode_rule = unity.Resolve<CrudRepository<barcode_rule>>().GetByQuery(s => s.IS_DEFAULT == "Y").FirstOrDefault();
                var barcode_default = barcode_rule == null ? "" : barcode_rule.BARCODE_RULE_ID;
                if (owner != null)
                {
                    // For an existing owner the DTO is mapped onto the loaded entity, so the row
                    // is updated in place rather than inserted.
                    WmsAutoMapper.Mapper.Map<OwnerEditDTO, owner>(ownerDTO, owner);
                    AutoFillModelData<owner>(owner);
                    CommonMethod.ConvertNULL<owner>(owner, true);
                    // The default rule is applied only when the mapped BARCODE_RULE_ID is null or
                    // empty, so a rule the caller chose is kept.
                    if (string.IsNullOrEmpty(owner?.BARCODE_RULE_ID))
                    {
                        owner.BARCODE_RULE_ID = barcode_default;
                    }
                    // UDF values are saved against the unit of work's DataContext, so they go out
                    // in the same commit as the owner.
                    WorkContextExtensions.CR<UdfMethod>(unity, _udfmethod).SaveUdfData<owner, OwnerEditDTO>(owner, ownerDTO, WorkContextExtensions.CR<UnitOfWork<scmwmsContext>>(unity, _unitofWork).DataContext);                    
                }
                else
                {
                    owner = WmsAutoMapper.Mapper.Map<OwnerEditDTO, owner>(ownerDTO);
                    AutoFillModelData<owner>(owner);
                    CommonMethod.ConvertNULL<owner>(owner, true);
                    if (string.IsNullOrEmpty(owner?.BARCODE_RULE_ID))
                    {
                        owner.BARCODE_RULE_ID = barcode_default;
                    }
                    // A new owner is inserted before its UDF values are saved, following the same
                    // order as the update branch.
                    _ownerCrud.Insert(owner);
                    WorkContextExtensions.CR<UdfMethod>(unity, _udfmethod).SaveUdfData<owner, OwnerEditDTO>(owner, ownerDTO, WorkContextExtensions.CR<UnitOfWork<scmwmsContext>>(unity, _unitofWork).DataContext);
                }

                #endregion

                #region 保存货主查询预警

                // Alert settings are replaced wholesale: every row for the owner is deleted first,
                // so a null or empty list leaves the owner with none.
                _ownerAlrSettingCrud.Delete(d => d.OWNER_ID == ownerDTO.OWNER_ID);
                if (ownerAlrList != null && ownerAlrList.Count > 0)
                {
                    foreach (OwnerAlrSettingEditDTO item in ownerAlrList)
                    {
                        owner_alr_setting model = WmsAutoMapper.Mapper.Map<OwnerAlrSettingEditDTO, owner_alr_setting>(item);
                        // Each alert row is forced onto this owner and warehouse and given a fresh
                        // GUID in "N" format (32 hex digits, no hyphens).
                        model.OWNER_ID = ownerDTO.OWNER_ID;
                        model.WH_ID = ownerDTO.WH_ID;
                        model.GUID = Guid.NewGuid().ToString("N");
                        AutoFillModelData<owner_alr_setting>(model);
                        CommonMethod.ConvertNULL<owner_alr_setting>(model, true);
                        _ownerAlrSettingCrud.Insert(model);
                    }
                }

                #endregion

                #region 保存货主业务参数

                SearchParameters sp = new SearchParameters();
                // The page size of 9999 lets one page return all system settings flagged IS_OWNER
                // = "Y", up to that many rows.
                sp.PageInfo.PageSize = 9999;
                sp.QueryModel.Items.Add(new ConditionItem { Field = "IS_OWNER", Method = QueryMethod.Equal, Value = "Y" });
                List<sys_setting> SysOrderList = _sysSettingCrud.GetByPage(sp).OrderBy(o => o.SYS_SETTING_ID).ToList();

                // The owner's existing work settings are loaded once and searched in memory for
                // each system setting.
                var ownerOrderList = _ownerWorkSettingCrud.GetByQuery(q => q.OWNER_ID == ownerDTO.OWNER_ID);
                if (SysOrderList != null && SysOrderList.Count > 0)
                {
                    foreach (var orderWorkItem in SysOrderList)
                    {
                        var chioceOrderSetting = ownerOrderList.FirstOrDefault(d => d.SETTING_ID == orderWorkItem.SYS_SETTING_ID);
                        // Only missing settings are added, and existing owner values are never
                        // overwritten. For example, with system settings A, B and C and an owner
                        // that already has B, only A and C are inserted, copying VALUE and
                        // VALUE_DEFAULT from the system rows.
                        if (chioceOrderSetting == null)
                        {
                            chioceOrderSetting = new owner_work_setting();
                            chioceOrderSetting.IS_MODIFIABLE = orderWorkItem.IS_MODIFIABLE;
                            chioceOrderSetting.IS_OWNER = orderWorkItem.IS_OWNER;
                            chioceOrderSetting.KEY_WORDS = orderWorkItem.KEY_WORDS;
                            chioceOrderSetting.OWNER_ID = ownerDTO.OWNER_ID;
                            chioceOrderSetting.PARAM_TYPE = orderWorkItem.PARAM_TYPE;
                            chioceOrderSetting.PROFESSION = orderWorkItem.PROFESSION;
                            chioceOrderSetting.SETTING_DESCR_CH = orderWorkItem.SYS_SETTING_DESCR_CH;
                            chioceOrderSetting.SETTING_DESCR_EN = orderWorkItem.SYS_SETTING_DESCR_EN;
                            chioceOrderSetting.SETTING_ID = orderWorkItem.SYS_SETTING_ID;
                            chioceOrderSetting.SETTING_UDF_DESCR = orderWorkItem.UDF_DESCR;
                            chioceOrderSetting.SYS_GROUP = orderWorkItem.SYS_GROUP;
                            chioceOrderSetting.VALUE = orderWorkItem.VALUE;
                            chioceOrderSetting.VALUE_DEFAULT = orderWorkItem.VALUE_DEFAULT;
                            AutoFillModelData<owner_work_setting>(chioceOrderSetting);
                            CommonMethod.ConvertNULL<owner_work_setting>(chioceOrderSetting, true);
                            _ownerWorkSettingCrud.Insert(chioceOrderSetting);
                        }
                    }
                }


                #endregion
            }
            // All owner, alert and work-setting changes are committed together before the owner
            // caches are cleared.
            _unitofWork.Commit(true);
            CacheMethod.ClearCache<owner>();
            CacheMethod.ClearCache<owner_alr_setting>();

        }


        #endregion

        #region 收货流程接口

        /// <summary>
        /// 保存收货流程信息
        /// 包括：
        /// 保存
        /// 修改
        /// </summary>
        public void SaveOwnerRpFlow(OwnerRPSettingEditDTO ownerRPSettingDTO, List<OwnerRPSettingListEditDTO> ownerRpList)
        {
            var RpSettingFilterCrud = unity.Resolve<CrudRepository<owner_rp_setting_filter>>();
            if (ownerRPSettingDTO != null)
            {
                // The header is looked up by ORPS_GUID. It is updated in place if found, otherwise
                // mapped and inserted.
                var owner_rp_setting = _ownerRpSettingCrud.GetByID(ownerRPSettingDTO.ORPS_GUID);

                if (owner_rp_setting != null)
                {
                    WmsAutoMapper.Mapper.Map<OwnerRPSettingEditDTO, owner_rp_setting>(ownerRPSettingDTO, owner_rp_setting);
                    AutoFillModelData<owner_rp_setting>(owner_rp_setting);
                    CommonMethod.ConvertNULL<owner_rp_setting>(owner_rp_setting, true);
                }
                else
                {
                    owner_rp_setting = WmsAutoMapper.Mapper.Map<OwnerRPSettingEditDTO, owner_rp_setting>(ownerRPSettingDTO);
                    AutoFillModelData<owner_rp_setting>(owner_rp_setting);
                    CommonMethod.ConvertNULL<owner_rp_setting>(owner_rp_setting, true);
                    _ownerRpSettingCrud.Insert(owner_rp_setting);
                }

                // Old steps are read in SEQ_NO order, so the walk below follows the previously
                // saved flow order.
                var oldList = _ownerRpSettingListCrud.GetByQuery(q => q.ORPS_GUID == ownerRPSettingDTO.ORPS_GUID).OrderBy(o => o.SEQ_NO).ToList();

                // UDF rows for this flow decide which old steps that are missing from the new list
                // are carried over.
                var udfOldList = WorkContextExtensions.CR<CrudRepository<owner_rp_setting_udf>>(unity, _ownerRpSettingudfCrud).GetByQuery(q => q.ORPS_GUID == ownerRPSettingDTO.ORPS_GUID).ToList();

                List<owner_rp_setting_list> addUdfOldList = new List<owner_rp_setting_list>();
                var ownerRpModelList = WmsAutoMapper.Mapper.Map<List<OwnerRPSettingListEditDTO>, List<owner_rp_setting_list>>(ownerRpList);
                //预收货  删除 处理
                if (oldList.Count > 0)
                {
                    foreach (var item in oldList)
                    {
                        // Old steps in the New, Cancelled or Closed states are never carried over.
                        if (item.EXECUTE_STEP_SC != CommonStatus.New
                            && item.EXECUTE_STEP_SC != CommonStatus.Cancelled
                            && item.EXECUTE_STEP_SC != CommonStatus.Closed
                            )
                        {
                            // When an old step also appears in the new list, any buffered old
                            // steps are inserted just before that step's position in the new list.
                            // For example, old order X, RECEIVE, with X absent from the new list
                            // but named in the UDF rows, puts X right before RECEIVE. Buffered
                            // steps that come after the last matched step are not inserted.
                            var settingModel = ownerRpModelList.FirstOrDefault(f => f.EXECUTE_STEP_SC == item.EXECUTE_STEP_SC);
                            if (settingModel != null)
                            {
                                if (addUdfOldList.Count > 0)
                                {
                                    ownerRpModelList.InsertRange(ownerRpModelList.FindIndex(f => f.EXECUTE_STEP_SC == settingModel.EXECUTE_STEP_SC), addUdfOldList);
                                    addUdfOldList = new List<owner_rp_setting_list>();
                                }
                            }
                            else
                            {
                                if (udfOldList.FirstOrDefault(f => f.EXECUTE_STEP_CODE == item.EXECUTE_STEP_SC.ToString()) != null)
                                {
                                    // The buffered step is a copy made with MapData rather than
                                    // the loaded entity, because the old rows are deleted below.
                                    addUdfOldList.Add(CommonMethod.MapData<owner_rp_setting_list, owner_rp_setting_list>(item, new owner_rp_setting_list()));
                                }
                            }
                        }
                    }

                    // All old steps are deleted and the merged list is reinserted.
                    _ownerRpSettingListCrud.Delete(d => d.ORPS_GUID == ownerRPSettingDTO.ORPS_GUID);
                    // Sequence numbers are reassigned in steps of ten, so three steps get 10, 20
                    // and 30 in merged-list order.
                    var seqNo = 10;
                    foreach (var item in ownerRpModelList)
                    {
                        item.WH_ID = ownerRPSettingDTO.WH_ID;
                        item.GUID = Guid.NewGuid().ToString("N");
                        item.SEQ_NO = seqNo;
                        AutoFillModelData<owner_rp_setting_list>(item);
                        CommonMethod.ConvertNULL<owner_rp_setting_list>(item, true);
                        _ownerRpSettingListCrud.Insert(item);
                        seqNo = seqNo + 10;
                    }
                }
                else if (ownerRpList != null && ownerRpList.Count > 0)
                {
                    foreach (var item in ownerRpList)
                    {
                        var model = WmsAutoMapper.Mapper.Map<OwnerRPSettingListEditDTO, owner_rp_setting_list>(item);
                        model.WH_ID = ownerRPSettingDTO.WH_ID;
                        model.GUID = Guid.NewGuid().ToString("N");
                        AutoFillModelData<owner_rp_setting_list>(model);
                        CommonMethod.ConvertNULL<owner_rp_setting_list>(model, true);
                        _ownerRpSettingListCrud.Insert(model);
                    }
                }


                // Filters are replaced wholesale, the same way as the steps: every row for the
                // flow is deleted before the DTO's filters are inserted.
                RpSettingFilterCrud.Delete(d => d.ORPS_GUID == ownerRPSettingDTO.ORPS_GUID);
                if (ownerRPSettingDTO.RpSettingFilter != null && ownerRPSettingDTO.RpSettingFilter.Count > 0)
                {
                    foreach (var item in ownerRPSettingDTO.RpSettingFilter)
                    {
                        var model = WmsAutoMapper.Mapper.Map<OwnerRPSettingFilterEditDTO, owner_rp_setting_filter>(item);
                        AutoFillModelData<owner_rp_setting_filter>(model);
                        CommonMethod.ConvertNULL<owner_rp_setting_filter>(model, true);
                        RpSettingFilterCrud.Insert(model);
                    }
                }
            }



            // The first commit persists the steps, so the query below reads the saved list.
            _unitofWork.Commit(true);
            // The container is reassigned from UnityTool.GetUnityContainer(), and the repositories
            // and unit of work used for the second pass are obtained through it with CR.
            unity = UnityTool.GetUnityContainer();
            var ownerRpCrud = WorkContextExtensions.CR<CrudRepository<owner_rp_setting_list>>(unity, _ownerRpSettingListCrud);
            var ownerRpMasterCrud = WorkContextExtensions.CR<CrudRepository<owner_rp_setting>>(unity, _ownerRpSettingCrud);
            var orpsMasterModel = ownerRpMasterCrud.GetByID(ownerRPSettingDTO.ORPS_GUID);
            if (orpsMasterModel != null)
            {
                // Only active steps count toward the flow text: ReceiptStep.New, Closed and
                // Cancelled steps are excluded, and the rest are ordered by SEQ_NO.
                var orpsModelList = ownerRpCrud.GetByQuery(q => q.ORPS_GUID == ownerRPSettingDTO.ORPS_GUID
                && q.EXECUTE_STEP_SC != ReceiptStep.New
                && q.EXECUTE_STEP_SC != CommonStatus.Closed
                && q.EXECUTE_STEP_SC != CommonStatus.Cancelled
                ).OrderBy(o => o.SEQ_NO).ToList();

                // The step descriptions are joined with "-->". For example, Check, Receive and
                // Putaway become "Check-->Receive-->Putaway", and an empty list gives an empty
                // string.
                orpsMasterModel.RECEIPT_OPERATION_FLOW = string.Join("-->", orpsModelList.Select(s => s.EXECUTE_STEP_DESCR).ToArray());
                ownerRpMasterCrud.Update(orpsMasterModel);
            }
            // A second commit saves the updated flow text on the header.
            WorkContextExtensions.CR<UnitOfWork<scmwmsContext>>(unity, _unitofWork).Commit(true);

            // The caches for the header, step and filter entities are cleared only after both
            // commits.
            CacheMethod.ClearCache<owner_rp_setting>();
            CacheMethod.ClearCache<owner_rp_setting_list>();
            CacheMethod.ClearCache<owner_rp_setting_filter>();
        }


        #endregion
    }
}
