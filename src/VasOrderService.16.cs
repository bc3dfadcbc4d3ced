/*
 * Service operations for VAS orders. Pick-side actions (weighing, down-pick, deallocation,
 * distribution, assignment, barcode and LPN checks) mostly run a receive check on the order and
 * then call the BaseVasService method of the same name. Order lifecycle actions (release, confirm,
 * cancel, lock, finish) go through VasOrderCommonProcess. It loads the order only in an allowed
 * status, runs SetSyncResultStatus over its lines with an optional per-line callback, then
 * commits. Force-cancel and release read the order with Dapper, store a JSON snapshot of related
 * rows in wave_vas_flow_trans, and run database procedures on the shared connection. The Async
 * variants only run the synchronous method on the thread pool.
 */
using Nest;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using AutoMapper;
using Dapper;
using MySqlConnector;
using Newtonsoft.Json;
using Quantum.Framework.Infrastructure.LicenceManager;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BootStarp;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.DTO;
using Quantum.FrameWorkCore.Configration;
using Quantum.FrameWorkCore.Configration.ConfigrationEntry.Applications;
using Quantum.FrameWorkCore.Defaults;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExLog;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Web.Mvc;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.PrintCommon;
using SCM.WMS7.Service.WMS.WmsGridMethod;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.VAS;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using QPT.Applications.Module.WMS.Common;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.Service;
using SCM.WMS7.DTO.Other.WorkBench;
using SCM.WMS7.DTO.Other.WorkBench.QueryDTO;
using ActionType = SCM.WMS7.DTO.Other.WorkBench.QueryDTO.ActionType;
using SCM.WMS7.Service.WhConfig;
using SCM.WMS7.Service.WMS;
using SCM.WMS7.Service.LicencePageCounter.MiddlewareRef;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI.CommonTools;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.LicencePageCounter;

namespace SCM.WMS7.Service
{
    public partial class VasOrderService : BaseVasService, IVasOrderService
    {
        /// <summary>
        /// Delegate shape for a save handler: it takes an untyped payload, the login user, the
        /// userssid string and an optional warehouse config, and returns one SyncResult per item.
        /// </summary>
        public delegate List<SyncResult> SaveDelegate(object obj, DTO_LOGIN_USER_INFO loginUser, String userssid, WHConfigQueryDTO wh = null);

        #region VAS_PICK
        /// <summary>
        /// Weighs either one pick detail, when GUID is set, or every pick detail of the order named
        /// by VAS_ORDER_ID.
        /// </summary>
        [RfTrackCommitLog(BussnessType = "VAS_WEIGHT", ActionType = ActionType.Weigh)]
        public bool VasWeight(VasPickDetailSetWeightEditDTO pd)
        {
            // Stays false when neither GUID nor VAS_ORDER_ID is set, or when the order yields no
            // pick GUIDs.
            var res = false;
            // A set GUID takes precedence, and VAS_ORDER_ID is then ignored.
            if (pd.GUID != null)
            {
                res = base.VasWeight(pd);
            }
            else if (pd.VAS_ORDER_ID != null)
            {
                var pickGuids = GetVasPickGuids(pd.VAS_ORDER_ID);
                foreach (var pickGuid in pickGuids)
                {
                    // A new DTO is built for each pick, so each call carries its own GUID while
                    // the weight, quantity and LPN values come from the caller.
                    var vasDetailWT = new VasPickDetailSetWeightEditDTO()
                    {
                        GUID = pickGuid,
                        ACTUAL_WEIGHT_QTY = pd.ACTUAL_WEIGHT_QTY,
                        EA_WEIGHT = pd.EA_WEIGHT,
                        PICK_WEIGHT = pd.PICK_WEIGHT,
                        AVAILABLE_PICK_QTY = pd.AVAILABLE_PICK_QTY,
                        PICK_FROM_LPN = pd.PICK_FROM_LPN,
                        PICK_TO_LPN=pd.PICK_TO_LPN
                    };
                    // Each iteration overwrites res, so only the last pick's outcome is returned;
                    // for example, results true, false, true give true.
                    res = base.VasWeight(vasDetailWT);
                }
            }
            return res;
        }

        /// <summary>
        /// The receive check against vas_order_detail runs first, so an exception from it stops the
        /// down-pick before base.VasDownpick is reached.
        /// </summary>
        [RfTrackCommitLog(BussnessType = "VAS_DOWNPICK", ActionType = ActionType.None)]
        public bool VasDownpick(VasPickDistributeOperDTO pd)
        {
            CommonVasMethod.VasOrderReceiveCheck("vas_order_detail", pd.VAS_ORDER_ID);

            return base.VasDownpick(pd);
        }

        /// <summary>
        /// Deallocates a batch of pick work. An empty list returns at once, and a null list throws
        /// when Count is read.
        /// </summary>
        [RfTrackCommitLog(BussnessType = "VAS_DEALLOC", ActionType = ActionType.Undo)]
        public void VasDealloc(List<VasPickWorkDTO> VasPickWorkDTO)
        {
            if (VasPickWorkDTO.Count <= 0) return;
            // Every item's order is checked before any deallocation, so one failing order stops
            // the whole batch before base.VasDealloc runs.
            foreach (var item in VasPickWorkDTO)
            {
                CommonVasMethod.VasOrderReceiveCheck("vas_order_detail", item.VAS_ORDER_ID);
            }

            base.VasDealloc(VasPickWorkDTO);
        }

        /// <summary>
        /// Tracked under its own business type with default commit logging switched off. A null
        /// argument is ignored without error.
        /// </summary>
        [RfTrackCommitLog(BussnessType = "VAS_GETAVAILABLEQTY", DisableDefaultTrackCommitLog = true)]
        public void VasPickWorkGetAvailableQty(VasPickWorkDTO vasPickDetail)
        {
            if (vasPickDetail == null) return;
            CommonVasMethod.VasOrderReceiveCheck("vas_order_detail", vasPickDetail.VAS_ORDER_ID);
            
            base.VasPickWorkGetAvailableQty(vasPickDetail);
        }

        [RfTrackCommitLog(BussnessType = "VAS_DISTRIBUTE", ActionType = ActionType.Distribute)]
        public bool VasPickDetail(VasPickDetailSetDistributedEditDTO VasPickDetailSetDistributedEditDTO)
        {
            // FLAG false selects distribute in the shared base.VasPickDetail. The flag is written
            // onto the caller's DTO object.
            VasPickDetailSetDistributedEditDTO.FLAG = false;
            return base.VasPickDetail(VasPickDetailSetDistributedEditDTO);
        }

