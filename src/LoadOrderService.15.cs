/*
 * Allocates seals to a load order. It reads the load's current seal rows, leaving out IDs listed
 * in replaceStr, and splits them by SEAL_TYPE "10" and "20". It then compares each count with
 * dydata.SEAL_MAIN and dydata.SEAL_SIDE. For each shortfall, Allocation calls BuildLoadSeal, which
 * appends new load_seal rows, and then UpdateTmsSeal. SetIsUseingTmsSeal runs first, so
 * _isUseingTmsSeal is set before any build. The new rows are batch-inserted, and the load order is
 * logged on a background task.
 */
using Microsoft.CSharp.RuntimeBinder;
using Quantum.Framework;
using Quantum.Framework.WebApi;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.LinqEx;
using Quantum.FrameWorkCore.Tools;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Message.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api.TMS;
using SCM.WMS7.DTO.Config;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.SignalRMessageReportInfo;
using SCM.WMS7.DTOEx.Query;
using SCM.WMS7.DTOEx.Search;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.CommonMethods;
using SCM.WMS7.Service.Common.Interface;
using SCM.WMS7.Service.Common.Models;
using SCM.WMS7.Service.Common.Models.Http;
using SCM.WMS7.Service.Common.Models.Pdf;
using SCM.WMS7.Service.Common.Models.Tms;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Req.Load;
using SCM.WMS7.Service.Req.Query;
using SCM.WMS7.Service.Req.Search;
using SCM.WMS7.Service.Request.Query;
using SCM.WMS7.Service.Request.Search;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class LoadOrderService : BaseService, ILoadOrderService, IUdfEntity
    {
        public List<SyncResult> Allocation(string LoadID, dynamic dydata, List<string> replaceStr = null, string repSealIds = null)
        {
            List<SyncResult> syncResults = new List<SyncResult>();
            CrudRepositoryBase crudRepository = _unity.Resolve<CrudRepositoryBase>();
            // A null replaceStr becomes an empty list so that the Contains in the query and the
            // later AddRange calls both work.
            if (replaceStr == null)
            {
                replaceStr = new List<string> { };
            }
            // Seals named in replaceStr are left out of the count, so each one widens the
            // shortfall and gets a replacement row.
            var listloadseal = crudRepository.GetByQuery<load_seal>(d => d.LOAD_ID == LoadID && !replaceStr.Contains(d.SEAL_ID), true);
            var listMainLoadSeal = listloadseal?.FindAll(d => d.SEAL_TYPE == "10");
            var listSlaveLoadSeal = listloadseal?.FindAll(d => d.SEAL_TYPE == "20");
            List<load_seal> listloadsealAdd = new List<load_seal> { };
            // This stays 0 when the load has no seals, so new LINE_IDs start at 1.
            decimal maxIndex = 0;
            if (listloadseal != null && listloadseal.Count > 0)
            {
                maxIndex = listloadseal.Max(d => d.LINE_ID);
            }
            SetIsUseingTmsSeal();
            // Example: SEAL_MAIN 3 with one type "10" row gives MainCount 2. Main seals are
            // requested with type "1".
            if (listMainLoadSeal != null && dydata.SEAL_MAIN > listMainLoadSeal.Count)
            {
                var MainCount = (int)dydata.SEAL_MAIN - listMainLoadSeal.Count;
                IEnumerable<string> sealids = listloadseal.Select(d => d.SEAL_ID);
                // The load's current seal IDs join replaceStr, so the list handed to GetSealList
                // carries them too.
                replaceStr.AddRange(sealids);
                this.BuildLoadSeal(listloadsealAdd, replaceStr, "1", MainCount, LoadID, dydata, maxIndex, repSealIds);
                UpdateTmsSeal();
            }
            // Side seals are requested with type "0" and follow the same shortfall rule.
            if (dydata.SEAL_SIDE > listSlaveLoadSeal.Count)
            {
                var SlaveCount = (int)dydata.SEAL_SIDE - listSlaveLoadSeal.Count;
                IEnumerable<string> sealids = listloadseal.Select(d => d.SEAL_ID);
                IEnumerable<string> sealids1 = listloadsealAdd.Select(d => d.SEAL_ID);
                replaceStr.AddRange(sealids);
                replaceStr.AddRange(sealids1);
                // index is passed by value, so the main build did not advance maxIndex. Adding the
                // rows already built continues the numbering: maxIndex 2 plus 2 main rows starts
                // side LINE_IDs at 5.
                this.BuildLoadSeal(listloadsealAdd, replaceStr, "0", SlaveCount, LoadID, dydata, maxIndex + listloadsealAdd.Count, repSealIds);
                UpdateTmsSeal();
            }
            // If no rows were built, a single "N" result is returned and nothing is inserted.
            if (listloadsealAdd == null || listloadsealAdd.Count == 0)
            {
                syncResults.Add(new SyncResult { WH_ID = "", DATA_ID = LoadID, IS_OK = "N", ERROR_MSG = "分配失败:未找到可分配的封条".R() });
                return syncResults;
            }
            crudRepository.BatchInsert(listloadsealAdd.ToArray());
            syncResults.Add(new SyncResult { WH_ID = "", DATA_ID = LoadID, IS_OK = "Y", ERROR_MSG = "分配成功".R() });
            var GID = CommonMethod.GetWhGid(_unity);
            var user = UserContext.GetLoginUser();
            // The user and session are read here on the calling thread and captured by the
            // background task.
            string sessionId = UserContext.GetUserSessionID();

            var loadOrder = crudRepository.GetByID<load_order>(LoadID);
            var messageDto = WmsAutoMapper.Mapper.Map<load_order, LoadOrderEditDTO>(loadOrder);
            ScopedTask.Run(taskUnity =>
            {
                MessageTool.SaveEventLog("WMS", "WMS装货消息通知".R(), JsonConvert.JsonSerializer(messageDto, false),
                                    user, sessionId, null, null, loadOrder.LOAD_ID,
                                    loadOrder.LOAD_ID, whModel, false, false);
            });
            return syncResults;
        }

        /// <summary>
        /// Appends count-driven seal rows to listLoadSeal, numbering LINE_ID upward from index.
        /// </summary>
        private void BuildLoadSeal(List<load_seal> listLoadSeal, List<string> replaceStr, string sealType, int count, string loadId, dynamic dydata, decimal index, string repSealIds = null)
        {
            // A null result from GetSealList becomes an empty list so the ForEach at the end still
            // runs.
            var listseal = GetSealList(replaceStr, sealType, count, repSealIds) ?? new List<seal>();
            var sealTypeWms = ConvertSealTypeT2W(sealType);

            // In TMS mode, rows come from every entry of _tmsSeals, and listseal is not used for
            // rows.
            if (_isUseingTmsSeal)
            {
                _tmsSeals.ForEach(tmsSeal =>
                {
                    listLoadSeal.Add(new load_seal
                    {
                        LOAD_ID = loadId,
                        LINE_ID = ++index,
                        SEAL_ID = tmsSeal.Seal_No,
                        SEAL_SUBSTITUTE = tmsSeal.SealSubstitute,
                        SEAL_TYPE = sealTypeWms,
                        SEAL_ACTIVE = tmsSeal.Status,
                        CREATED_WHO = dydata.CREATED_WHO,
                        CREATED_TIME = dydata.CREATED_TIME,
                    });
                    // The seal's status is copied into SEAL_ACTIVE before it is overwritten with
                    // "10".
                    tmsSeal.Status = "10";
                });
            }
            else
            {
                listseal.ForEach(seal => listLoadSeal.Add(new load_seal
                {
                    LOAD_ID = loadId,
                    LINE_ID = ++index,
                    SEAL_ID = seal.SEAL_ID,
                    SEAL_TYPE = sealTypeWms,
                    CREATED_WHO = dydata.CREATED_WHO,
                    CREATED_TIME = dydata.CREATED_TIME,
                }));
            }
            // This runs in both branches and marks the seal objects in memory as used.
            listseal.ForEach(seal => seal.IS_USED = "Y");
        }
    }
}
