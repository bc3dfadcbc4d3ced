/*
 * Handles two kinds of SKU base-data work in a warehouse. The first removes replenishment settings
 * at locations that hold no stock. The second applies batches of SKU QC-exemption settings synced
 * into a branch warehouse. The replenishment helper works in the caller's work context and commits
 * each location's deletions itself. The two sync methods set the logical login user first, then
 * resolve their repositories and services from a child container built from the warehouse config.
 * They report outcomes as SyncResult entries instead of throwing: one entry per item for saves and
 * one per batch for deletes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Dapper;
using Quantum.FrameWorkCore.Dapper.Extensions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Dynamic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.WorkContext;
using SCM.Contract.Configration;
using SCM.Contract.Configration.IService;
using SCM.Contract.Log;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Enumerations;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.Cloud.Share.Util;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础资料服务类
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 逻辑删除商品对应补货设置
        /// <summary>
        /// For each location named in repEditDtoList, deletes the stored replenishment rows for
        /// this owner and SKU when that location has no positive inventory. If the location still
        /// has stock, its DTOs are pulled out of repEditDtoList instead. Returns null when setting
        /// SYS-10198 is off or locRepList is empty. Otherwise returns a map from each pulled DTO to
        /// the SKU ids found with stock there, which may be empty. The caller's list is changed in
        /// place.
        /// </summary>
        private Dictionary<SkuReplenishmentEditDTO, List<string>> FreeNoInvSkuReplenishment(string ownerId, string skuId, List<SkuReplenishmentEditDTO> repEditDtoList, List<sku_replenishment> locRepList, IWmsWorkContext unity)
        {
            #region 设置项
            //-解释-查询所有补货储位库存-没有库存进行逻辑删除(ROP大于等于0)
            if (CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10198")==false)
            {
                return null;
            }
            #endregion
            #region 查询逻辑删除
            if (locRepList == null || !(locRepList.Any()))
            {
                return null;
            }
            // These are resolved from the caller's context, so the deletions below are committed
            // through that context's unit of work.
            var crud = unity.Resolve<CrudRepositoryBase>();
            var invCommonMethod = unity.Resolve<InvCommonMethod>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();


            var locReps = new List<SkuReplenishmentEditDTO>();
            // Edits are handled per location. For example, three DTOs at LOC A and one at LOC B
            // give two groups, and each group is either cleared or set aside as a whole.
            var locGrpDic = repEditDtoList.GroupBy(p => p.LOC).ToDictionary(k => k.Key, v => v.ToList());
            var uploadSkuDic = new Dictionary<SkuReplenishmentEditDTO, List<string>>();
            foreach (var locGrp in locGrpDic)
            {
                // Rows are matched on the joined owner|^|SKU key, so only rows for the one owner
                // and SKU passed in are considered, never other rows in locRepList.
                var delRepList = locRepList.Where(p => string.Equals(p.OWNER_ID + "|^|" + p.SKU_ID, ownerId + "|^|" + skuId) && string.Equals(p.LOC, locGrp.Key)).ToList();
                if (delRepList != null && delRepList.Any())
                {
                    var ownerIds = delRepList.Select(p => p.OWNER_ID).Distinct().ToList();
                    var skuIds = delRepList.Select(p => p.SKU_ID).Distinct().ToList();

                    //查询有库存的储位
                    var noInvLoces = crud.GetByQuery<inv_sku_loc>(p => ownerIds.Contains(p.OWNER_ID) && skuIds.Contains(p.SKU_ID) && string.Equals(p.LOC, locGrp.Key) && p.INV_QTY > 0).ToList();
                    // With no stock, each matching row is logged as an SKU operation and then
                    // deleted. The deletions are committed right away for this location, before
                    // later groups are checked.
                    if (noInvLoces == null || !noInvLoces.Any())
                    {
                        foreach (var p in delRepList)
                        {
                            invCommonMethod.InventoryOperation(p.OWNER_ID + "|^|" + p.SKU_ID, OperationType.SKU, "成功".R(), "补货设置".R(), ("批量导入删除0库存补货位" + p?.LOC).R(), false, unity);
                            crud.Delete(p);
                        }

                        unitOfWork.Commit(true);
                    }
                    else
                    {
                        // Stock remains, so the stored rows stay and this location's DTOs are
                        // collected for removal from the incoming list. Each DTO is mapped to the
                        // stocked SKU ids for reporting.
                        locReps.AddRange(locGrp.Value);
                        //删除的商品缓存起来
                        foreach (var rep in locGrp.Value)
                        {
                            uploadSkuDic.Add(rep, noInvLoces.Select(p => p.SKU_ID).Distinct().ToList());
                        }
                    }
                }
            }

            if (locReps != null && locReps.Any())
            {
                // Runs after all groups are processed. repEditDtoList keeps only locations that
                // had no stored rows or whose rows were just deleted.
                repEditDtoList.RemoveAll(locReps);
            }
            #endregion
            return uploadSkuDic;
        }
        #endregion

        #region 批量同步

        /// <summary>
        /// 同步商品免检设置
        /// </summary>
        /// <param name="objList"></param>
        /// <param name="WhConfigDto"></param>
        /// <param name="loginUser"></param>
        /// <param name="userssid"></param>
        /// <returns></returns>
        private List<SyncResult> SyncSkuQcSetting(List<object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            List<SyncResult> syncResultList = new List<SyncResult>();

            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // WhConfigDto is passed by ref, so the helper can replace the caller's copy. Every
            // resolve below comes from this warehouse-scoped container and is released with it.
            using (var childScope = UnityTool.GetCreateChildContainer(ref WhConfigDto))
            {
                var unitOfWork = childScope.Resolve<UnitOfWork<scmwmsContext>>();
                var ownerCrud = childScope.Resolve<CrudRepository<owner>>();
                var skuCrud = childScope.Resolve<CrudRepository<sku>>();
                var skuQcCrud = childScope.Resolve<CrudRepository<sku_qc_setting>>();
                var skuQcService = childScope.Resolve<ISkuQcSettingService>();
                // A null or empty objList returns an empty list and clears no caches.
                if (objList != null && objList.Count > 0)
                {
                    List<SkuQcSettingEditDTO> skuQcSettingDtoList = objList.Select(p => (p as SkuQcSettingEditDTO).ToConvertValue<SkuQcSettingEditDTO>()).ToList();
                    List<string> ownerIds = skuQcSettingDtoList.Select(x => x.OWNER_ID).ToList();
                    List<string> skuIds = skuQcSettingDtoList.Select(x => x.SKU_ID).ToList();
                    // These are deferred, untracked queries. Each FirstOrDefaultAsync below runs a
                    // fresh lookup per item, blocking on Result, within the batch's owner and SKU
                    // ids.
                    var ownerInfoIQ = ownerCrud.GetQueryableByQuery(x => ownerIds.Contains(x.OWNER_ID)).AsNoTracking();
                    var skuInfoIQ = skuCrud.GetQueryableByQuery(x => ownerIds.Contains(x.OWNER_ID) && skuIds.Contains(x.SKU_ID)).AsNoTracking();
                    foreach (var item in skuQcSettingDtoList)
                    {
                        // Each item gets its own read-committed transaction, so a failure undoes
                        // only that item while earlier items stay committed.
                        using (var t = ((DbContext)unitOfWork.DataContext).Database.BeginTransaction(IsolationLevel.ReadCommitted))
                        {
                            try
                            {
                                // When the owner is missing, the item is recorded with IS_OK Y and
                                // a message and then skipped. The continue disposes the
                                // transaction before anything has been written.
                                if (ownerInfoIQ.FirstOrDefaultAsync(x => x.OWNER_ID == item.OWNER_ID).Result == null)
                                {
                                    syncResultList.Add(new SyncResult
                                    {
                                        WH_ID = WhConfigDto.WH_GID,
                                        DATA_ID = item.SKU_ID,
                                        IS_OK = "Y",
                                        ERROR_MSG = $"货主【{item.OWNER_ID}】在分仓中不存在".R()
                                    });
                                    continue;
                                }

                                // A missing SKU for that owner is handled the same way as a
                                // missing owner: a Y result with a message, and no write.
                                if (skuInfoIQ.FirstOrDefaultAsync(x => x.OWNER_ID == item.OWNER_ID && x.SKU_ID == item.SKU_ID).Result == null)
                                {
                                    syncResultList.Add(new SyncResult
                                    {
                                        WH_ID = WhConfigDto.WH_GID,
                                        DATA_ID = item.SKU_ID,
                                        IS_OK = "Y",
                                        ERROR_MSG = $"货品【{item.SKU_ID}】在分仓中不存在".R()
                                    });
                                    continue;
                                }
                                //主从分离 分仓信息置空
                                item.WH_ID = null;
                                // Upsert keyed on owner and SKU. A missing row is created from the
                                // DTO and inserted; an existing row is overwritten by mapping the
                                // DTO onto it. Both paths run AutoFillModelData and ConvertNULL
                                // before saving.
                                var skuModel = skuQcCrud.GetAsync(x => x.OWNER_ID == item.OWNER_ID && x.SKU_ID == item.SKU_ID).Result;
                                if (skuModel == null)
                                {
                                    skuModel = new sku_qc_setting();
                                    WmsAutoMapper.Mapper.Map(item, skuModel);
                                    AutoFillModelData(skuModel);
                                    CommonMethod.ConvertNULL(skuModel);
                                    skuQcCrud.InsertAsync(skuModel).Wait();
                                }
                                else
                                {
                                    WmsAutoMapper.Mapper.Map(item, skuModel);
                                    AutoFillModelData(skuModel);
                                    CommonMethod.ConvertNULL(skuModel);
                                    skuQcCrud.Update(skuModel);
                                }
                                // The unit of work is committed inside the open transaction before
                                // details are saved, so the setting row and its details are
                                // committed or rolled back together through t.
                                unitOfWork.Commit(true);
                                //有明细则保存明细//保存商品免检执行内容
                                if (item.Details != null && item.Details.Any())
                                {
                                    skuQcService.SaveDetails(item.Details);
                                }
                                t.Commit();

                                syncResultList.Add(new SyncResult
                                {
                                    WH_ID = WhConfigDto.WH_GID,
                                    DATA_ID = item.SKU_ID,
                                    IS_OK = "Y",
                                    ERROR_MSG = ""
                                });
                            }
                            catch (Exception e)
                            {
                                // Reset drops pending changes from the shared unit of work so the
                                // next item does not resend them. A failure during this cleanup is
                                // only logged at debug level, so the item still receives its N
                                // result.
                                try
                                {
                                    unitOfWork.Reset();
                                    t.Rollback();
                                }
                                catch (Exception innerEx)
                                {
                                    LogEx.LogDebug(innerEx.Message);
                                }
                                syncResultList.Add(new SyncResult
                                {
                                    WH_ID = WhConfigDto.WH_GID,
                                    DATA_ID = item.SKU_ID,
                                    IS_OK = "N",
                                    ERROR_MSG = e.Message
                                });
                            }
                        }
                    }
                    // Both caches are cleared once after the whole batch, even when some items
                    // failed.
                    CacheMethod.ClearCache<sku_qc_setting>(false, WhConfigDto);
                    CacheMethod.ClearCache<sku_qc_category_detail>(false, WhConfigDto);
                }
            }

            return syncResultList;
        }

        /// <summary>
        /// 同步商品免检设置--删除 
        /// </summary>
        /// <param name="objList"></param>
        /// <param name="WhConfigDto"></param>
        /// <param name="loginUser"></param>
        /// <returns></returns>
        private List<SyncResult> SyncDeleteSkuQcSetting(List<object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            List<SyncResult> syncResultList = new List<SyncResult>();

            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // A null or empty objList returns an empty list without creating the child container.
            if (objList != null && objList.Count > 0)
            {
                using (var childScope = UnityTool.GetCreateChildContainer(ref WhConfigDto))
                {
                    try
                    {
                        // Each element of objList is expected to be a List<string> of codes, and
                        // the lists are flattened into one. An element of another type becomes
                        // null, and the flattening then throws inside the try, giving an N result.
                        var delCodes = objList.SelectMany(p => p as List<string>).ToList();
                        // All codes go to a single Delete call, so the batch succeeds or fails as
                        // one. The single result carries no DATA_ID.
                        childScope.Resolve<ISkuQcSettingService>().Delete(delCodes);
                        syncResultList.Add(new SyncResult
                        {
                            WH_ID = WhConfigDto.WH_GID,
                            IS_OK = "Y"
                        });
                    }
                    catch (Exception e)
                    {
                        syncResultList.Add(new SyncResult
                        {
                            WH_ID = WhConfigDto.WH_GID,
                            IS_OK = "N",
                            ERROR_MSG = e.Message
                        });
                    }

                }

            }

            return syncResultList;
        }
        #endregion
    }
}
