/*
 * Syncs warehouse master data from incoming lists: it deletes SKUs, inserts or updates packs with
 * their pack details, deletes packs, and inserts or updates vendors. Every sync path first
 * registers the login user and session, then resolves its repositories and unit of work from a
 * child container built for the warehouse config. It returns one SyncResult per item, with IS_OK
 * "Y" or "N" and the error text. The upsert paths load the existing rows for all incoming ids in
 * one query. They then commit either after each item or once for the whole list when isBatch is
 * true. The delete paths refuse an item that other tables still reference, and delete child tables
 * before the main table.
 */
using AutoMapper;
using Quantum.Framework.BusinessObject;
using Quantum.Framework.Core.StandardLib.Ioc;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonHelper;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EF;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Redis.RedisExtend;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Relation;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {


        #region SKU
        /// <summary>
        /// Each element of objList is expected to be a string array holding the owner id at index 0
        /// and the SKU id at index 1. DATA_ID in the result is the array joined with ".", so
        /// ["O1","S1"] is reported as "O1.S1".
        /// </summary>
        private List<SyncResult> SyncDeleteSku(List<object> objList, RoleManage.DTO.WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);

            var result = new List<SyncResult>();

            // WhConfigDto is passed by ref, so the WH_GID values written into the results come
            // from whatever the dto holds after this call. Everything resolved from the scope is
            // disposed when the using block ends.
            using (var scope = UnityTool.GetCreateChildContainer(ref WhConfigDto))
            {
                var repo = scope.Resolve<CrudRepository<receipt_detail>>();
                var shipRepo = scope.Resolve<CrudRepository<shipping_order_detail>>();
                var uow = scope.Resolve<UnitOfWork<scmwmsContext>>();

                // A null or empty objList skips all work and returns an empty list.
                if (objList != null && objList.Count > 0)
                {
                    foreach (object o in objList)
                    {
                        var dataItem = o as string[];

                        try
                        {
                            var ownerid = dataItem[0];
                            var skuid = dataItem[1];

                            // FirstOrDefault is used only as an existence test: a single receipt
                            // detail row for this owner and SKU is enough to reject the delete
                            // with a localized message.
                            var rdmodels = repo.GetByQuery(q => q.OWNER_ID == ownerid && q.SKU_ID == skuid).FirstOrDefault();
                            if (rdmodels != null)
                            {
                                var errmsg = C.R("BaseInfoService_000082");
                                result.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = string.Join(".", dataItem), IS_OK = "N", ERROR_MSG = errmsg });
                                continue;
                            }

                            // A SKU that is still referenced by a shipping order detail is
                            // rejected in the same way, after the receipt check has passed.
                            var sordmodels = shipRepo.GetByQuery(q => q.OWNER_ID == ownerid && q.SKU_ID == skuid).FirstOrDefault();
                            if (sordmodels != null)
                            {
                                var errmsg = C.R("BaseInfoService_000083");
                                result.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = string.Join(".", dataItem), IS_OK = "N", ERROR_MSG = errmsg });
                                continue;
                            }

                            // The SKU child tables are deleted before the SKU table itself. The
                            // column names and the dataItem values are passed in the same order:
                            // owner first, then SKU.
                            CommonMethod.ExecuteDeleteSqlCommand(uow, "SKU_UDF", new List<string>() { "OWNER_ID", "SKU_ID" }, dataItem.ToList(), null);
                            CommonMethod.ExecuteDeleteSqlCommand(uow, "SKU_RULE", new List<string>() { "OWNER_ID", "SKU_ID" }, dataItem.ToList(), null);
                            CommonMethod.ExecuteDeleteSqlCommand(uow, "SKU_REPLENISHMENT", new List<string>() { "OWNER_ID", "SKU_ID" }, dataItem.ToList(), null);
                            CommonMethod.ExecuteDeleteSqlCommand(uow, "SKU_PUTAWAY", new List<string>() { "OWNER_ID", "SKU_ID" }, dataItem.ToList(), null);
                            CommonMethod.ExecuteDeleteSqlCommand(uow, "SKU_PACK", new List<string>() { "OWNER_ID", "SKU_ID" }, dataItem.ToList(), null);
                            CommonMethod.ExecuteDeleteSqlCommand(uow, "SKU_LOC", new List<string>() { "OWNER_ID", "SKU_ID" }, dataItem.ToList(), null);
                            CommonMethod.ExecuteDeleteSqlCommand(uow, "SKU_BARCODE", new List<string>() { "OWNER_ID", "SKU_ID" }, dataItem.ToList(), null);
                            CommonMethod.ExecuteDeleteSqlCommand(uow, "SKU_ALIAS", new List<string>() { "OWNER_ID", "SKU_ID" }, dataItem.ToList(), null);
                            CommonMethod.ExecuteDeleteSqlCommand(uow, "SKU_RELATED_VENDOR", new List<string>() { "OWNER_ID", "SKU_ID" }, dataItem.ToList(), null);
                            CommonMethod.ExecuteDeleteSqlCommand(uow, "SKU", new List<string>() { "OWNER_ID", "SKU_ID" }, dataItem.ToList(), null);
                            // The commit happens once per item, so SKUs deleted earlier in the
                            // loop stay deleted even if a later item fails.
                            uow.Commit(true);

                            result.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = string.Join(".", dataItem), IS_OK = "Y", ERROR_MSG = "" });
                        }
                        catch (Exception ex)
                        {
                            // The exception message becomes the item's error text, and the loop
                            // goes on with the next item.
                            result.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = string.Join(".", dataItem), IS_OK = "N", ERROR_MSG = ex.Message });
                        }
                    }
                }
            }

            return result;
        }
        #endregion

        #region PACK
        /// <summary>
        /// Calls the full overload with isBatch false, so each pack is committed on its own.
        /// </summary>
        private List<SyncResult> SyncPack(List<object> objList, RoleManage.DTO.WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            return SyncPack(objList, WhConfigDto, loginUser, userssid, false);
        }
        /// <summary>
        /// Upserts packs and their details. With isBatch false, each pack is committed right after
        /// it is mapped and gets its own result. With isBatch true, all packs that mapped without
        /// error are committed together at the end and share one outcome.
        /// </summary>
        private List<SyncResult> SyncPack(List<object> objList, RoleManage.DTO.WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid, bool isBatch)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);

            var result = new List<SyncResult>();

            using (var scope = UnityTool.GetCreateChildContainer(ref WhConfigDto))
            {
                var repo = scope.Resolve<CrudRepository<pack>>();
                var repoDt = scope.Resolve<CrudRepository<pack_detail>>();
                var uow = scope.Resolve<UnitOfWork<scmwmsContext>>();

                if (objList != null && objList.Count > 0)
                {
                    var items = new List<PackEditDTO>();
                    // Elements are expected to be PackEditDTO instances.
                    objList.ForEach(n => { items.Add(n as PackEditDTO); });

                    var packIds = items.Select(n => n.PACK_ID).ToArray();

                    // Headers and details for every incoming PACK_ID are fetched by one filter
                    // each. Each item is then matched against these results by id instead of being
                    // queried one by one.
                    var packList = repo.GetByQuery(n => packIds.Contains(n.PACK_ID));
                    var detailList = repoDt.GetByQuery(n => packIds.Contains(n.PACK_ID));

                    List<pack> packAddList = new List<pack>();
                    List<pack_detail> packDetailAddList = new List<pack_detail>();

                    List<PackEditDTO> saveList = new List<PackEditDTO>();

                    foreach (var item in items)
                    {
                        // These counts are snapshots taken before the item runs, so the catch can
                        // drop exactly the rows this item added. For example, if packAddList
                        // already holds 3 packs and this item adds a fourth and then throws while
                        // mapping a detail, RemoveRange(3, 1) removes only that fourth pack.
                        var packAddCount = packAddList.Count;
                        var packDetailAddCount = packDetailAddList.Count;

                        try
                        {
                            var packModel = packList.FirstOrDefault(n => n.PACK_ID == item.PACK_ID);

                            // No stored pack with this id means the item becomes a new row.
                            // Otherwise the loaded row is updated in place.
                            if (packModel == null)
                            {
                                //Insert
                                packModel = WmsAutoMapper.Mapper.Map<PackEditDTO, pack>(item);

                                // The warehouse id always comes from the config, not from the
                                // incoming item.
                                packModel.WH_ID = WhConfigDto.WH_GID;
                              
                                AutoFillModelData<pack>(packModel);
                            
                                packAddList.Add(packModel);
                            }
                            else
                            {
                                // The stored DOMAIN_NAME is saved here so that whatever the
                                // field-setting mapping writes to it is replaced by the original
                                // value two steps later.
                                var packModelDomainNameId = packModel.DOMAIN_NAME;
                                //Update
                                new CommonMethod().MapDataByWhFieldSetting<PackEditDTO, pack>(item, packModel, "pack", "SYNC");

                                packModel.WH_ID = WhConfigDto.WH_GID;
                               
                                packModel.DOMAIN_NAME = packModelDomainNameId;

                                AutoFillModelData<pack>(packModel);
                            }

                            // Details are processed only when the item carries a non-empty list.
                            // Stored detail levels that are missing from the incoming list are
                            // left untouched, not deleted.
                            if (item.PackDetailList != null && item.PackDetailList.Count > 0)
                            {
                                // Only the stored details of this pack are considered, and they
                                // are matched by PACK_LEVEL within it.
                                var detailModelList = detailList.Where(n => n.PACK_ID == item.PACK_ID);

                                foreach (var Detailitem in item.PackDetailList)
                                {
                                    var detailModel = detailModelList.FirstOrDefault(n => n.PACK_LEVEL == Detailitem.PACK_LEVEL);

                                    // A level with no stored row is mapped to a new pack_detail
                                    // and queued for insert. An existing level is overwritten
                                    // through the field-setting mapping.
                                    if (detailModel == null)
                                    {
                                        //Insert
                                        detailModel = WmsAutoMapper.Mapper.Map<PackDetailEditDTO, pack_detail>(Detailitem);
                                        detailModel.WH_ID = WhConfigDto.WH_GID;

                                        AutoFillModelData<pack_detail>(detailModel);

                                        packDetailAddList.Add(detailModel);
                                    }
                                    else
                                    {
                                        //Update
                                        new CommonMethod().MapDataByWhFieldSetting<PackDetailEditDTO, pack_detail>(Detailitem, detailModel, "pack_detail", "SYNC");

                                        detailModel.WH_ID = WhConfigDto.WH_GID;

                                        AutoFillModelData<pack_detail>(detailModel);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The item's own queued inserts are discarded so that neither a
                            // per-item commit nor the batch commit stores a half-built pack. The
                            // item is reported as failed and is not added to saveList.
                            packAddList.RemoveRange(packAddCount, packAddList.Count - packAddCount);
                            packDetailAddList.RemoveRange(packDetailAddCount, packDetailAddList.Count - packDetailAddCount);
                            result.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = item.PACK_ID, IS_OK = "N", ERROR_MSG = ex.Message });

                            LogEx.LogError($"SyncPack报错:{ex}");

                            continue;
                        }

                        // Per-item mode: the queued rows are handed to the context, the lists are
                        // cleared, and the commit runs for this item alone.
                        if (!isBatch)
                        {
                            try
                            {
                                if (packAddList.Count > 0)
                                {
                                    uow.DataContext.packs.AddRange(packAddList);
                                    // The list is cleared after AddRange so that the next item's
                                    // commit does not add the same entities a second time.
                                    packAddList.Clear();
                                }

                                if (packDetailAddList.Count > 0)
                                {
                                    uow.DataContext.pack_detail.AddRange(packDetailAddList);
                                    packDetailAddList.Clear();
                                }

                                uow.Commit(true);

                                result.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = item.PACK_ID, IS_OK = "Y", ERROR_MSG = "" });
                            }
                            catch (Exception ex)
                            {
                                // A failed commit is reported for this item only. The loop
                                // continues with the next pack.
                                result.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = item.PACK_ID, IS_OK = "N", ERROR_MSG = ex.Message });
                            }
                        }
                        // The item is added even in per-item mode, including when its commit
                        // failed. saveList is read only in batch mode, to report the shared
                        // outcome.
                        saveList.Add(item);
                    }

                    // Batch mode makes a single commit for every item that mapped successfully.
                    // Items that failed during mapping already have their own "N" result and are
                    // not in saveList.
                    if (isBatch && saveList.Count > 0)
                    {
                        try
                        {
                            if (packAddList.Count > 0)
                            {
                                uow.DataContext.packs.AddRange(packAddList);
                            }

                            if (packDetailAddList.Count > 0)
                            {
                                uow.DataContext.pack_detail.AddRange(packDetailAddList);
                            }

                            uow.Commit(true);

                            foreach (PackEditDTO item in saveList)
                            {
                                result.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = item.PACK_ID, IS_OK = "Y", ERROR_MSG = "" });
                            }
                        }
                        catch (Exception ex)
                        {
                            // When the batch commit fails, every item in saveList gets the same
                            // error message, because the commit either succeeds or fails as a
                            // whole.
                            foreach (PackEditDTO item in saveList)
                            {
                                result.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = item.PACK_ID, IS_OK = "N", ERROR_MSG = ex.Message });
                            }

                            LogEx.LogError($"SyncPack报错:{ex}");
                        }
                    }

                    // Both caches are cleared whenever objList was non-empty, whatever the
                    // individual items' outcomes were.
                    CacheMethod.ClearCache<pack>(false, WhConfigDto);

                    CacheMethod.ClearCache<pack_detail>(false, WhConfigDto);
                }
            }

            return result;
        }
        /// <summary>
        /// Each element is expected to be a string array whose first entry is the pack id. DATA_ID
        /// is the array joined with ",". The pack is deleted only if no sku row and no sku_pack row
        /// refers to it.
        /// </summary>
        private List<SyncResult> SyncDeletePack(List<object> objList, RoleManage.DTO.WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);

            var result = new List<SyncResult>();

            using (var scope = UnityTool.GetCreateChildContainer(ref WhConfigDto))
            {
                var skuRepo = scope.Resolve<CrudRepository<sku>>();
                var sku_packRepo = scope.Resolve<CrudRepository<sku_pack>>();

                var uow = scope.Resolve<UnitOfWork<scmwmsContext>>();

                if (objList != null && objList.Count > 0)
                {
                    foreach (object o in objList)
                    {
                        var dataId = o as string[];
                        try
                        {
                            var packid = dataId.FirstOrDefault();

                            if (skuRepo.GetByQuery(q => q.PACK_ID == packid).FirstOrDefault() != null)
                            {
                                // The error text is the pack id followed by the localized message
                                // for the key.
                                result.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = string.Join(",", dataId), IS_OK = "N", ERROR_MSG = packid + C.R(",BaseInfoService_000003!") });
                                continue;
                            }

                            if (sku_packRepo.GetByQuery(q => q.PACK_ID == packid).FirstOrDefault() != null)
                            {
                                result.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = string.Join(",", dataId), IS_OK = "N", ERROR_MSG = packid + C.R(",BaseInfoService_000004!") });
                                continue;
                            }

                            // Pack details are deleted before the pack header, and both deletes
                            // are committed together for this pack.
                            CommonMethod.ExecuteDeleteSqlCommand(uow, "PACK_DETAIL", "PACK_ID", dataId.FirstOrDefault(), null);
                            CommonMethod.ExecuteDeleteSqlCommand(uow, "PACK", "PACK_ID", dataId.FirstOrDefault(), null);
                            // The commit runs per pack, so packs deleted earlier in the loop stay
                            // deleted even if a later pack fails.
                            uow.Commit(true);

                            result.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = string.Join(",", dataId), IS_OK = "Y", ERROR_MSG = "" });
                        }
                        catch (Exception ex)
                        {
                            // Any exception from the checks, the deletes or the commit is reported
                            // for this pack, and the loop continues.
                            result.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = string.Join(",", dataId), IS_OK = "N", ERROR_MSG = ex.Message });
                        }
                    }
                }
            }

            return result;
        }
        #endregion

        #region Vendor
        /// <summary>
        /// Calls the full overload with isBatch false, so each vendor is committed on its own.
        /// </summary>
        private List<SyncResult> SyncVendor(List<object> objList, RoleManage.DTO.WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            return SyncVendor(objList, WhConfigDto, loginUser, userssid, false);
        }
        /// <summary>
        /// Upserts vendors using the same per-item or batch commit scheme as SyncPack, but without
        /// detail rows.
        /// </summary>
        private List<SyncResult> SyncVendor(List<object> objList, RoleManage.DTO.WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid, bool isBatch)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var result = new List<SyncResult>();
            using (var scope = UnityTool.GetCreateChildContainer(ref WhConfigDto))
            {
                var repo = scope.Resolve<CrudRepository<vendor>>();
                var uow = scope.Resolve<UnitOfWork<scmwmsContext>>();
                if (objList != null && objList.Count > 0)
                {
                    // The vendor ids are read by casting each element to VendorEditDTO, and all
                    // matching stored vendors are loaded with one filter.
                    var vendorIds = objList.Select(n => { return (n as VendorEditDTO).VENDOR_ID; }).ToArray();
                    var modelList = repo.GetByQuery(n => vendorIds.Contains(n.VENDOR_ID));
                    List<vendor> addlist = new List<vendor>();

                    List<VendorEditDTO> saveList = new List<VendorEditDTO>();

                    foreach (var o in objList)
                    {
                        // Each item is copied into a new VendorEditDTO through
                        // CommonMethod.MapData instead of being cast directly. This copy runs
                        // outside the try block, so an exception here is not turned into a
                        // SyncResult and ends the whole call.
                        var item = CommonMethod.MapData<object, VendorEditDTO>(o, new VendorEditDTO(), null, "", false, false, true, false);
                        try
                        {
                            var model = modelList.FirstOrDefault(n => n.VENDOR_ID == item.VENDOR_ID);
                            // New vendors are queued in addlist. The addlist.Add call is the last
                            // step of this branch, so a failing item never leaves a queued row
                            // behind and needs no rollback.
                            if (model == null)
                            {
                                //Insert
                                var dm = WmsAutoMapper.Mapper.Map<VendorEditDTO, vendor>(item);
                                dm.WH_ID = WhConfigDto.WH_GID;
                               
                                AutoFillModelData<vendor>(dm);
                          
                                addlist.Add(dm);
                            }
                            else
                            {
                                // The stored DOMAIN_NAME is kept across the field-setting mapping
                                // and written back after it.
                                var modelDomainNameId = model.DOMAIN_NAME;
                                //Update
                                new CommonMethod().MapDataByWhFieldSetting<VendorEditDTO, vendor>(item, model, "vendor", "SYNC");

                                model.WH_ID = WhConfigDto.WH_GID;
                        
                                model.DOMAIN_NAME = modelDomainNameId;
                                AutoFillModelData<vendor>(model);
                                // EXAMINE_RATE is copied from the item after the field-setting
                                // mapping and the auto-fill. On update it therefore always takes
                                // the incoming value.
                                model.EXAMINE_RATE = item.EXAMINE_RATE;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A mapping failure is reported for this vendor, and the vendor is
                            // left out of saveList.
                            result.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = item.VENDOR_ID, IS_OK = "N", ERROR_MSG = ex.Message });
                            continue;
                        }
                        if (!isBatch)
                        {
                            try
                            {
                                if (addlist.Count > 0)
                                {
                                    // Clearing addlist after AddRange stops the next per-item
                                    // commit from adding the same vendors again.
                                    uow.DataContext.vendors.AddRange(addlist);
                                    addlist.Clear();
                                }
                                uow.Commit(true);
                                result.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = item.VENDOR_ID, IS_OK = "Y", ERROR_MSG = "" });
                            }
                            catch (Exception ex)
                            {
                                result.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = item.VENDOR_ID, IS_OK = "N", ERROR_MSG = ex.Message });
                            }
                        }
                        // The item is added to saveList in both modes, but the list is read only
                        // when isBatch is true.
                        saveList.Add(item);
                    }

                    // Batch mode makes one commit for all vendors that mapped successfully. A
                    // commit failure is reported with the same message for each of them.
                    if (isBatch && saveList.Count > 0)
                    {
                        try
                        {
                            if (addlist.Count > 0)
                            {
                                uow.DataContext.vendors.AddRange(addlist);
                            }
                            uow.Commit(true);
                            foreach (VendorEditDTO item in saveList)
                            {
                                result.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = item.VENDOR_ID, IS_OK = "Y", ERROR_MSG = "" });
                            }
                        }
                        catch (Exception ex)
                        {
                            foreach (VendorEditDTO item in saveList)
                            {
                                result.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = item.VENDOR_ID, IS_OK = "N", ERROR_MSG = ex.Message });
                            }
                        }
                    }

                    // The vendor cache is cleared whenever objList was non-empty, regardless of
                    // how the commits turned out.
                    CacheMethod.ClearCache<vendor>(false, WhConfigDto);
                }
            }

            return result;
        }
        #endregion

    }
}
