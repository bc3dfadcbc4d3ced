/*
 * Saves one custom (UDF) button setting for an inventory process and copies owner information from
 * one owner to others. SaveInvSettingUdf checks button names for clashes, then either updates the
 * stored button or inserts it together with a new step row at a chosen sequence position. It
 * commits, rebuilds the process's INV_OPERATION_FLOW text from the step rows and commits again.
 * SaveCopyInfo pairs each target owner with the source, groups the pairs into batches run through
 * MultiTaskFactory and turns the SyncResult rows into a message. Both methods return an empty
 * string on success and message text otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using System.Data.Common;

using Dapper;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http;
using Panda.DynamicWebApi.Attributes;
using Panda.DynamicWebApi;

using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.IOCProvider;
using Quantum.Framework.Utility;
using Quantum.Framework.Tools;
using Quantum.FrameWorkCore.Data;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Logging;
using Quantum.FrameWorkCore.Config;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.BaseClass.Repositories;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Command.Options;

using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.DisplayModel;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.Contract.Common;
using SCM.WMS7.Service.Common;
using SCM.Contract.Mobile;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService
    {
        /// <summary>
        /// 保存库存参数-UDF 按钮配置
        /// </summary>
        /// <param name="invpsguid"></param>
        /// <param name="invudfDto"></param>
        /// <returns></returns>
        public string SaveInvSettingUdf(string invpsguid, OwnerInvSettingUdfEditDTO invudfDto)
        {
            // Used twice: as the gap added to the highest existing step code for a new step, and
            // as the amount by which later rows' SEQ_NO are shifted to open a slot.
            int stepFactor = 10;//执行步骤号因子

            unity.Resolve<CrudRepository<owner_inv_setting>>();

            CrudRepository<owner_inv_setting_list> invsettinglistRepo = unity.Resolve<CrudRepository<owner_inv_setting_list>>();

            CrudRepository<owner_inv_setting_udf> invsettingudfRepo = unity.Resolve<CrudRepository<owner_inv_setting_udf>>();

            UserContext.GetLoginUser();

            CacheManager.GetCache();
            // The session warehouse supplies WH_ID for new rows; without one, WH_ID is left empty.
            DTO_WMS_WAREHOUSE_INFO sW = CommonHelper.GetWarehouseFromSession();

            // All buttons of this process are loaded once, and the name checks below run in memory
            // against this list.
            var udfsettingList = invsettingudfRepo.GetByQuery(q => q.INV_PS_GUID == invpsguid);
            owner_inv_setting_udf existSettingInDb = null;
            // A matching BUTTON_NAME or REV_BUTTON_NAME among this process's other buttons rejects
            // the save, and this check runs before the update branch too; empty names are skipped.
            if (!string.IsNullOrEmpty(invudfDto.BUTTON_NAME))
            {
                // Excluding the DTO's own GUID lets an existing button be saved again with its
                // names unchanged.
                existSettingInDb = udfsettingList.Where(q => q.BUTTON_NAME == invudfDto.BUTTON_NAME && q.GUID != invudfDto.GUID).FirstOrDefault();
            }
            if (existSettingInDb == null && !string.IsNullOrEmpty(invudfDto.REV_BUTTON_NAME))
            {
                existSettingInDb = udfsettingList.Where(q => q.REV_BUTTON_NAME == invudfDto.REV_BUTTON_NAME && q.GUID != invudfDto.GUID).FirstOrDefault();
            }
            if (existSettingInDb != null)
            {
                // Returns the resource text instead of throwing; nothing has been written at this
                // point.
                return C.R("TradePartner_000007");
            }

            // A GUID already stored selects the update path; any other GUID goes to the insert
            // path.
            owner_inv_setting_udf udfsettingModel = invsettingudfRepo.GetByID(invudfDto.GUID);
            if (udfsettingModel != null)
            {
                // Mapping comes first so that AutoFillModelData runs afterwards and its values are
                // not replaced by the DTO's.
                WmsAutoMapper.Mapper.Map(invudfDto, udfsettingModel);
                this.AutoFillModelData(udfsettingModel);

                invsettingudfRepo.Update(udfsettingModel);
            }
            else
            {
                // Materialised once: the same in-memory rows drive the step code, the
                // duplicate-description check and the sequence shift.
                var existLine = invsettinglistRepo.GetByQuery(q => q.INV_PS_GUID == invpsguid).ToList();
                // New steps are numbered 10 past the highest existing step code, e.g. a max of 150
                // gives 160, which is then raised to the floor of 170. Throws if the process has
                // no list rows.
                invudfDto.EXECUTE_STEP_CODE = existLine.Max(kk => kk.EXECUTE_STEP_SC) + stepFactor;
                if (invudfDto.EXECUTE_STEP_CODE < 170)
                {
                    invudfDto.EXECUTE_STEP_CODE = 170;
                }
                // A new button whose step description already exists among the process's step rows
                // is rejected before any write.
                var existBtnLine = existLine.FirstOrDefault(q => q.EXECUTE_STEP_DESCR == invudfDto.EXECUTE_STEP_DESCR);
                if (existBtnLine != null)
                {
                    return C.R("TradePartner_000008");
                }

                // The new row gets a fresh GUID in "N" format (32 hex digits, no hyphens) and is
                // bound to this process and warehouse.
                udfsettingModel = new owner_inv_setting_udf();
                WmsAutoMapper.Mapper.Map(invudfDto, udfsettingModel);
                udfsettingModel.GUID = Guid.NewGuid().ToString("N");
                udfsettingModel.INV_PS_GUID = invpsguid;
                udfsettingModel.WH_ID = sW != null ? sW.WH_GID : string.Empty;
                this.AutoFillModelData(udfsettingModel);

                // The new step is placed at the position of the step row whose SEQ_NO equals the
                // one mapped from the DTO; if no row matches, the insert is refused without
                // writing.
                var flowLine = existLine.FirstOrDefault(q => q.SEQ_NO == udfsettingModel.SEQ_NO);
                if (flowLine != null)
                {
                    var seqno = flowLine.SEQ_NO;
                    // The matched row and every later row move down by 10. For example, rows at
                    // 30, 40 and 50 with a target of 40 become 30, 50 and 60, and the new row
                    // takes 40.
                    foreach (var kk in existLine.Where(q => q.SEQ_NO >= seqno).ToList())
                    {
                        kk.SEQ_NO = kk.SEQ_NO + stepFactor;
                        invsettinglistRepo.Update(kk);
                    }

                    owner_inv_setting_list invsettinglistModel = new owner_inv_setting_list();
                    // The list row's numeric step code is parsed from the model's text step code,
                    // which the mapping at 112 filled from the DTO value computed above.
                    invsettinglistModel.EXECUTE_STEP_SC = int.Parse(udfsettingModel.EXECUTE_STEP_CODE);
                    invsettinglistModel.EXECUTE_STEP_DESCR = udfsettingModel.EXECUTE_STEP_DESCR;
                    invsettinglistModel.GUID = Guid.NewGuid().ToString("N");
                    invsettinglistModel.INV_PS_GUID = invpsguid;
                    invsettinglistModel.SEQ_NO = seqno;
                    invsettinglistModel.WH_ID = sW != null ? sW.WH_GID : string.Empty;
                    this.AutoFillModelData(invsettinglistModel);

                    // Both inserts and the shifted rows are committed together at 146.
                    invsettinglistRepo.Insert(invsettinglistModel);
                    invsettingudfRepo.Insert(udfsettingModel);
                }
                else
                {
                    return C.R("TradePartner_000010");
                }
            }

            // The button and step changes are committed before the flow text is rebuilt from the
            // step rows.
            WorkContextExtensions.CR<UnitOfWork<scmwmsContext>>(unity, _unitofWork).Commit(true);

            unity = UnityTool.GetUnityContainer();//重新改变一下unity的资源
            var repInvPS = unity.Resolve<CrudRepository<owner_inv_setting>>();
            var repInvPSLine = unity.Resolve<CrudRepository<owner_inv_setting_list>>();
            var inv = repInvPS.GetByID(invpsguid);
            if (inv != null)
            {
                // The flow text keeps only step rows whose code is not New, Cancelled or Closed,
                // ordered by SEQ_NO and joined by "-->", e.g. "Receive-->Putaway". If the process
                // row is missing, nothing is updated, but the commit still runs.
                var ops = repInvPSLine.GetByQuery(q => q.INV_PS_GUID == invpsguid && q.EXECUTE_STEP_SC != CommonStatus.New && q.EXECUTE_STEP_SC != CommonStatus.Cancelled && q.EXECUTE_STEP_SC != CommonStatus.Closed).OrderBy(k => k.SEQ_NO).ToList();
                inv.INV_OPERATION_FLOW = String.Join("-->", ops.Select(q => q.EXECUTE_STEP_DESCR).ToArray());
                repInvPS.Update(inv);
            }
            WorkContextExtensions.CR<UnitOfWork<scmwmsContext>>(unity, _unitofWork).Commit(true);

            return string.Empty;
        }

        /// <summary>
        /// 拷贝货主信息
        /// </summary>
        /// <param name="ownerids"></param>
        /// <param name="copyid"></param>
        /// <returns></returns>
        public string SaveCopyInfo(string ownerids, string copyid) {
            // The ids are comma separated and empty entries are dropped, so "A,,B" gives A and B.
            List<string> list = ownerids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

            var resultList = new List<SyncResult>();
            try
            {
                List<List<object>> ArrayList = new List<List<object>>();
          
                foreach (var item in list)
                {
                    // The source owner is skipped as a target. Repeated ids are not removed, so
                    // the same pair can be queued twice.
                    if (item != copyid)
                    {
                        ArrayList.Add(new List<object>() { item, copyid});
                    }
                }

                // Batch size is the pair count divided by the thread count, using integer
                // division, once the pairs outnumber the threads; otherwise each batch holds one
                // pair. For example, 10 pairs with 4 threads gives 2 per batch and 5 batches.
                int task = 1;//每次只创建几个task
                if (ArrayList.Count > CacheMethod.GetWhThreadCount(""))
                {
                    task = ArrayList.Count / CacheMethod.GetWhThreadCount("");
                }

                var list_data = new List<List<object>>();
                List<object> tlist = new List<object>();
                int sTask = 0;
                // sTask counts items in the current batch; when it reaches task, the batch is
                // closed and a new one starts with the current pair. With task 2 and 5 pairs this
                // gives [p1,p2], [p3,p4], [p5].
                for (int i = 0; i < ArrayList.Count; i++)
                {
                    if (sTask < task)
                    {
                        sTask++;
                        var sData = ArrayList[i];
                        tlist.Add(sData);
                    }
                    else
                    {
                        list_data.Add(tlist);
                        tlist = new List<object>();
                        sTask = 1;
                        var sData = ArrayList[i];
                        tlist.Add(sData);
                    }
                }
                // Adds the last, possibly partial, batch; with no pairs, list_data stays empty and
                // no work is run.
                if (tlist.Count > 0)
                {
                    list_data.Add(tlist);
                }

                // Each batch goes to SaveCopyData with the login user and session id, both read
                // inside the delegate for every batch.
                resultList.AddRange(MultiTaskFactory.GetResult<List<object>, SyncResult>(list_data, (data, index) =>
                {
                    return SaveCopyData(data, null, UserContext.GetLoginUser(), UserContext.GetUserSessionID());
                }, null));

            }
            catch (Exception e)
            {
                // Any exception adds one failure row with an empty DATA_LINE_ID, so it is counted
                // as an owner-level error below.
                resultList.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = copyid,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = string.Format(C.R("BaseInfoService_000124"), e.Message)
                });
            }

            // A failure with a DATA_LINE_ID is a line error; a failure without one is an
            // owner-level error.
            var resultErrList = resultList.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID != "").ToList();

            var resultErrOwIdList = resultList.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID == "").ToList();

            if (resultErrList.Count > 0)
            {
                var succ = resultList.Where(w => w.IS_OK == "Y" && w.DATA_LINE_ID != "").ToList();

                // The arguments are: all rows minus owner-level errors, successful lines, failed
                // lines, then the line error messages followed by the owner-level messages, each
                // joined by ";".
                return string.Format(C.R("BaseInfoService_000125"),
                    resultList.Count - resultErrOwIdList.Count, succ.Count, resultErrList.Count,
                    string.Join(";", resultErrList.Select(s => s.ERROR_MSG).ToArray()) + string.Join(";", resultErrOwIdList.Select(s => s.ERROR_MSG).ToArray()));
            }
            // When only owner-level errors exist, their messages alone are returned; with no
            // failures the result is empty.
            if (resultErrOwIdList.Count > 0)
            {
                return string.Join(";", resultErrOwIdList.Select(s => s.ERROR_MSG).ToArray());
            }
            return "";
        }
    }
}