        [RfTrackCommitLog(BussnessType = "VAS_UNDISTRIBUTE", ActionType = ActionType.UnDistribute)]
        public bool VasPickDetailUnDistribute(VasPickDetailSetDistributedEditDTO VasPickDetailSetDistributedEditDTO)
        {
            // Calls the same base method as VasPickDetail, with FLAG true selecting undistribute.
            VasPickDetailSetDistributedEditDTO.FLAG = true;
            return base.VasPickDetail(VasPickDetailSetDistributedEditDTO);
        }

        [RfTrackCommitLog(BussnessType = "VAS_ASSIGNWORK", ActionType = ActionType.VasAssignWork)]
        public void VasPickAssignWork(List<VasPickAssignWorkEditDTO> VasPickAssignWorkEditDTO)
        {
            // Only the first entry's VAS_ORDER_ID goes through the receive check; the whole list
            // is then passed to the base method.
            if (VasPickAssignWorkEditDTO.Count <= 0) return;
            CommonVasMethod.VasOrderReceiveCheck("vas_order_detail", VasPickAssignWorkEditDTO[0].VAS_ORDER_ID);
            base.VasPickAssignWork(VasPickAssignWorkEditDTO);
        }

        #endregion

        #region 验证SKU

        /// <summary>
        /// Checks a SKU barcode and quantity against the order barcode inside a warehouse work
        /// context. The base method's return value is discarded and true is always returned, so a
        /// failed check reaches the caller only as an exception.
        /// </summary>
        [RfTrackCommitLog(BussnessType = "VAS_VALIDATE-SKU",
            DisableDefaultTrackCommitLog = true,
            WaybillNoProperty = "vasOrderBarcode")]
        public bool VasValidateSKU(string whGid, string trackNo, string vasOrderBarcode, string skuBarcode, decimal? qty, IWmsWorkContext _unity = null)
        {
            // ExecuteWhMethodInternal uses the supplied context when it is not null; otherwise it
            // opens a child container built from _whModel for the duration of the call.
            WhOperationExtensions.ExecuteWhMethodInternal(ref _whModel, _unity, temp =>
            {
                return base.VasValidateSKU(whGid, vasOrderBarcode, skuBarcode, qty, _unity);
            });
            return true;
        }

        #endregion

        #region 验证LPN
        /// <summary>
        /// Follows the same pattern as VasValidateSKU, for an LPN and its type: it always returns
        /// true, and failures surface only as exceptions.
        /// </summary>
        [RfTrackCommitLog(BussnessType = "VAS_VALIDATE-LPN",
            DisableDefaultTrackCommitLog = true,
            WaybillNoProperty = "vasOrderBarcode")]
        public bool VasValidateLpn(string whGid, string trackNo, string vasOrderBarcode, string lpn, string type, IWmsWorkContext _unity = null)
        {
             WhOperationExtensions.ExecuteWhMethodInternal(ref _whModel, _unity, temp =>
             {
                return base.VasValidateLpn(whGid, vasOrderBarcode, lpn, type, _unity);
              });
            return true;
        }
        #endregion

        #region 拣货人分配
        /// <summary>
        /// Assigns a picker unless STATUS_SC is 10, in which case it returns without calling the
        /// base method.
        /// </summary>
        public void VasPickAssign(VasPickDetailAssignWorkEditDTO vasPickAssign)
        {
            /*10为接收完成 */
            if (vasPickAssign.STATUS_SC == 10) return;
            base.VasPickAssign(vasPickAssign);
        }
        #endregion

        #region 验证集货LPN
        /// <summary>
        /// Validates a collection LPN for the order barcode under CommonMethod.WhOperation with the
        /// current _whModel. The result is always true, so errors come back as exceptions. The
        /// log's waybill number is taken from trackNo.
        /// </summary>
        [RfTrackCommitLog(BussnessType = "vasValidateCollectionLpn",
            DisableDefaultTrackCommitLog = true,
            WaybillNoProperty = "trackNo")]
        public bool VasValidateCollectionLpn(string whGid, string trackNo, string vasorderbarcode, string lpn, string flag)
        {
            CommonMethod.WhOperation(ref _whModel, temp =>
            {
                base.VasValidateCollectionLpn(whGid, vasorderbarcode, lpn, flag);
            });

            return true;
        }

        #endregion


        /// <summary>
        /// Manually assigns wave numbers to the pick details of the given orders. The whole batch
        /// is refused if any detail line already has a non-empty WAVE_NO. ValidateWavePick then
        /// runs, WAVE_NO is set on the pick details of every line, and one commit at the end saves
        /// them all.
        /// </summary>
        public void SetVasOrderWavePickInfo(List<string> ids)
        {
            string sql = @"Select Count(1) From vas_order_detail Where WAVE_NO is not null and WAVE_NO!='' And VAS_ORDER_ID in @ids";
            // cnt counts detail lines, not orders: two lines with a wave in the same order give 2.
            var cnt = _crud.DapperContext.QueryFirstOrDefault<int>(sql, new { ids });
            if (cnt > 0)
            {
                throw new BusinessException($"考核规则已启动波次分配,加工单不允许再进行手工生成波次！");
            }


            ValidateWavePick(ids);

            var list = _repo.FindEntities<vas_order_detail>(p => ids.Contains(p.VAS_ORDER_ID)).ToList();
            vas_pick_detail pc;
            foreach (var item in list)
            {
                // Pick details are matched to the detail line by order id and LINE_ID.
                var pickList = _repo.FindEntities<vas_pick_detail>(p => p.VAS_ORDER_ID == item.VAS_ORDER_ID && p.LINE_ID == item.LINE_ID).ToList();
                foreach (var p in pickList)
                {
                    pc = p;
                    //如果订单上已有 波次号，则 塞已有波次，如果没有塞系统默认波次
                    if (!string.IsNullOrWhiteSpace(item.WAVE_NO))
                    {
                        // Keeps the wave already on the detail line.
                        pc.WAVE_NO = item.WAVE_NO;
                    }
                    else
                    {
                        // Otherwise the wave number is the WMS_WAVE module's configured value
                        // followed by the current date as yyMMdd. With a configured value WV, the
                        // result is WV followed by two digits each for year, month and day.
                        var HEADER_WAVE_STR = CommonConfig.Image.Modules.Where(m => m.Value.Code == "WMS_WAVE").FirstOrDefault().Value.VALUE;
                        if (HEADER_WAVE_STR == null || HEADER_WAVE_STR.Trim() == "")
                        {
                            // Thrown before the commit, so updates queued for earlier picks are
                            // not committed by this method.
                            throw new BusinessException($"#BASE_000084#");
                        }
                        else
                        {
                            pc.WAVE_NO = HEADER_WAVE_STR + System.DateTime.Now.ToString("yyMMdd");
                        }
                    }
                    _repo.Update(pc);
                }
            }
            // Single commit after all pick rows have been updated.
            _unitofWork.Commit();
        }
        /// <summary>
        /// Queries VAS order details with JobStatus forced to ValidSubmitted, after applying the
        /// job-group validation read from configuration. With VAS_ORDER_ID set, it returns one
        /// ResultMsg holding the single ExecuteScalar row; otherwise it returns one ResultMsg
        /// holding the full ExecuteList result.
        /// </summary>
        public List<ResultMsg<VasDetailQueryDTO>> GetVasOrder(VasDetailQueryDTO model)
        {
            model.JobStatus = "ValidSubmitted";

            var validCondition = AfterWorkJobExcuteExtension.GetValidPId(model, 1);//通过配置方式获取作业分组配置值
            JobValidHepler.ValidFormGroup(model, validCondition);//处理分组验证情况

            if (!string.IsNullOrEmpty(model.VAS_ORDER_ID))
            {
                return new List<ResultMsg<VasDetailQueryDTO>>
                {
                    new ResultMsg<VasDetailQueryDTO>()
                    {
                        Content = new List<VasDetailQueryDTO>()
                        {
                            _queryProcessor.ExecuteScalar(model)
                        }
                    }
                };
            }
            else
            {
                return new List<ResultMsg<VasDetailQueryDTO>>
                {
                    new ResultMsg<VasDetailQueryDTO>()
                    {
                        Content = _queryProcessor.ExecuteList(model)
                    }
                };
            }
        }

