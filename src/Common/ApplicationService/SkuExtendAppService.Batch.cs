/*
 * Applies batches of SKU custom-attribute edit DTOs through a resolved SkuExtendService, placing
 * each unit of work between UnitOfWorkWrap.ProhibitCommit and this.Commit. The per-item methods
 * turn each failure into a SyncResult, so one bad row does not stop the batch. Refresh and
 * RefreshAsPossible instead replace every attribute row of an owner and SKU pair by calling
 * DeleteAll and then Create. Most paths run an optional request processor, held in a field and
 * installed through SetAdditionalProcess, on each DTO before Create or Edit. Most methods also
 * write a begin event log holding the warehouse id and the serialized input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using Quantum.Framework;
using SCM.WMS7.Service.SkuManage;
using SCM.WMS7.Service.Tools;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class SkuExtendAppService : AppServiceBase
    {
        /// <summary>
        /// Extra step run on each DTO before it reaches the service. It stays null until
        /// SetAdditionalProcess is called, and the ?. calls then skip it.
        /// </summary>
        private IRequestProcessor<SkuExtendEditDTO> addProcessor;

        public SkuExtendAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// Read from UserContext on every access, so each log call gets the current login user.
        /// UserSSID below works the same way for the session id.
        /// </summary>
        private DTO_LOGIN_USER_INFO User => UserContext.GetLoginUser();

        private string UserSSID => UserContext.GetUserSessionID();

        /// <summary>
        ///   同步创建
        /// </summary>
        /// <param name="datas"></param>
        public List<SyncResult> CreateAsPossible(List<SkuExtendEditDTO> datas)
        {
            var syncResults = new List<SyncResult>();
            // Despite its name, this flag only limits success entries. At most one IS_OK = Y
            // result is added, on the first item that commits, while every failure adds its own N
            // entry. With three items where the second fails, the list is [Y, N], so results
            // cannot be matched to items by position.
            var IS_ERROR_MSG_GET = false;

            var skuExtendService = Unity.Resolve<SkuExtendService>();
            // Logged once before the loop, with the whole input serialized as a string inside the
            // outer JSON object, so the record exists even if every item then fails.
            MessageTool.SaveBeginEventLog("WMS", C.R("货品自定义创建"),
                JsonConvert.SerializeObject(new
                {
                    WhId = CommonMethod.GetWhGid(Unity),
                    Datas = JsonConvert.SerializeObject(datas)
                }), User, UserSSID, null, null, null, null, null, true);


            foreach (var skuExtendEditDTO in datas)
            {
                try
                {
                    // Called again at the start of each item, so every item gets its own commit
                    // bracket. Commit below is reached only when the processor and Create both
                    // return without throwing.
                    UnitOfWorkWrap.ProhibitCommit();
                    addProcessor?.Exceute(skuExtendEditDTO);
                    skuExtendService.Create(skuExtendEditDTO);
                    this.Commit();
                    if (!IS_ERROR_MSG_GET)
                    {
                        syncResults.Add(new SyncResult() { IS_OK = "Y" });
                        IS_ERROR_MSG_GET = true;
                    }
                }
                catch (Exception e)
                {
                    // The failing DTO itself is returned in DATA with the exception message, so
                    // the caller can see which row failed.
                    syncResults.Add(new SyncResult() { IS_OK = "N", DATA = skuExtendEditDTO, ERROR_MSG = e.Message });
                }
            }

            return syncResults;
        }

        /// <summary>
        ///   同步编辑
        /// </summary>
        /// <param name="datas"></param>
        public List<SyncResult> EditAsPossible(List<SkuExtendEditDTO> datas)
        {
            var syncResults = new List<SyncResult>();
            var IS_ERROR_MSG_GET = false;

            var skuExtendService = Unity.Resolve<SkuExtendService>();
            MessageTool.SaveBeginEventLog("WMS", C.R("货品自定义编辑"),
                JsonConvert.SerializeObject(new
                {
                    WhId = CommonMethod.GetWhGid(Unity),
                    Datas = JsonConvert.SerializeObject(datas)
                }), User, UserSSID, null, null, null, null, null, true);

            // Same per-item flow and result rules as CreateAsPossible, but calls Edit instead of
            // Create.
            foreach (var skuExtendEditDTO in datas)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    addProcessor?.Exceute(skuExtendEditDTO);
                    skuExtendService.Edit(skuExtendEditDTO);
                    this.Commit();
                    if (!IS_ERROR_MSG_GET)
                    {
                        syncResults.Add(new SyncResult() { IS_OK = "Y" });
                        IS_ERROR_MSG_GET = true;
                    }
                }
                catch (Exception e)
                {
                    syncResults.Add(new SyncResult() { IS_OK = "N", DATA = skuExtendEditDTO, ERROR_MSG = e.Message });
                }
            }

            return syncResults;
        }

        /// <summary>
        ///   尽可能删除
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteAsPossible(List<string> ids)
        {
            var syncResults = new List<SyncResult>();
            var IS_ERROR_MSG_GET = false;

            var skuExtendService = Unity.Resolve<SkuExtendService>();
            // No event log is written here, and failures report the id in DATA_ID rather than a
            // DTO. The single-success rule of the flag above applies here too.
            foreach (var id in ids)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    skuExtendService.Delete(id);
                    this.Commit();
                    if (!IS_ERROR_MSG_GET)
                    {
                        syncResults.Add(new SyncResult() { IS_OK = "Y" });
                        IS_ERROR_MSG_GET = true;
                    }
                }
                catch (Exception e)
                {
                    syncResults.Add(new SyncResult() { IS_OK = "N", DATA_ID = id, ERROR_MSG = e.Message });
                }
            }

            return syncResults;
        }

        /// <summary>
        ///   刷新货品自定义属性信息
        /// </summary>
        /// <param name="datas"></param>
        public List<SyncResult> Refresh(List<SkuExtendEditDTO> datas)
        {
            var syncResults = new List<SyncResult>();
            var skuExtendService = Unity.Resolve<SkuExtendService>();
            MessageTool.SaveBeginEventLog("WMS", C.R("货品自定义创建"),
                JsonConvert.SerializeObject(new
                {
                    WhId = CommonMethod.GetWhGid(Unity),
                    Datas = JsonConvert.SerializeObject(datas)
                }), User, UserSSID, null, null, null, null, null, true);


            // Rows are grouped by owner and SKU. For example, rows (O1,S1), (O1,S1), (O1,S2) form
            // two groups, each replaced in its own unit of work, so one result is added per group
            // rather than per row.
            var ss = datas.GroupBy(a => new { OWNER_ID = a.OWNER_ID, SKU_ID = a.SKU_ID });
            foreach (var skuExtendEditDtos in ss)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();

                    // Every stored attribute row of the pair is removed before the group's rows
                    // are created, so the pair ends up holding exactly the rows in the group. If
                    // any Create throws, Commit is skipped for this group.
                    skuExtendService.DeleteAll(skuExtendEditDtos.Key.OWNER_ID, skuExtendEditDtos.Key.SKU_ID);

                    foreach (var skuExtendEditDTO in skuExtendEditDtos)
                    {
                        addProcessor?.Exceute(skuExtendEditDTO);
                        skuExtendService.Create(skuExtendEditDTO);
                    }

                    this.Commit();

                    syncResults.Add(new SyncResult() { IS_OK = "Y" });
                }
                catch (Exception e)
                {
                    // DATA carries the whole group of DTOs for the failed owner and SKU pair.
                    syncResults.Add(new SyncResult()
                    { IS_OK = "N", DATA = skuExtendEditDtos, ERROR_MSG = e.Message });
                }
            }

            return syncResults;
        }


        /// <summary>
        /// Replaces the attributes of a single owner and SKU pair in one unit of work. Unlike
        /// Refresh, nothing is caught, so an exception reaches the caller and Commit is not
        /// reached.
        /// </summary>
        public void RefreshAsPossible(List<SkuExtendEditDTO> datas)
        {
            // An empty list returns at once, with no delete, log or commit.
            if (datas.IsEmpty())
                return;

            var skuExtendService = Unity.Resolve<SkuExtendService>();
            // Must run before the first row is read. The pair taken from the first row drives
            // DeleteAll, which is only correct once all rows are known to share it.
            CheckSkuUnique(datas);
            var skuId = datas.FirstOrDefault().SKU_ID;
            var ownerId = datas.FirstOrDefault().OWNER_ID;

            UnitOfWorkWrap.ProhibitCommit();

            skuExtendService.DeleteAll(ownerId, skuId);
            // The log is written after DeleteAll and before the creates, inside the same unit of
            // work.
            MessageTool.SaveBeginEventLog("WMS", C.R("货品自定义创建"), JsonConvert.SerializeObject(new { WhId = CommonMethod.GetWhGid(Unity), Datas = JsonConvert.SerializeObject(datas) }), User, UserSSID, null, null, null, null, null, true);
            foreach (var copySkuExtendEditDTO in datas)
            {
                skuExtendService.Create(copySkuExtendEditDTO);
            }

            this.Commit();
        }
        private void CheckSkuUnique(List<SkuExtendEditDTO> datas)
        {
            // Counts distinct owner and SKU pairs. Rows (O1,S1) and (O1,S2) give two groups and
            // throw BusinessException, while any number of (O1,S1) rows pass.
            if (datas.GroupBy(g => new { g.OWNER_ID, g.SKU_ID }).Count() > 1)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("保存数据,货品,货主存在多个"));
            }
        }

        /// <summary>
        /// Replaces any earlier processor. The new one applies to later calls of every method that
        /// runs addProcessor.
        /// </summary>
        public void SetAdditionalProcess(IRequestProcessor<SkuExtendEditDTO> processor)
        {
            addProcessor = processor;
        }

        /// <summary>
        /// 导入货品自定义信息
        /// 货品自定义信息不用关联入库通知单逻辑, 是基础属性信息
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        public List<SyncResult> BatchImport(List<SkuExtendEditDTO> datas)
        {
            var syncResults = new List<SyncResult>();
            var skuExtendService = Unity.Resolve<SkuExtendService>();
            // ProhibitCommit is called once for the whole batch and Commit once after the loop, so
            // successful creates from all rows are committed together rather than one by one.
            UnitOfWorkWrap.ProhibitCommit();
            foreach (var skuExtendEditDTO in datas)
            {
                try
                {
                    addProcessor?.Exceute(skuExtendEditDTO);
                    skuExtendService.Create(skuExtendEditDTO);
                    // Unlike the AsPossible methods, each success adds its own Y entry carrying
                    // the DTO, so the list has one entry per input row in input order.
                    syncResults.Add(new SyncResult() { IS_OK = "Y", DATA = skuExtendEditDTO });
                }
                catch (Exception e)
                {
                    syncResults.Add(new SyncResult() { IS_OK = "N", DATA = skuExtendEditDTO, ERROR_MSG = e.Message });
                }
            }

            this.Commit();
            return syncResults;
        }
    }
}
