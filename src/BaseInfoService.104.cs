/*
 * Copies selected sys_setting rows from the warehouse in the current session into one or more
 * other warehouses, inserting rows the target lacks and overwriting rows it already has. The
 * public entry point splits the id lists, batches the setting ids per target warehouse and hands
 * each batch to the five-argument copy method. That method opens one scope per database and
 * commits each id in its own transaction. Each id yields a SyncResult, and these are folded back
 * into a single message string, which is empty when nothing failed.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.SDK.Query;
using SCM.Contract.Common;
using SCM.Contract.WebWork;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Both arguments are comma-separated lists, and empty entries are dropped. The return
        /// value is an empty string on full success. Otherwise it is a formatted summary, or only
        /// the joined general error messages.
        /// </summary>
        public string SaveWhCopyInfoForSysSetting(string sysSettingids, string whids)
        {
            // Despite its name, this collects successful results as well as failures. Rows tied to
            // one setting carry that id in DATA_LINE_ID, while general errors leave it empty.
            List<SyncResult> ErrorList = new List<SyncResult>();
            try
            {
                List<BaseInfoService.SyncDelegate> Tasks = new List<BaseInfoService.SyncDelegate>();
                List<List<object>> SyncItems = new List<List<object>>();
                List<WHConfigQueryDTO> fromWhConfigDtos = new List<WHConfigQueryDTO>();
                List<IAsyncResult> Syncs = new List<IAsyncResult>();
                List<string> destWhIds = whids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                List<object> listIds = sysSettingids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList<object>();
                foreach (string destwhid in destWhIds)
                {
                    // fromWhConfigDto holds the target warehouse here. It is passed below as the
                    // destination argument.
                    WHConfigQueryDTO fromWhConfigDto = CommonMethod.GetWHConfigByWHGID(destwhid);
                    // sync is the batch count handed to DivideEqually. For example, 10 ids with a
                    // thread count of 4 gives 10 / 4 = 2 by integer division. With 3 ids and a
                    // thread count of 4, the condition is false and sync stays 1.
                    int sync = 1;
                    if (listIds.Count > CacheMethod.GetWhThreadCount(destwhid, false))
                    {
                        sync = listIds.Count / CacheMethod.GetWhThreadCount(destwhid, false);
                    }
                    List<object> parameter = new List<object>();
                    BatchProcess<object> batchProcess = new BatchProcess<object>(null, listIds.Count);
                    batchProcess.Reset(listIds);
                    batchProcess.DivideEqually(sync);
                    // Each GetProcessData call adds one chunk of ids to parameter, so parameter
                    // holds one element per batch.
                    while (!batchProcess.IsProcessEnd)
                    {
                        parameter.Add(batchProcess.GetProcessData());
                    }
                    List<object> batchResult = CommonMethod.ThreadExecLimit<object>(parameter, true, 0);
                    // The source is the warehouse held in the current session, read once here
                    // rather than in each batch callback.
                    WHConfigQueryDTO currentConfigDto = CommonMethod.GetConvertWhModel(CommonHelper.GetWarehouseFromSession());

                    // Each batch is copied by the five-argument overload from the session
                    // warehouse (currentConfigDto) into the target warehouse (fromWhConfigDto).
                    // The login user and session id are passed so the copy method can set them
                    // itself.
                    List<SyncResult> list = MultiTaskFactory.GetResult<object, SyncResult>(batchResult, delegate (object item, int index)
                    {
                        return this.SaveWhCopyDataForSysSetting(item as List<object>, currentConfigDto, fromWhConfigDto, UserContext.GetLoginUser(), UserContext.GetUserSessionID());
                    }, null);
                    ErrorList.AddRange(list);
                }

            }
            catch (Exception ex)
            {
                // Any exception outside the per-setting copy lands here with an empty
                // DATA_LINE_ID, which marks it as a general error below. Warehouses after the
                // failing one are then not processed.
                ErrorList.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = "",
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = string.Format(C.R("BaseInfoService_000129"), ex.Message)
                });
            }
            // Per-setting failures are told apart from general ones only by whether DATA_LINE_ID
            // is filled. The copy method always fills it with the non-empty id.
            List<SyncResult> sysSettingErrorDatas = ErrorList.Where((SyncResult w) => w.IS_OK == "N" && w.DATA_LINE_ID != "").ToList<SyncResult>();
            List<SyncResult> fromErrorDatas = ErrorList.Where((SyncResult w) => w.IS_OK == "N" && w.DATA_LINE_ID == "").ToList<SyncResult>();
            if (sysSettingErrorDatas.Count > 0)
            {
                List<SyncResult> sysSettingSuccessDatas = ErrorList.Where((SyncResult w) => w.IS_OK == "Y" && w.DATA_LINE_ID != "").ToList<SyncResult>();
                // ErrorList.Count minus the general errors equals the number of per-setting
                // results. The two message groups are each joined with ";" and then placed
                // directly after one another with no separator between them.
                return string.Format(C.R("BaseInfoService_000125"), ErrorList.Count - fromErrorDatas.Count, sysSettingSuccessDatas.Count, sysSettingErrorDatas.Count, string.Join(";", (from s in sysSettingErrorDatas
                                                                                                                                                                                             select s.ERROR_MSG).ToArray<string>()) + string.Join(";", (from s in fromErrorDatas
                                                                                                                                                                                                                                                        select s.ERROR_MSG).ToArray<string>()));
            }
            // This is reached only when no individual setting failed. Only the general error
            // messages are returned.
            if (fromErrorDatas.Count > 0)
            {
                return string.Join(";", (from s in fromErrorDatas
                                         select s.ERROR_MSG).ToArray<string>());
            }
            return string.Empty;
        }

        /// <summary>
        /// Uses the session warehouse as the source and WhConfigDto as the target, then delegates
        /// to the five-argument overload.
        /// </summary>
        public List<SyncResult> SaveWhCopyDataForSysSetting(List<object> obj, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            WHConfigQueryDTO convertWhModel = CommonMethod.GetConvertWhModel(CommonHelper.GetWarehouseFromSession());
            return SaveWhCopyDataForSysSetting(obj, convertWhModel, WhConfigDto, loginUser, userssid);
        }
        /// <summary>
        /// Copies each id in obj from fromWhConfigDto's database into WhConfigDto's database. It
        /// returns one SyncResult per id, with DATA_ID set to the target warehouse name.
        /// </summary>
        public List<SyncResult> SaveWhCopyDataForSysSetting(List<object> obj, WHConfigQueryDTO fromWhConfigDto ,WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // This runs on worker threads from the batch executor, so the caller's login user and
            // session are set here before any repository is used.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> result = new List<SyncResult>();
            // The source scope supplies a repository only for reading source rows. Only the target
            // unit of work is committed.
            using (IWorkContextScope scopeFrom = UnityTool.GetCreateChildContainer(fromWhConfigDto))
            {
                CrudRepository<sys_setting> fromrepository = scopeFrom.Resolve<CrudRepository<sys_setting>>();
                UnitOfWork<scmwmsContext> fromunitOfWork = scopeFrom.Resolve<UnitOfWork<scmwmsContext>>();
                using (IWorkContextScope scopeTo = UnityTool.GetCreateChildContainer(WhConfigDto))
                {
                    CrudRepository<sys_setting> repository = scopeTo.Resolve<CrudRepository<sys_setting>>();
                    UnitOfWork<scmwmsContext> tounitOfWork = scopeTo.Resolve<UnitOfWork<scmwmsContext>>();

                    foreach (object s in obj)
                    {
                        var selectConfigId = s.ToString();

                        // Each id gets its own ReadCommitted transaction on the target context, so
                        // one failing id does not undo the ids copied before it.
                        IDbContextTransaction trans = tounitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                        try
                        {

                            // Despite the name fromConfigEntry, this lookup reads from the target
                            // repository. A non-null result means the setting already exists in
                            // the target and is updated instead of inserted.
                            sys_setting fromConfigEntry = repository.GetByID(new object[] { selectConfigId });
                            if (fromConfigEntry != null)
                            {
                                // The source row's values are mapped onto the tracked target
                                // entity, and the update stamp is then set to the copying user.
                                sys_setting entity = CommonMethod.MapData<sys_setting, sys_setting>(fromrepository.GetByID(new object[] { selectConfigId }), fromConfigEntry, null, "", false, false, true, false);
                                entity.UPDATED_BY = loginUser.UserID;
                                entity.UPDATED_DATE = new DateTime?(DateTime.Now);
                                repository.Update(entity);

                            }
                            else
                            {
                                // A missing target row is built from a fresh sys_setting and
                                // filled by AutoFillModelData before it is inserted.
                                sys_setting entity = CommonMethod.MapData<sys_setting, sys_setting>(fromrepository.GetByID(new object[] { selectConfigId }), new sys_setting(), null, "", false, false, true, false);
                                this.AutoFillModelData(entity);
                                repository.Insert(entity);
                            }
                            // The unit of work saves the changes first, and the database
                            // transaction is committed after that.
                            tounitOfWork.Commit(true);
                            trans.Commit();
                            result.Add(new SyncResult
                            {
                                WH_ID = "",
                                DATA_ID = WhConfigDto.WH_NAME,
                                DATA_LINE_ID = selectConfigId,
                                IS_OK = "Y",
                                ERROR_MSG = ""
                            });
                        }
                        catch (Exception ex)
                        {
                            // The target context is shared by every id in the loop. Detaching all
                            // tracked entries keeps the failed entity from being saved again by
                            // the next id's commit.
                            trans.Rollback();
                            foreach (var entry in tounitOfWork.DataContext.ChangeTracker.Entries().ToList())
                            {
                                entry.State = EntityState.Detached;
                            }
                            // The error message starts with the target warehouse name, followed by
                            // the exception text.
                            result.Add(new SyncResult
                            {
                                WH_ID = "",
                                DATA_ID = WhConfigDto.WH_NAME,
                                DATA_LINE_ID = selectConfigId,
                                IS_OK = "N",
                                ERROR_MSG = string.Format(C.R("BaseInfoService_000130"), WhConfigDto.WH_NAME) + ex.Message
                            });
                        }
                    }
                }
            }
            // Results come back in the same order as the ids in obj.
            return result;
        }
    }
}