        /// <summary>
        /// Runs GetVasOrder on the thread pool and boxes each ResultMsg as object.
        /// </summary>
        public async Task<List<object>> GetVasOrderAsync(VasDetailQueryDTO model)
        {
            return await Task.Run(() => GetVasOrder(model).Select(p => (object)p).ToList());
        }

        #region 方案发布与确认

        /// <summary>
        /// 方案发布
        /// </summary>
        /// <param name="vasOrderId"></param>
        /// <returns></returns>
        public async Task<List<SyncResult>> VasOrderConfirmAsync(string vasOrderId)
        {
            // Runs the synchronous release on a thread-pool thread; exceptions surface through the
            // awaited task.
            return await Task.Run(() => VasOrderConfirm(vasOrderId));
        }

        /// <summary>
        /// 方案发布
        /// </summary>
        /// <param name="vasOrderId"></param>
        /// <returns></returns>
        public List<SyncResult> VasOrderConfirm(string vasOrderId)
        {
            // Release is allowed only from "New"; the release runs once, for the first order line
            // that passes the checks in SetSyncResultStatus.
            var released = false;
            // ReleaseVasOrder runs before that line's inventory check in SetSyncResultStatus, and
            // its SyncResult is discarded. If no line has a pick detail, the order is not
            // released.
            return VasOrderCommonProcess(vasOrderId, new string[] { "New" }, false, (pick) =>
            {
                if (released) return;
                released = true;
                ReleaseVasOrder(vasOrderId);
            });
        }

        /// <summary>
        /// 方案确认
        /// </summary>
        /// <param name="vasOrderId"></param>
        /// <param name="isForceDel">强制确认</param>
        /// <returns></returns>
        public async Task<List<SyncResult>> VasOrderConfirmSubmittedAsync(string vasOrderId, string isForceDel)
        {
            return await Task.Run(() => VasOrderConfirmSubmitted(vasOrderId, isForceDel));
        }

        /// <summary>
        /// Confirms an order in Lock or Submitted status and then creates its wave. It first checks
        /// for an existing wave with SubId 2102, keyed by the order id.
        /// </summary>
        public List<SyncResult> VasOrderConfirmSubmitted(string vasOrderId, string isForceDel)
        {
            CheckerWaveCreatedHelper.CheckWaveExist(new CheckerWaveCreatedProcParamDto() { SubId = 2102, keys = new List<string>() { vasOrderId } });
            // The per-line callback reloads every detail entity of the order from the database,
            // once for each line that has a pick detail.
            var ResList = VasOrderCommonProcess(vasOrderId, new string[] { "Lock", "Submitted" }, false, (pick) =>
            {
                _repo.FindEntities<vas_order_detail>(f => f.VAS_ORDER_ID == vasOrderId)
                    .ToList().ForEach(f => _repo.Reload(f));
            });
            // With isForceDel Y, a Lock order also counts as valid here; otherwise only Submitted
            // does.
            var validStatus = isForceDel == "Y" ? new[] { "Lock", "Submitted" } : new[] { "Submitted" };
            var order = _repo.FindEntities<vas_order>(p => p.VAS_ORDER_ID == vasOrderId && validStatus.Contains(p.VAS_STATUS)).FirstOrDefault();
            // The wave step is skipped only when no order matches the valid statuses and at least
            // one line result is N. The counts are then logged and the results returned; for
            // example, 2 Y and 1 N gives #VAS_000304#:2,#VAS_000276#1. If no order matches but no
            // result is N, the wave is still created.
            if (order == null)
            {
                if (ResList.Any(i => i.IS_OK == "N"))
                {
                    _operationLogProcessor.UdfLog(new UdfOperationInfo()
                    {
                        BussnessId = vasOrderId,
                        OperationModule = OperationModule.VAS,
                        Status = CommonMethod.ConvertOperationStatus(ResList.Count(w => w.IS_OK == "Y"), ResList.Count(w => w.IS_OK == "N")),
                        OperationLog = $"#VAS_000304#:{ResList.Count(w => w.IS_OK == "Y")},#VAS_000276#{ResList.Count(w => w.IS_OK == "N")}"
                    });
                    return ResList;
                }
            }
            // Creates the wave for the order with an empty second argument and the VasOrder order
            // status.
            new OrderCreateWaveService(_unitofWork).CreateWaveForOrder(vasOrderId, "", OrderStatus.VasOrder);
            return ResList;
        }
        #endregion
        #region 取消方案
        /// <summary>
        /// Thread-pool wrapper over VasOrderCancel.
        /// </summary>
        public async Task<List<SyncResult>> VasOrderCancelAsync(string vasOrderId)
        {
            return await Task.Run(() => VasOrderCancel(vasOrderId));
        }

