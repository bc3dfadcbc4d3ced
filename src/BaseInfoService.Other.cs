/*
 * Copies owners and their configuration from a source warehouse database into a target one,
 * resolving one set of repositories in each of two child containers. For each owner id, the target
 * owner row is inserted from the source if it is missing. If the owner already exists, its target
 * settings are cleared instead. Type, receipt-style (RP), operation (OP), inventory and work
 * settings are then rebuilt from the source, with fresh GUIDs that child list, filter and UDF rows
 * are re-linked to. Each owner is committed on its own through one shared unit of work, and a
 * failure resets it and is logged as an "N" result so the remaining owners still run. The
 * collected per-owner results are returned to the caller.
 */
using Dapper;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Extension;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.Interface;
using Quantum.FrameWorkCore.Languages;
using Quantum.FrameWorkCore.ORM.Core.ExceptionCore;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.WebApiModel;
using Quantum.Framework.Utility.Data;
using SCM.Contract.Common.DTO;
using SCM.Contract.TMS7.CommonExportImport;
using SCM.Contract.TMS7.DTO.Home;
using SCM.Contract.WebWork.DTO;
using SCM.Contract.WMS7.DTO.Common.Labels;
using SCM.Contract.WMS7.DTO.Common.Report;
using SCM.Contract.WMS7.DTO.Common.Report.Complex;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IServices;
using SCM.WMS7.Common.Utils;
using SCM.WMS7.Common.Utils.Excel;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Models;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.ViewModel;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Sys;
using SCM.WMS7.Service.Tools;
using Sharp.Utility;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService
    {
        /// <summary>
        /// Each element of obj is turned into an owner id with ToString. fromWhConfigDto chooses
        /// the scope that is only read from, and WhConfigDto chooses the scope that is written to.
        /// WhConfigDto goes by ref to the container factory, so that call can replace it, and its
        /// WH_NAME is read only after that call for every result row.
        /// </summary>
        public List<SyncResult> SaveWhCopyData(List<object> obj, WHConfigQueryDTO fromWhConfigDto, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Runs once for the whole batch, before either container scope is created or any
            // repository is resolved.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // One SyncResult is added for each owner id that reaches the try block, whether it
            // succeeds or fails. The list is returned even when every owner fails.
            List<SyncResult> list = new List<SyncResult>();

            // Source scope. Its repositories are only queried in this method, through GetByID and
            // GetByQuery, and nothing is inserted, deleted or committed through them.
            using (var scopeFrom = UnityTool.GetCreateChildContainer(fromWhConfigDto))
            {
                // Each target table below has a matching source repository resolved here, so reads
                // come from the source database and writes go to the target one.
                var OwnerRepositoryFrom = scopeFrom.Resolve<CrudRepository<owner>>();
                var OwnerTypeSettingRepositoryFrom = scopeFrom.Resolve<CrudRepository<owner_type_setting>>();
                var OwnerRPSettingRepositoryFrom = scopeFrom.Resolve<CrudRepository<owner_rp_setting>>();
                var OwnerRPSettingListRepositoryFrom = scopeFrom.Resolve<CrudRepository<owner_rp_setting_list>>();
                var OwnerRPSettingFilterRepositoryFrom = scopeFrom.Resolve<CrudRepository<owner_rp_setting_filter>>();
                var OwnerRPSettingUDFRepositoryFrom = scopeFrom.Resolve<CrudRepository<owner_rp_setting_udf>>();
                var OwnerOPSettingRepositoryFrom = scopeFrom.Resolve<CrudRepository<owner_op_setting>>();
                var OwnerOPSettingListRepositoryFrom = scopeFrom.Resolve<CrudRepository<owner_op_setting_list>>();
                var OwnerOPSettingFilterRepositoryFrom = scopeFrom.Resolve<CrudRepository<owner_op_setting_filter>>();
                var OwnerOPSettingUDFRepositoryFrom = scopeFrom.Resolve<CrudRepository<owner_op_setting_udf>>();
                var OwnerInvSettingRepositoryFrom = scopeFrom.Resolve<CrudRepository<owner_inv_setting>>();
                var OwnerInvSettingListRepositoryFrom = scopeFrom.Resolve<CrudRepository<owner_inv_setting_list>>();
                var OwnerInvSettingFilterRepositoryFrom = scopeFrom.Resolve<CrudRepository<owner_inv_setting_filter>>();
                // The inventory setting children are linked to their parent by INV_PS_GUID, not by
                // owner id.
                var OwnerInvSettingUDFRepositoryFrom = scopeFrom.Resolve<CrudRepository<owner_inv_setting_udf>>();
                //工单上下架
                var OwnerWorkSettingRepositoryFrom = scopeFrom.Resolve<CrudRepository<owner_work_setting>>();
                // Target scope, nested inside the source scope so both sets of repositories are
                // alive together. Passing WhConfigDto by ref lets the factory update the
                // descriptor that the later WH_NAME reads depend on.
                using (var scopeTo = UnityTool.GetCreateChildContainer(ref WhConfigDto))
                {
                    // Target repositories: every delete and insert in the loop goes through these.
                    var OwnerRepository = scopeTo.Resolve<CrudRepository<owner>>();
                    var OwnerTypeSettingRepository = scopeTo.Resolve<CrudRepository<owner_type_setting>>();
                    var OwnerRPSettingRepository = scopeTo.Resolve<CrudRepository<owner_rp_setting>>();
                    var OwnerRPSettingListRepository = scopeTo.Resolve<CrudRepository<owner_rp_setting_list>>();
                    var OwnerRPSettingFilterRepository = scopeTo.Resolve<CrudRepository<owner_rp_setting_filter>>();
                    var OwnerRPSettingUDFRepository = scopeTo.Resolve<CrudRepository<owner_rp_setting_udf>>();
                    var OwnerOPSettingRepository = scopeTo.Resolve<CrudRepository<owner_op_setting>>();
                    var OwnerOPSettingListRepository = scopeTo.Resolve<CrudRepository<owner_op_setting_list>>();
                    var OwnerOPSettingFilterRepository = scopeTo.Resolve<CrudRepository<owner_op_setting_filter>>();
                    var OwnerOPSettingUDFRepository = scopeTo.Resolve<CrudRepository<owner_op_setting_udf>>();
                    var OwnerInvSettingRepository = scopeTo.Resolve<CrudRepository<owner_inv_setting>>();
                    var OwnerInvSettingListRepository = scopeTo.Resolve<CrudRepository<owner_inv_setting_list>>();
                    var OwnerInvSettingFilterRepository = scopeTo.Resolve<CrudRepository<owner_inv_setting_filter>>();
                    // Like the RP and OP tables, these four inventory tables are cleared and
                    // refilled as a group keyed on the parent GUID.
                    var OwnerInvSettingUDFRepository = scopeTo.Resolve<CrudRepository<owner_inv_setting_udf>>();
                    //工单上下架
                    var OwnerWorkSettingRepository = scopeTo.Resolve<CrudRepository<owner_work_setting>>();
                 
                    // A single unit of work serves every owner. Commit is called at the end of
                    // each successful owner and Reset in the catch, so each owner is handled as
                    // its own batch.
                    var unitOfWork = scopeTo.Resolve<UnitOfWork<scmwmsContext>>();
                    // Owners are handled one at a time. A failure for one owner is caught inside
                    // the loop body and does not stop the owners after it.
                    foreach (var data in obj)
                    {
                        // This conversion happens before the try, so an exception here leaves the
                        // method instead of becoming an "N" result.
                        var ownerid = data.ToString();

                        // Everything from the existence check to the commit shares this try, so
                        // any failing read, delete, map or insert for this owner sends it to the
                        // catch.
                        try
                        {
                           
                            // An owner missing from the target is created there, and its settings
                            // are then added fresh. An owner already in the target keeps its row
                            // and has its settings wiped, and the same rebuild below follows
                            // either way.
                            if (OwnerRepository.GetByID(ownerid) == null)
                            {
                                // The owner row is read from the source by the same id, so the
                                // target copy keeps the source key.
                                var item = OwnerRepositoryFrom.GetByID(ownerid);
                                // Copies the source owner's values onto a new owner instance
                                // before the audit fill and insert.
                                var model = CommonMethod.MapData(item, new owner());
                                AutoFillModelData(model);
                                OwnerRepository.Insert(model);
                            }
                            else
                            {
                                // The RP GUIDs are read and materialised with ToList before the
                                // parent rows are deleted, because the list, filter and UDF
                                // children are matched on ORPS_GUID, not OWNER_ID. For example,
                                // settings A and B for this owner remove those two parents plus
                                // every child row whose ORPS_GUID is A or B. With no settings, the
                                // list is empty and no row matches.
                                var rpSettingGuids = OwnerRPSettingRepository.GetByQuery(q => q.OWNER_ID == ownerid).Select(s => s.ORPS_GUID).ToList();
                                OwnerRPSettingRepository.BatchDelete(setting => rpSettingGuids.Contains(setting.ORPS_GUID));
                                // The child tables are cleared with the same GUID list, so the
                                // order of these deletes after the parent delete does not change
                                // which rows are matched.
                                OwnerRPSettingFilterRepository.BatchDelete(setting => rpSettingGuids.Contains(setting.ORPS_GUID));
                                OwnerRPSettingListRepository.BatchDelete(setting => rpSettingGuids.Contains(setting.ORPS_GUID));
                                OwnerRPSettingUDFRepository.BatchDelete(setting => rpSettingGuids.Contains(setting.ORPS_GUID));

                                // Same pattern for OP settings: collect OOPS_GUIDs for the owner,
                                // then clear the parent table and its three child tables by that
                                // list.
                                var opSettingGuids = OwnerOPSettingRepository.GetByQuery(q => q.OWNER_ID == ownerid).Select(s => s.OOPS_GUID).ToList();
                                OwnerOPSettingRepository.BatchDelete(setting => opSettingGuids.Contains(setting.OOPS_GUID));
                                OwnerOPSettingFilterRepository.BatchDelete(setting => opSettingGuids.Contains(setting.OOPS_GUID));
                                OwnerOPSettingListRepository.BatchDelete(setting => opSettingGuids.Contains(setting.OOPS_GUID));
                                OwnerOPSettingUDFRepository.BatchDelete(setting => opSettingGuids.Contains(setting.OOPS_GUID));

                                // Same pattern for inventory settings, keyed by INV_PS_GUID.
                                var invSettingGuids = OwnerInvSettingRepository.GetByQuery(q => q.OWNER_ID == ownerid).Select(s => s.INV_PS_GUID).ToList();
                                OwnerInvSettingRepository.BatchDelete(setting => invSettingGuids.Contains(setting.INV_PS_GUID));
                                OwnerInvSettingFilterRepository.BatchDelete(setting => invSettingGuids.Contains(setting.INV_PS_GUID));
                                OwnerInvSettingListRepository.BatchDelete(setting => invSettingGuids.Contains(setting.INV_PS_GUID));
                                OwnerInvSettingUDFRepository.BatchDelete(setting => invSettingGuids.Contains(setting.INV_PS_GUID));


                                // Type and work settings hold OWNER_ID directly and have no child
                                // tables here, so they are deleted by owner id with no GUID
                                // lookup.
                                OwnerTypeSettingRepository.BatchDelete(setting => setting.OWNER_ID == ownerid);

                                OwnerWorkSettingRepository.BatchDelete(setting => setting.OWNER_ID == ownerid);
                            }

                            //货主类型
                            var ownerTypeSetting = OwnerTypeSettingRepositoryFrom.GetByQuery(q => q.OWNER_ID == ownerid).ToList();
                            // A null or empty result skips the block, and the owner then simply
                            // has no type settings in the target.
                            if (ownerTypeSetting != null && ownerTypeSetting.Count > 0)
                            {
                                // The source rows are mapped to edit DTOs so keys can be changed
                                // before mapping back to entities for insert.
                                var listMappers = WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.owner_type_setting>, List<OwnerTypeSettingEditDTO>>(ownerTypeSetting);
                                foreach (var record in listMappers)
                                {
                                    // Each copied type setting gets a fresh 32-character hex GUID
                                    // ("N" format, no hyphens), so it never reuses the source
                                    // row's key.
                                    record.GUID = Guid.NewGuid().ToString("N");
                                    // Already equal to the source value because of the query
                                    // filter, and set explicitly so the copy is bound to this
                                    // owner id.
                                    record.OWNER_ID = ownerid;
                                    var model = WmsAutoMapper.Mapper.Map<SCM.WMS7.DTO.Edit.OwnerTypeSettingEditDTO, SCM.WMS7.Model.Models.owner_type_setting>(record);
                                    // Each entity goes through AutoFillModelData right before its
                                    // Insert, for every table copied here.
                                    AutoFillModelData(model);
                                    OwnerTypeSettingRepository.Insert(model);
                                }
                            }

                            //单据共用设置
                            var ownerRpSetting = OwnerRPSettingRepositoryFrom.GetByQuery(q => q.OWNER_ID == ownerid).ToList();
                            // Each RP parent is copied with its children before the next parent is
                            // processed.
                            if (ownerRpSetting != null && ownerRpSetting.Count > 0)
                            {
                                var listMappers = WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.owner_rp_setting>, List<OwnerRPSettingEditDTO>>(ownerRpSetting);
                                foreach (var item in listMappers)
                                {
                                    // The source GUID is kept before it is overwritten, because
                                    // the source children still point at it. The new GUID on item
                                    // is what the inserted children are linked to. For example, a
                                    // source parent "a1…" becomes "9f…" in the target, and its
                                    // list rows found under "a1…" are inserted with ORPS_GUID
                                    // "9f…".
                                    var oldGuid = item.ORPS_GUID;
                                    item.ORPS_GUID = Guid.NewGuid().ToString("N");
                                    item.OWNER_ID = ownerid;
                                    // The parent is mapped and inserted after its GUID and owner
                                    // id are changed, so it carries the new keys.
                                    var model = WmsAutoMapper.Mapper.Map<SCM.WMS7.DTO.Edit.OwnerRPSettingEditDTO, SCM.WMS7.Model.Models.owner_rp_setting>(item);
                                    AutoFillModelData(model);
                                    OwnerRPSettingRepository.Insert(model);

                                    //备选字段
                                    var ownerRpSettingList = OwnerRPSettingListRepositoryFrom.GetByQuery(q => q.ORPS_GUID == oldGuid).ToList();
                                    if (ownerRpSettingList != null && ownerRpSettingList.Count > 0)
                                    {
                                        var listMapper = WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.owner_rp_setting_list>, List<OwnerRPSettingListEditDTO>>(ownerRpSettingList);
                                        foreach (var record in listMapper)
                                        {
                                            // List rows get their own new GUID plus the new parent
                                            // GUID.
                                            record.GUID = Guid.NewGuid().ToString("N");
                                            record.ORPS_GUID = item.ORPS_GUID;
                                            var ownerRpSettingListMapper = WmsAutoMapper.Mapper.Map<SCM.WMS7.DTO.Edit.OwnerRPSettingListEditDTO, SCM.WMS7.Model.Models.owner_rp_setting_list>(record);
                                            AutoFillModelData(ownerRpSettingListMapper);
                                            OwnerRPSettingListRepository.Insert(ownerRpSettingListMapper);
                                        }
                                    }

                                    //条件字段
                                    var ownerRpSettingFilter = OwnerRPSettingFilterRepositoryFrom.GetByQuery(q => q.ORPS_GUID == oldGuid).ToList();
                                    if (ownerRpSettingFilter != null && ownerRpSettingFilter.Count > 0)
                                    {
                                        var listMapper = WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.owner_rp_setting_filter>, List<OwnerRPSettingFilterEditDTO>>(ownerRpSettingFilter);
                                        // Filter rows are only re-parented, with no new GUID
                                        // assigned, so every other mapped value carries over from
                                        // the source row unchanged.
                                        foreach (var record in listMapper)
                                        {
                                            record.ORPS_GUID = item.ORPS_GUID;
                                            var ownerRpSettingFilterMapper = WmsAutoMapper.Mapper.Map<SCM.WMS7.DTO.Edit.OwnerRPSettingFilterEditDTO, SCM.WMS7.Model.Models.owner_rp_setting_filter>(record);
                                            AutoFillModelData(ownerRpSettingFilterMapper);
                                            OwnerRPSettingFilterRepository.Insert(ownerRpSettingFilterMapper);
                                        }
                                    }

                                    //UDF字段
                                    var ownerRpSettingUdf = OwnerRPSettingUDFRepositoryFrom.GetByQuery(q => q.ORPS_GUID == oldGuid).ToList();
                                    if (ownerRpSettingUdf != null && ownerRpSettingUdf.Count > 0)
                                    {
                                        var listMapper = WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.owner_rp_setting_udf>, List<OwnerRPSettingUdfEditDTO>>(ownerRpSettingUdf);
                                        foreach (var record in listMapper)
                                        {
                                            // UDF rows, like list rows, get a new row GUID and the
                                            // new parent GUID.
                                            record.GUID = Guid.NewGuid().ToString("N");
                                            record.ORPS_GUID = item.ORPS_GUID;
                                            var ownerRpSettingUdfMapper = WmsAutoMapper.Mapper.Map<SCM.WMS7.DTO.Edit.OwnerRPSettingUdfEditDTO, SCM.WMS7.Model.Models.owner_rp_setting_udf>(record);
                                            AutoFillModelData(ownerRpSettingUdfMapper);
                                            OwnerRPSettingUDFRepository.Insert(ownerRpSettingUdfMapper);
                                        }
                                    }
                                }
                            }

                            //作业设置
                            var ownerOpSetting = OwnerOPSettingRepositoryFrom.GetByQuery(q => q.OWNER_ID == ownerid).ToList();
                            if (ownerOpSetting != null && ownerOpSetting.Count > 0)
                            {
                                var listSettingMappers = WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.owner_op_setting>, List<OwnerOPSettingEditDTO>>(ownerOpSetting);
                                // Mirrors the RP block for OP settings: a new OOPS_GUID is set on
                                // each parent, and its list, filter and UDF children are copied
                                // under it.
                                foreach (var item in listSettingMappers)
                                {
                                    // Holds the source OOPS_GUID used to find this parent's
                                    // children in the source tables.
                                    var oldGuid = item.OOPS_GUID;
                                    item.OOPS_GUID = Guid.NewGuid().ToString("N");
                                    item.OWNER_ID = ownerid;
                                    var model = WmsAutoMapper.Mapper.Map<SCM.WMS7.DTO.Edit.OwnerOPSettingEditDTO, SCM.WMS7.Model.Models.owner_op_setting>(item);
                                    AutoFillModelData(model);
                                    OwnerOPSettingRepository.Insert(model);


                                    //备选字段
                                    var owneropSettingList = OwnerOPSettingListRepositoryFrom.GetByQuery(q => q.OOPS_GUID == oldGuid).ToList();
                                    if (owneropSettingList != null && owneropSettingList.Count > 0)
                                    {
                                        var listMapper = WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.owner_op_setting_list>, List<OwnerOPSettingListEditDTO>>(owneropSettingList);
                                        foreach (var record in listMapper)
                                        {
                                            record.GUID = Guid.NewGuid().ToString("N");
                                            record.OOPS_GUID = item.OOPS_GUID;
                                            var ownerOpSettingListMapper = WmsAutoMapper.Mapper.Map<SCM.WMS7.DTO.Edit.OwnerOPSettingListEditDTO, SCM.WMS7.Model.Models.owner_op_setting_list>(record);
                                            AutoFillModelData(ownerOpSettingListMapper);
                                            OwnerOPSettingListRepository.Insert(ownerOpSettingListMapper);
                                        }
                                    }

                                    //条件字段
                                    var ownerOpSettingFilter = OwnerOPSettingFilterRepositoryFrom.GetByQuery(q => q.OOPS_GUID == oldGuid).ToList();
                                    if (ownerOpSettingFilter != null && ownerOpSettingFilter.Count > 0)
                                    {
                                        var listMapper = WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.owner_op_setting_filter>, List<OwnerOPSettingFilterEditDTO>>(ownerOpSettingFilter);
                                        foreach (var record in listMapper)
                                        {
                                            // Only the parent link changes on OP filter rows.
                                            record.OOPS_GUID = item.OOPS_GUID;
                                            var ownerOpSettingFilterMapper = WmsAutoMapper.Mapper.Map<SCM.WMS7.DTO.Edit.OwnerOPSettingFilterEditDTO, SCM.WMS7.Model.Models.owner_op_setting_filter>(record);
                                            AutoFillModelData(ownerOpSettingFilterMapper);
                                            OwnerOPSettingFilterRepository.Insert(ownerOpSettingFilterMapper);
                                        }
                                    }

                                    //UDF字段
                                    var ownerOpSettingUdf = OwnerOPSettingUDFRepositoryFrom.GetByQuery(q => q.OOPS_GUID == oldGuid).ToList();
                                    if (ownerOpSettingUdf != null && ownerOpSettingUdf.Count > 0)
                                    {
                                        var listMapper = WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.owner_op_setting_udf>, List<OwnerOPSettingUdfEditDTO>>(ownerOpSettingUdf);
                                        foreach (var record in listMapper)
                                        {
                                            // New row GUID and new parent OOPS_GUID for each OP
                                            // UDF row.
                                            record.GUID = Guid.NewGuid().ToString("N");
                                            record.OOPS_GUID = item.OOPS_GUID;
                                            var ownerOpSettingUdfMapper = WmsAutoMapper.Mapper.Map<SCM.WMS7.DTO.Edit.OwnerOPSettingUdfEditDTO, SCM.WMS7.Model.Models.owner_op_setting_udf>(record);
                                            AutoFillModelData(ownerOpSettingUdfMapper);
                                            OwnerOPSettingUDFRepository.Insert(ownerOpSettingUdfMapper);
                                        }
                                    }


                                }
                            }

                            //库存设置
                            var ownerInvSetting = OwnerInvSettingRepositoryFrom.GetByQuery(q => q.OWNER_ID == ownerid).ToList();
                            // Mirrors the RP and OP blocks for inventory settings, keyed by
                            // INV_PS_GUID.
                            if (ownerInvSetting != null && ownerInvSetting.Count > 0)
                            {
                                var listMappers = WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.owner_inv_setting>, List<OwnerInvSettingEditDTO>>(ownerInvSetting);
                                foreach (var item in listMappers)
                                {
                                    // Holds the source INV_PS_GUID so the source children can
                                    // still be found after item gets its new key.
                                    var oldGuid = item.INV_PS_GUID;
                                    item.INV_PS_GUID = Guid.NewGuid().ToString("N");
                                    item.OWNER_ID = ownerid;
                                    var model = WmsAutoMapper.Mapper.Map<SCM.WMS7.DTO.Edit.OwnerInvSettingEditDTO, SCM.WMS7.Model.Models.owner_inv_setting>(item);
                                    AutoFillModelData(model);
                                    OwnerInvSettingRepository.Insert(model);


                                    //备选字段
                                    var ownerInvSettingList = OwnerInvSettingListRepositoryFrom.GetByQuery(q => q.INV_PS_GUID == oldGuid).ToList();
                                    if (ownerInvSettingList != null && ownerInvSettingList.Count > 0)
                                    {
                                        var listMapper = WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.owner_inv_setting_list>, List<OwnerInvSettingListEditDTO>>(ownerInvSettingList);
                                        foreach (var record in listMapper)
                                        {
                                            record.GUID = Guid.NewGuid().ToString("N");
                                            // Links the copied list row to the newly generated
                                            // inventory parent GUID.
                                            record.INV_PS_GUID = item.INV_PS_GUID;
                                            var ownerInvSettingListMapper = WmsAutoMapper.Mapper.Map<SCM.WMS7.DTO.Edit.OwnerInvSettingListEditDTO, SCM.WMS7.Model.Models.owner_inv_setting_list>(record);
                                            AutoFillModelData(ownerInvSettingListMapper);
                                            OwnerInvSettingListRepository.Insert(ownerInvSettingListMapper);
                                        }
                                    }

                                    //条件字段
                                    var ownerInvSettingFilter = OwnerInvSettingFilterRepositoryFrom.GetByQuery(q => q.INV_PS_GUID == oldGuid).ToList();
                                    if (ownerInvSettingFilter != null && ownerInvSettingFilter.Count > 0)
                                    {
                                        var listMapper = WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.owner_inv_setting_filter>, List<OwnerInvSettingFilterEditDTO>>(ownerInvSettingFilter);
                                        foreach (var record in listMapper)
                                        {
                                            // Inventory filter rows, like the other filter tables,
                                            // get only the new parent GUID.
                                            record.INV_PS_GUID = item.INV_PS_GUID;
                                            var ownerInvSettingFilterMapper = WmsAutoMapper.Mapper.Map<SCM.WMS7.DTO.Edit.OwnerInvSettingFilterEditDTO, SCM.WMS7.Model.Models.owner_inv_setting_filter>(record);
                                            AutoFillModelData(ownerInvSettingFilterMapper);
                                            OwnerInvSettingFilterRepository.Insert(ownerInvSettingFilterMapper);
                                        }
                                    }

                                    //UDF字段
                                    var ownerInvSettingUdf = OwnerInvSettingUDFRepositoryFrom.GetByQuery(q => q.INV_PS_GUID == oldGuid).ToList();
                                    if (ownerInvSettingUdf != null && ownerInvSettingUdf.Count > 0)
                                    {
                                        var listMapper = WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.owner_inv_setting_udf>, List<OwnerInvSettingUdfEditDTO>>(ownerInvSettingUdf);
                                        foreach (var record in listMapper)
                                        {
                                            // New row GUID and new parent GUID for each inventory
                                            // UDF row.
                                            record.GUID = Guid.NewGuid().ToString("N");
                                            record.INV_PS_GUID = item.INV_PS_GUID;
                                            var ownerInvSettingUdfMapper = WmsAutoMapper.Mapper.Map<SCM.WMS7.DTO.Edit.OwnerInvSettingUdfEditDTO, SCM.WMS7.Model.Models.owner_inv_setting_udf>(record);
                                            AutoFillModelData(ownerInvSettingUdfMapper);
                                            OwnerInvSettingUDFRepository.Insert(ownerInvSettingUdfMapper);
                                        }
                                    }
                                }
                            }

                            //工单
                            var ownerWorkSetting = OwnerWorkSettingRepositoryFrom.GetByQuery(q => q.OWNER_ID == ownerid).ToList();
                            // Work settings have no child tables here and are copied flat.
                            if (ownerWorkSetting != null && ownerWorkSetting.Count > 0)
                            {
                                var listMappers = WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.owner_work_setting>, List<OwnerWorkSettingEditDTO>>(ownerWorkSetting);
                                foreach (var record in listMappers)
                                {
                                    // Only OWNER_ID is set on work settings, and no new GUID is
                                    // generated, so every other mapped value is copied as it
                                    // stands in the source.
                                    record.OWNER_ID = ownerid;
                                    var model = WmsAutoMapper.Mapper.Map<SCM.WMS7.DTO.Edit.OwnerWorkSettingEditDTO, SCM.WMS7.Model.Models.owner_work_setting>(record);
                                    AutoFillModelData(model);
                                    OwnerWorkSettingRepository.Insert(model);
                                }
                            }

                            // Commits this owner's deletes and inserts through the shared unit of
                            // work after all five setting groups have been written, and only then
                            // is a success row added.
                            unitOfWork.Commit(true);
                            // WH_ID is left empty. DATA_ID carries the target warehouse name and
                            // DATA_LINE_ID carries the owner id, so the caller can tell which
                            // owner in which warehouse the row reports on.
                            list.Add(new SyncResult
                            {
                                WH_ID = "",
                                DATA_ID = WhConfigDto.WH_NAME,
                                DATA_LINE_ID = ownerid,
                                IS_OK = "Y",
                                ERROR_MSG = ""
                            });
                        }
                        catch (Exception ex)
                        {
                            // Resets the shared unit of work before the next owner reuses it.
                            unitOfWork.Reset();
                            list.Add(new SyncResult
                            {
                                WH_ID = "",
                                DATA_ID = WhConfigDto.WH_NAME,
                                DATA_LINE_ID = ownerid,
                                IS_OK = "N",
                                ERROR_MSG = string.Format(C.R("BaseInfoService_000128:"), WhConfigDto.WH_NAME) + ex.Message
                            });
                            // Moves on to the next owner id after recording the failure.
                            continue;
                        }
                    }
                }
            }

            // Holds one entry per owner attempted, in input order, each marked "Y" or "N".
            return list;
        }
    }
}