        /// <summary>
        /// 取消方案
        /// </summary>
        /// <param name="vasOrderId"></param>
        /// <returns></returns>
        public List<SyncResult> VasOrderCancel(string vasOrderId)
        {
            // Runs the shared status check, line checks and commit for an order in New, Lock or
            // Submitted status, with no per-line callback.
            return VasOrderCommonProcess(vasOrderId, new string[] { "New", "Lock", "Submitted" }, false);
        }
        #endregion
        #region 方案强制取消
        public async Task<List<SyncResult>> VasOrderForceCancelAsync(string vasOrderId)
        {
            // Wraps the single force-cancel result in a list.
            return await Task.Run(() => new List<SyncResult>() { VasOrderForceCancel(vasOrderId) });
        }

        /// <summary>
        /// 方案强制取消
        /// </summary>
        /// <param name="vasorderid"></param>
        /// <returns></returns>
        protected SyncResult VasOrderForceCancel(string vasorderid)
        {
            // Reads the order directly with Dapper. A missing order or blank id returns IS_OK Y
            // with OrderNo not found rather than an error.
            var sqlServer = @"select vo.* from vas_order vo Where vo.VAS_ORDER_ID = @vasorderid";
            var order =_crud.DapperContext.QueryFirstOrDefault<vas_order>(sqlServer,new { vasorderid });
            if (order == null || string.IsNullOrWhiteSpace(order.VAS_ORDER_ID))
                return new SyncResult() { DATA = vasorderid, IS_OK = "Y", ERROR_MSG = "OrderNo not found" };
           
            // Only Submitted or New orders can be force-cancelled; any other status throws before
            // any database change.
            CheckSubmittedAndNewStatus(order.VAS_STATUS);
            using (var conn = _crud.DapperContext.Connection as MySqlConnection)
            {
                #region 释放波次
                
                // Collects each pick detail of the order, joined to its detail line and shipping
                // order, with CANCEL_QTY exposed as VALID_AVAIABLE_QTY, as a snapshot for the wave
                // flow records.
                var query = $@" SELECT
                        vpd.CANCEL_QTY AS VALID_AVAIABLE_QTY,
                        vpd.LINE_ID,
                        vpd.ORDER_ID,
                        vpd.ORDER_TYPE,
                        vpd.SHIPPING_ORDER_ID,
                        vpd.VAS_DATE_A,
                        vpd.VAS_DATE_B,
                        vpd.VAS_DATE_C,
                        vpd.VAS_LOT_ATTR01,
                        vpd.VAS_LOT_ATTR02,
                        vpd.VAS_LOT_ATTR03,
                        vpd.VAS_LOT_ATTR04,
                        vpd.VAS_LOT_ATTR05,
                        vpd.VAS_LOT_ATTR06,
                        vpd.VAS_LOT_ATTR07,
                        vpd.VAS_LOT_ATTR08,
                        vpd.VAS_LOT_ATTR09,
                        vpd.VAS_LOT_ATTR10,
                        vpd.VAS_LOT_ATTR11,
                        vpd.VAS_LOT_ATTR12,
                        vpd.VAS_LOT_ATTR13,
                        vpd.VAS_LOT_ATTR14,
                        vpd.VAS_LOT_ATTR15,
                        vpd.VAS_LOT_ATTR16,
                        vpd.VAS_LOT_ATTR17,
                        vpd.VAS_LOT_ATTR18,
                        vpd.VAS_LOT_ATTR19,
                        vpd.VAS_LOT_ATTR20,
                        vpd.VAS_LOT_ATTR21,
                        vpd.VAS_LOT_ATTR22,
                        vpd.VAS_LOT_ATTR23,
                        vpd.VAS_LOT_ATTR24,
                        vpd.VAS_LOT_ATTR25,
                        vpd.VAS_LOT_ATTR26,
                        vpd.VAS_LOT_ATTR27,
                        vpd.VAS_LOT_ATTR28,
                        vpd.VAS_LOT_ATTR29,
                        vpd.VAS_LOT_ATTR30,
                        vpd.VAS_ORDER_ID,
                        vpd.VAS_LOT_ATTR23,
                        vpd.VAS_NO,
                        vpd.VAS_PICK_GUID,
                        vpd.VAS_POSITION_TYPE,
                        vpd.VAS_QTY,
                        vpd.VAS_TYPE,
                        vod.VAS_ORDER_ID AS VAS_ORER_ID,
                        vod.WAVE_NO,
                        so.SHIPPING_ORDER_ID
                    FROM
                        vas_pick_detail vpd
                        INNER JOIN vas_order_detail vod ON vpd.LINE_ID = vod.LINE_ID
                        AND vpd.VAS_ORDER_ID = vod.VAS_ORDER_ID
                        AND vpd.OWNER_ID = vod.OWNER_ID
                        AND vpd.SKU_ID = vod.SKU_ID
                        AND vpd.ORDER_ID = vod.ORDER_ID
                        AND vpd.ORDER_TYPE = vod.ORDER_TYPE
                        LEFT JOIN vas_finish_detail vfd ON vfd.LINE_ID = vod.LINE_ID
                        AND vfd.VAS_ORDER_ID = vod.VAS_ORDER_ID
                        AND vfd.OWNER_ID = vod.OWNER_ID
                        AND vfd.SKU_ID = vod.SKU_ID
                        AND vfd.ORDER_ID = vod.ORDER_ID
                        AND vfd.ORDER_TYPE = vod.ORDER_TYPE
                        INNER JOIN shipping_order so ON so.SHIPPING_ORDER_ID = vod.ORDER_ID
                        Where  vod.VAS_ORDER_ID=@vasOrderId
                   ";
                var dts = conn.Query(query,new{vasorderid});
                var query3 = @"SELECT * FROM  wave_vas_flow_trans Where VAS_ORDER_ID=@vasOrderId ";
                var dts3 = conn.Query<wave_vas_flow_trans>(query3,new{vasorderid});
                // When the order has wave_vas_flow_trans rows, each one gets the same JSON array
                // of the snapshot in COL4. With no rows, the snapshot is not stored.
                if(dts3!=null && dts3.Count()>0)
                {
                    var jsonStr = JsonConvert.SerializeObject(dts);
                    foreach(var item in dts3)
                    {
                        item.COL4 = jsonStr;
                    }
                    _repo.BatchUpdateWithReload(dts3);
                }
                #endregion
                #region 作废
                // MySQL applies single-table SET assignments left to right, so CANCEL_QTY receives
                // the already reduced VAS_QTY: VAS_QTY 10 and CANCEL_QTY 4 become 6 and 6.
                var sql = $@"update vas_pick_detail
                            set VAS_QTY = VAS_QTY - CANCEL_QTY, CANCEL_QTY=VAS_QTY
                            where LINE_ID = @lineId and VAS_ORDER_ID = @vasorderid";
                // Procedure call with the order id and Lock set to Y, run on the context's current
                // transaction.
                var sql1 = $@"call scmwms.VAS取消方案proc(@VasOrderId,@Lock);";
                // Also applied left to right: QTY takes CANCEL_QTY, then CANCEL_QTY takes that new
                // QTY, so QTY 10 and CANCEL_QTY 4 both end as 4.
                var sql2 = $@"update vas_order_detail 
                            set QTY = CANCEL_QTY, CANCEL_QTY = QTY
                            where VAS_ORDER_ID = @vasorderid";

                var param = new { lineId = 10042, vasorderid = vasorderid };

                conn.Execute(sql, param);
                conn.Execute(sql1, new { vasorderid, Lock="Y" }, _crud.DapperContext.Transaction);
                conn.Execute(sql2, new { vasorderid }, _crud.DapperContext.Transaction);
                #endregion 

            }

            // Each detail entity loaded through the repository gets VAS_QTY reduced by CANCEL_QTY
            // and CANCEL_QTY set to the result; for example, 10 and 4 become 6 and 6.
            var vasOrderDetails = _repo.FindEntities<vas_order_detail>(p => p.VAS_ORDER_ID == vasorderid).ToList();
            
            foreach (var detail in vasOrderDetails)
            {   
                detail.VAS_QTY =detail.VAS_QTY - detail.CANCEL_QTY;
                detail.CANCEL_QTY = detail.VAS_QTY;
                _repo.Update(detail);
            }

            // Pick detail entities get the same reduction, then one Commit(true) saves both sets.
            var vasPickDetails = _repo.FindEntities<vas_pick_detail>(p => p.VAS_ORDER_ID == order.VAS_ORDER_ID).ToList();
            vasPickDetails.ForEach(pick =>
            {
              pick.VAS_QTY = pick.VAS_QTY - pick.CANCEL_QTY;
              pick.CANCEL_QTY = pick.VAS_QTY;
              _repo.Update(pick);
            });
            _unitofWork.Commit(true);


            // The cancel log entry is written only once the commit has returned without throwing.
            _operationLogProcessor.CancelLog(vasorderid, OperationModule.VAS, "#commonprocess_000024#");
            return new SyncResult() { DATA = vasorderid, IS_OK = "Y", ERROR_MSG = "" };
        }

        /// <summary>
        /// 方案释放
        /// </summary>
        public async Task<List<SyncResult>> ReleaseVasOrderAsync(string vasorderid)
        {
            // Wraps the single release result in a list on a thread-pool thread.
            return await Task.Run(() => new List<SyncResult>() { ReleaseVasOrder(vasorderid) });
           
        }

        /// <summary>
        /// 方案释放
        /// </summary>
        /// <param name="vasorderid"></param>
        /// <returns></returns>
        protected SyncResult ReleaseVasOrder(string vasorderid)
        {
           
            // As in force-cancel, a missing order returns IS_OK Y with OrderNo not found.
            var sqlServer = @"select vo.* from vas_order vo Where vo.VAS_ORDER_ID = @vasorderid";
            var order =_crud.DapperContext.QueryFirstOrDefault<vas_order>(sqlServer,new { vasorderid });
            if (order == null || string.IsNullOrWhiteSpace(order.VAS_ORDER_ID))
                return new SyncResult() { DATA = vasorderid, IS_OK = "Y", ERROR_MSG = "OrderNo not found" };
            // Release requires the order to be Submitted or New; any other status throws.
            CheckSubmittedAndNewStatus(order.VAS_STATUS);
            // An order whose QTY and CANCEL_QTY are both 0 is reported with IS_OK Y and the
            // #CancelQtyNotMatchQty# message, and it is not released.
            if(order.CANCEL_QTY == 0 && order.QTY == 0)
            {
                return new SyncResult() { DATA = vasorderid, IS_OK = "Y", ERROR_MSG = $"{vasorderid} #CancelQtyNotMatchQty#" };
            }
            using (var conn = _crud.DapperContext.Connection as MySqlConnection)
            {
                #region 释放波次
                //插入wave_vas_flow_trans
                var query = $@"  SELECT
                                    sod.VALID_AVAIABLE_QTY,
                                    sod.LINE_ID,
                                    sod.ORDER_ID,
                                    sod.ORDER_TYPE,
                                    sod.SHIPPING_ORDER_ID,
                                    sod.VAS_DATE_A,
                                    sod.VAS_DATE_B,
                                    sod.VAS_DATE_C,
                                    sod.VAS_LOT_ATTR01,
                                    sod.VAS_LOT_ATTR02,
                                    sod.VAS_LOT_ATTR03,
                                    sod.VAS_LOT_ATTR04,
                                    sod.VAS_LOT_ATTR05,
                                    sod.VAS_LOT_ATTR06,
                                    sod.VAS_LOT_ATTR07,
                                    sod.VAS_LOT_ATTR08,
                                    sod.VAS_LOT_ATTR09,
                                    sod.VAS_LOT_ATTR10,
                                    sod.VAS_LOT_ATTR11,
                                    sod.VAS_LOT_ATTR12,
                                    sod.VAS_LOT_ATTR13,
                                    sod.VAS_LOT_ATTR14,
                                    sod.VAS_LOT_ATTR15,
                                    sod.VAS_LOT_ATTR16,
                                    sod.VAS_LOT_ATTR17,
                                    sod.VAS_LOT_ATTR18,
                                    sod.VAS_LOT_ATTR19,
                                    sod.VAS_LOT_ATTR20,
                                    sod.VAS_LOT_ATTR21,
                                    sod.VAS_LOT_ATTR22,
                                    sod.VAS_LOT_ATTR23,
                                    sod.VAS_LOT_ATTR24,
                                    sod.VAS_LOT_ATTR25,
                                    sod.VAS_LOT_ATTR26,
                                    sod.VAS_LOT_ATTR27,
                                    sod.VAS_LOT_ATTR28,
                                    sod.VAS_LOT_ATTR29,
                                    sod.VAS_LOT_ATTR30,
                                    so.VAS_ORDER_ID,
                                    so.VAS_LOT_ATTR23,
                                    so.VAS_NO,
                                    so.VAS_PICK_GUID,
                                    so.VAS_POSITION_TYPE,
                                    so.VAS_QTY,
                                    so.VAS_TYPE,
                                    sod.SHIPPING_ORDER_ID,
                                    sod.WAVE_NO
                                FROM
                                    shipping_order so 
                                    INNER JOIN shipping_order_detail sod ON so.SHIPPING_ORDER_ID = sod.SHIPPING_ORDER_ID
                                    INNER JOIN vas_order_detail vod ON vod.ORDER_ID = sod.SHIPPING_ORDER_ID
                                    and sod.LINE_ID = vod.LINE_ID
                                where vod.VAS_ORDER_ID=@vasorderid
                                ";
                // Snapshot of the shipping order lines behind each VAS detail line, matched on
                // order id and LINE_ID.
                var dts = conn.Query(query,new {vasOrderId = vasorderid});
                var query2 = @"SELECT * FROM  wave_vas_flow_trans Where VAS_ORDER_ID = @VasOrderId ";
                var dts2 = conn.Query<wave_vas_flow_trans>(query2,new{vasorderid});
                // The snapshot JSON goes into COL3 of every wave_vas_flow_trans row of the order,
                // while force-cancel writes COL4. Nothing is written when there are no such rows.
                if(dts2!=null && dts2.Count()>0)
                { 
                    var jsonStr = JsonConvert.SerializeObject(dts);
                    foreach(var item in dts2)
                    {
                        item.COL3 = jsonStr;
                    }
                    _repo.BatchUpdateWithReload(dts2);
                }
                #endregion
                #region 发布
                // The release procedure runs on the shared connection with a null transaction
                // argument.
                var sql = $@"call scmwms.VAS方案发布Proc(@vasorderid)";
                var param = new {vasorderid};
                conn.Execute(sql, param,null);
                #endregion
            }

            // Writes the release log entry, then returns success with an empty message and empty
            // extentdDATA.
            _operationLogProcessor.ReleaseLog(vasorderid, OperationModule.VAS, "#commonprocess_000022#");
            return new SyncResult() { DATA = vasorderid, IS_OK = "Y", ERROR_MSG = "", extentdDATA = "" };
        }
        #endregion

        /// <summary>
        /// Throws unless status equals the New name of AssignWorkStatus. The comparison is exact
        /// and case-sensitive.
        /// </summary>
        void CheckNewStatus(string status)
        {
            var validCancel = new[] { AssignWorkStatus.New.ToString() };
            if (!validCancel.Contains(status))
                throw new BusinessException(string.Format("#VAS_000053#", status));
        }

        /// <summary>
        /// Throws unless status is exactly Submitted; the message puts the status into its (Order
        /// Status:...) placeholder.
        /// </summary>
        void CheckSubmittedStatus(string status)
        {
            var valid = new[] { AssignWorkStatus.Submitted.ToString() };
            if (!valid.Contains(status))
                throw new BusinessException(string.Format("#InvalidStatus2Operation#(Order Status:{0})", status));
        }

        /// <summary>
        /// Accepts only Submitted or New as an exact match; null or any other value throws.
        /// </summary>
        void CheckSubmittedAndNewStatus(string status)
        {
            var valid = new[] { AssignWorkStatus.Submitted.ToString(), AssignWorkStatus.New.ToString()};
            if (!valid.Contains(status))
                throw new BusinessException(string.Format("#VAS_000006#", status));
        }

        #region 方案确认

        /// <summary>
        /// Thread-pool wrapper over VasOrderReleaseSubmitted.
        /// </summary>
        public async Task<List<SyncResult>> VasOrderReleaseSubmittedAsync(string vasOrderId)
        {
            return await Task.Run(() => VasOrderReleaseSubmitted(vasOrderId));
        }


        /// <summary>
        /// 方案锁定
        /// </summary>
        /// <param name="vasOrderId"></param>
        /// <returns></returns>
        public List<SyncResult> VasOrderReleaseSubmitted(string vasOrderId)
        {
            // Shared processing for an order in Lock or Submitted status, with no per-line
            // callback.
            return VasOrderCommonProcess(vasOrderId, new string[] { "Lock", "Submitted" }, false);
        }
        #endregion

        #region 强制完成

        /// <summary>
        /// Thread-pool wrapper over VasOrderFinishOver.
        /// </summary>
        public async Task<List<SyncResult>> VasOrderFinishOverAsync(string vasOrderId)
        {
            return await Task.Run(() => VasOrderFinishOver(vasOrderId));
        }

        public List<SyncResult> VasOrderFinishOver(string vasOrderId)
        {
            // Shared processing for an order in New or Submitted status, with no per-line
            // callback.
            return VasOrderCommonProcess(vasOrderId, new string[] { "New", "Submitted" }, false);
        }
        #endregion
        #region 官网对接-加工单拣货需求
        /// <summary>
        /// 业务 vas官网对接-加工单拣货需求(整采零售接口)激励等功能 
        /// </summary>
        /// <param name="dm"></param>
        /// <returns></returns>
        public List<VasDispatchDataDTO> VasDispatchData(vas_pick_work dm)
        {
            // Both the order id and the owner id must be non-blank, and each missing one throws
            // its own message.
            if (string.IsNullOrWhiteSpace(dm.VAS_ORDER_ID))
                throw new BusinessException("#VAS_000009#");
            if (string.IsNullOrWhiteSpace(dm.OWNER_ID))
                throw new BusinessException("#VAS_000282#");

            // Returns every vas_pick_work row for that order and owner, with RF_USERNAME also
            // returned as USER_ID; no rows gives an empty list.
            var sql = "Select *,log.RF_USERNAME as USER_ID from vas_pick_work log Where log.VAS_ORDER_ID=@VAS_ORDER_ID and log.OWNER_ID=@OWNER_ID";
            var res = _crud.DapperContext.Query<VasDispatchDataDTO>(sql, new { VAS_ORDER_ID = dm.VAS_ORDER_ID, OWNER_ID = dm.OWNER_ID });

            return res.ToList();
        }
        #endregion

        /// <summary>
        /// Core of the order lifecycle actions. On the synchronous path it loads the order only
        /// when its status is in validStatus, returning an empty list otherwise. It then builds the
        /// per-line results through SetSyncResultStatus, which calls action, may throw for a single
        /// fully cancelled line, and commits. With isAsync true, it returns immediately and does
        /// the same work in the background.
        /// </summary>
        protected List<SyncResult> VasOrderCommonProcess(string vasOrderId, string[] validStatus, bool isAsync, Action<vas_order_detail> action = null)
        {
            ICommitLogAction commitLogAction = null;
            List<SyncResult> ResList;
            if (isAsync)
            {
                // 必须先处理完成，否则Dispose会执行完，从而复制不到数据了
                commitLogAction = CopyCommitLogContext();
                // The async path returns this one-slot list at once with a null entry. The
                // background task fills slot 0 later, so the caller sees null unless it reads the
                // list after the task finishes.
                ResList = new List<SyncResult>() { null };
                Task.Run(async () =>
                {
                    using (commitLogAction)
                    {
                        await Task.Delay(70);
                        try
                        {
                            // The recursive call with isAsync false does the real work, and only
                            // its first result is kept.
                            ResList[0] = VasOrderCommonProcess(vasOrderId, validStatus, false, action).FirstOrDefault();
                        }
                        catch (Exception ex)
                        {
                            // On failure, the error goes into the result list, and the copied
                            // commit-log context writes the message, the request and the
                            // serialized results to the database.
                            WMSExceptionHelper.SetSyncResult(ResList, vasOrderId, ex);
                            commitLogAction.ExceptionMsg = $"Async Dispose Exception:{ex.Message}";
                            commitLogAction.Request = vasOrderId;
                            commitLogAction.Response = CommonMethod.SerializeObject(ResList);
                            commitLogAction.CommitLogDb();
                        }
                    }
                });
            }
            else
            {
                // The status filter is applied in the query, so an order in another status yields
                // an empty result list rather than an exception.
                var order = _repo.FindEntities<vas_order>(p => p.VAS_ORDER_ID == vasOrderId && validStatus.Contains(p.VAS_STATUS)).FirstOrDefault();
                if (order == null)
                    return new List<SyncResult>();
                // cntMinus counts lines with nothing left after cancellation, where QTY -
                // CANCEL_QTY <= 0; for example, QTY 5 with CANCEL_QTY 5 counts.
                var cntMinus = order.VasOrderDetail.Count(w => w.QTY - w.CANCEL_QTY <= 0);
                var cnt = order.VasOrderDetail.Count();

                // The throw below applies only when the order has exactly one line, that line is
                // fully cancelled and the first result is N. In that case, codes 6503 and 6499
                // become the #6503# message, and any other code is passed through with the order
                // id.
                ResList = SetSyncResultStatus(order, action);

                // 只有一条数据时报错，要不然前端就不报错了
                // 注意这里不用GetLastException，因为即时报错，前端也不会提示
                if (cntMinus == cnt && cnt == 1 && ResList[0].IS_OK == "N")
                {
                    //6503 订单明细取消数量不可满足订单数量,请重新操作
                    // 6499 任务已完成或已取消
                    // 此特殊处理为方案完成时，已全部取消时，特殊处理，不返回订单不允许操作的提示
                    if (ResList[0].ERROR_MSG == "6503" || ResList[0].ERROR_MSG == "6499")
                    {
                        throw new BusinessException($@"{vasOrderId}:#6503#");
                    }
                    throw new BusinessException($@"{vasOrderId}:{ResList[0].ERROR_MSG}");
                }
                // Commit(true) runs after the checks; an exception thrown above skips it.
                _unitofWork.Commit(true);
            }
            return ResList;
        }

        /// <summary>
        /// Builds one SyncResult per line whose FINISH_QTY is 0. A line without a pick detail gets
        /// N with the unlocked-SKU tip. Otherwise the callback runs, the first pick detail is
        /// checked for VAS_PICK and VAS_ZI lines, and the line gets N with code 6503. Lines with a
        /// non-zero FINISH_QTY add nothing, so the list can be shorter than the order's lines.
        /// </summary>
        List<SyncResult> SetSyncResultStatus(vas_order order, Action<vas_order_detail> action = null)
        {
            var ResList = new List<SyncResult>();
            if (order == null)
            {
                // order is null in this branch, so DATA is null and the single result is Y.
                ResList.Add(new SyncResult() { DATA = order?.VAS_ORDER_ID, IS_OK = "Y", ERROR_MSG = "", extentdDATA = null });
                return ResList;
            }

            foreach (var detail in order.VasOrderDetail)
            {
                if (detail.FINISH_QTY != 0) continue;

                // Only the first pick detail of a line is used.
                var pick = detail.VasPickDetail.FirstOrDefault();
                if (pick == null)
                {
                    ResList.Add(new SyncResult() { DATA = detail.SKU_ID, IS_OK = "N", ERROR_MSG = wmsMessages.Tips.N服务已解锁SkuUnit, extentdDATA = null });
                    continue;
                }

                // The callback runs before the inventory check, so its effects happen even if the
                // check then throws.
                if (action != null) action(detail);
                // Lot lock defaults to on. When the warehouse config sets WH_IS_USE_LOT_LOCK, lot
                // lock is on only when that value equals the Lock enum name.
                var isLock = true;
                if (WHConfigQueryDTO.Current.WH_IS_USE_LOT_LOCK != null)
                {
                    isLock = WHConfigQueryDTO.Current.WH_IS_USE_LOT_LOCK == IS_USE_LOT_LOCKEnum.Lock.ToString();
                }

                // Only VAS_PICK and VAS_ZI lines get the inventory check; other order types go
                // straight to the result.
                switch (detail.ORDER_TYPE)
                {
                    case "VAS_PICK":
                        // The lotparam_new comes from mapping an empty PICK_FROM_LOCATION_DTO_UI.
                        // The lot, LPN, location, SKU, owner, the 32 lot attributes and the three
                        // lot dates are then copied from the pick.
                        var lotLoc = WmsAutoMapper.Mapper.Map<PICK_FROM_LOCATION_DTO_UI, lotparam_new>(new PICK_FROM_LOCATION_DTO_UI() { });//重新类型转换
                        lotLoc.FROM_LOT = pick.FROM_LOT;
                        lotLoc.FROM_LPN_ID = pick.FROM_LPN_ID;
                        lotLoc.FROM_LOC_ID = pick.FROM_LOC_ID;
                        lotLoc.SKU_ID = pick.SKU_ID;
                        lotLoc.OWNER_ID = pick.OWNER_ID;
                        lotLoc.LOT_ATTR01 = pick.LOT_ATTR01;
                        lotLoc.LOT_ATTR02 = pick.LOT_ATTR02;
                        lotLoc.LOT_ATTR03 = pick.LOT_ATTR03;
                        lotLoc.LOT_ATTR04 = pick.LOT_ATTR04;
                        lotLoc.LOT_ATTR05 = pick.LOT_ATTR05;
                        lotLoc.LOT_ATTR06 = pick.LOT_ATTR06;
                        lotLoc.LOT_ATTR07 = pick.LOT_ATTR07;
                        lotLoc.LOT_ATTR08 = pick.LOT_ATTR08;
                        lotLoc.LOT_ATTR09 = pick.LOT_ATTR09;
                        lotLoc.LOT_ATTR10 = pick.LOT_ATTR10;
                        lotLoc.LOT_ATTR11 = pick.LOT_ATTR11;
                        lotLoc.LOT_ATTR12 = pick.LOT_ATTR12;
                        lotLoc.LOT_ATTR13 = pick.LOT_ATTR13;
                        lotLoc.LOT_ATTR14 = pick.LOT_ATTR14;
                        lotLoc.LOT_ATTR15 = pick.LOT_ATTR15;
                        lotLoc.LOT_ATTR16 = pick.LOT_ATTR16;
                        lotLoc.LOT_ATTR17 = pick.LOT_ATTR17;
                        lotLoc.LOT_ATTR18 = pick.LOT_ATTR18;
                        lotLoc.LOT_ATTR19 = pick.LOT_ATTR19;
                        lotLoc.LOT_ATTR20 = pick.LOT_ATTR20;
                        lotLoc.LOT_ATTR21 = pick.LOT_ATTR21;
                        lotLoc.LOT_ATTR22 = pick.LOT_ATTR22;
                        lotLoc.LOT_ATTR23 = pick.LOT_ATTR23;
                        lotLoc.LOT_ATTR24 = pick.LOT_ATTR24;
                        lotLoc.LOT_ATTR25 = pick.LOT_ATTR25;
                        lotLoc.LOT_ATTR26 = pick.LOT_ATTR26;
                        lotLoc.LOT_ATTR27 = pick.LOT_ATTR27;
                        lotLoc.LOT_ATTR28 = pick.LOT_ATTR28;
                        lotLoc.LOT_ATTR29 = pick.LOT_ATTR29;
                        lotLoc.LOT_ATTR30 = pick.LOT_ATTR30;
                        lotLoc.LOT_ATTR31 = pick.LOT_ATTR31;
                        lotLoc.LOT_ATTR32 = pick.LOT_ATTR32;
                        lotLoc.LOT_DATE_A = pick.LOT_DATE_A;
                        lotLoc.LOT_DATE_B = pick.LOT_DATE_B;
                        lotLoc.LOT_DATE_C = pick.LOT_DATE_C;
                        // Passes L when lot lock is on and an empty string otherwise, with PICK
                        // and the pick's VAS_QTY. Any exception propagates out of
                        // SetSyncResultStatus, so no results are returned for any line.
                        CommonAllocation.CheckInventoryNoUpdate(isLock ? "L" : "", "PICK", pick.VAS_QTY, lotLoc);

                        break;

                    case "VAS_ZI":
                        // Same field copy and check as for VAS_PICK, reusing the lotLoc variable
                        // declared there.
                        lotLoc = WmsAutoMapper.Mapper.Map<PICK_FROM_LOCATION_DTO_UI, lotparam_new>(new PICK_FROM_LOCATION_DTO_UI() { });//重新类型转换
                        lotLoc.FROM_LOT = pick.FROM_LOT;
                        lotLoc.FROM_LPN_ID = pick.FROM_LPN_ID;
                        lotLoc.FROM_LOC_ID = pick.FROM_LOC_ID;
                        lotLoc.SKU_ID = pick.SKU_ID;
                        lotLoc.OWNER_ID = pick.OWNER_ID;
                        lotLoc.LOT_ATTR01 = pick.LOT_ATTR01;
                        lotLoc.LOT_ATTR02 = pick.LOT_ATTR02;
                        lotLoc.LOT_ATTR03 = pick.LOT_ATTR03;
                        lotLoc.LOT_ATTR04 = pick.LOT_ATTR04;
                        lotLoc.LOT_ATTR05 = pick.LOT_ATTR05;
                        lotLoc.LOT_ATTR06 = pick.LOT_ATTR06;
                        lotLoc.LOT_ATTR07 = pick.LOT_ATTR07;
                        lotLoc.LOT_ATTR08 = pick.LOT_ATTR08;
                        lotLoc.LOT_ATTR09 = pick.LOT_ATTR09;
                        lotLoc.LOT_ATTR10 = pick.LOT_ATTR10;
                        lotLoc.LOT_ATTR11 = pick.LOT_ATTR11;
                        lotLoc.LOT_ATTR12 = pick.LOT_ATTR12;
                        lotLoc.LOT_ATTR13 = pick.LOT_ATTR13;
                        lotLoc.LOT_ATTR14 = pick.LOT_ATTR14;
                        lotLoc.LOT_ATTR15 = pick.LOT_ATTR15;
                        lotLoc.LOT_ATTR16 = pick.LOT_ATTR16;
                        lotLoc.LOT_ATTR17 = pick.LOT_ATTR17;
                        lotLoc.LOT_ATTR18 = pick.LOT_ATTR18;
                        lotLoc.LOT_ATTR19 = pick.LOT_ATTR19;
                        lotLoc.LOT_ATTR20 = pick.LOT_ATTR20;
                        lotLoc.LOT_ATTR21 = pick.LOT_ATTR21;
                        lotLoc.LOT_ATTR22 = pick.LOT_ATTR22;
                        lotLoc.LOT_ATTR23 = pick.LOT_ATTR23;
                        lotLoc.LOT_ATTR24 = pick.LOT_ATTR24;
                        lotLoc.LOT_ATTR25 = pick.LOT_ATTR25;
                        lotLoc.LOT_ATTR26 = pick.LOT_ATTR26;
                        lotLoc.LOT_ATTR27 = pick.LOT_ATTR27;
                        lotLoc.LOT_ATTR28 = pick.LOT_ATTR28;
                        lotLoc.LOT_ATTR29 = pick.LOT_ATTR29;
                        lotLoc.LOT_ATTR30 = pick.LOT_ATTR30;
                        lotLoc.LOT_ATTR31 = pick.LOT_ATTR31;
                        lotLoc.LOT_ATTR32 = pick.LOT_ATTR32;
                        lotLoc.LOT_DATE_A = pick.LOT_DATE_A;
                        lotLoc.LOT_DATE_B = pick.LOT_DATE_B;
                        lotLoc.LOT_DATE_C = pick.LOT_DATE_C;
                        CommonAllocation.CheckInventoryNoUpdate(isLock ? "L" : "", "PICK", pick.VAS_QTY, lotLoc);
                        break;
                }

                // Each line that reaches this point is recorded as N with code 6503, which
                // VasOrderCommonProcess handles specially for a single fully cancelled line.
                ResList.Add(new SyncResult() { DATA = detail.SKU_ID, IS_OK = "N", ERROR_MSG = "6503", extentdDATA = null });
            }

            return ResList;
        }
    }
}
