/*
 * Query and receiving operations for the base-info service. Most methods get a warehouse-specific
 * work context from UnityTool.GetUnityContainer(ref wh), resolve repositories from it, and map
 * entity rows into DTOs with WmsAutoMapper. The three receiving methods that take wh share one
 * flow. They turn an external receipt ID into an internal one, hand the receiving to
 * _inboundInfoService, then reload the receipt and translate its status through the ReceiptStatus
 * code dictionary. LockLocation, RecevingByCase and ReceivingBySKU with a null wh use the shared
 * unity field instead of a per-warehouse context.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebApp;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.BaseClass.Basic;
using Quantum.FrameWorkCore.BaseClass.DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using Autofac;
using SCM.WMS7.Service.Tools;
using System.Runtime;
using Quantum.FrameWorkCore.CloudLib;
using SCM.WMS7.Service.Settings;
using Newtonsoft.Json;
using System.Data;
using SCM.Contract.Configration;
using SCM.DTO.UserOperationLog;
using Quantum.FrameWorkCore.Validator;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Celler;
using Microsoft.Win32;
using Quantum.FrameWorkCore.Cache.SessionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Crawler;
using SCM.WMS7.Service.ConvergentDeliver;
using SCM.Contract.WebWork;
using SCM.WMS7.Service.GeneralSetting;
using Quantum.FrameWorkCore.Utility;
using Newtonsoft.Json.Linq;
using System.ServiceModel;
using Newtonsoft.Json.Converters;
using SCM.WMS7.Service.Cover;
using SCM.WMS7.Service.Settings.EmulateSwitch;
using SCM.WMS7.Service.Settings.BriefAllot;
using SCM.WMS7.Contract.WMS7;
using SCM.WMS7.Contract.WMS7.IService;
using Quantum.FrameWorkCore.Serialize;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Cloud;
using SCM.WMS7.CommodityArchives.Service.Sku;
using SCM.WMS7.CommodityArchives.Service.Client.Model;
using SCM.WMS7.Service.DemandPipe;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.ComplianceDefinitionOwr;
using SCM.Project.Inventory.TMS7;
using SCM.WMS7.Service.Common.Implement;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.Service.SkuFusion;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息查询服务
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Pages qc_detail rows through a where clause restricted by user identity and device type.
        /// Each row is mapped and converted, and QC_PERCENTAGE is copied from its QC rule line. If
        /// no rule line is found, the percentage keeps whatever the mapper set.
        /// </summary>
        public List<DTO.Query.QcDetailQueryDTO> GetQcDetailListByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            string strError = string.Empty;
            List<DTO.Query.QcDetailQueryDTO> qcDetails = new List<QcDetailQueryDTO>();
            //添加defaultWHID
            IWmsWorkContext unitOfWork = UnityTool.GetUnityContainer(ref wh);
            var _qcdetailRepository = unitOfWork.Resolve<CrudRepository<qc_detail>>();
            var _qcruleRepository = unitOfWork.Resolve<CrudRepository<qc_rule_detail>>();
            // Amends queryparameters with the current user before they reach the filter builder
            // and the page query.
            AddLoggerUserSearchParameter(queryparameters, unitOfWork, true);
            // 数据按用户权限过滤必须加高版本
            var deviceType = NewInstanceEachCall.GetSession<string>("OPERATION_DEVICE_TYPE");
            // The clause is built from the session's OPERATION_DEVICE_TYPE and the user's identity
            // for MercyType.QcDetail. It is handed to GetByPage as raw text.
            StringBuilder whereBuilder = CommonMethod.FilterDataByUserIdentity<QcDetailQueryDTO, qc_detail>(queryparameters, MercyType.QcDetail, deviceType);
            foreach (var qc in _qcdetailRepository.GetByPage(queryparameters, whereBuilder.ToString()).ToList())
            {
                QcDetailQueryDTO qcDetail = new QcDetailQueryDTO();
                WmsAutoMapper.Mapper.Map(qc, qcDetail);
                // ToConvertValue returns an instance that is assigned back, so the converted
                // object is the one added to the list.
                qcDetail = qcDetail.ToConvertValue<QcDetailQueryDTO>(true);
                // The rule line is looked up by the composite key (QC_RULE_ID, QC_RULE_LINE_ID),
                // which costs one extra lookup per returned row.
                var qcRule = _qcruleRepository.GetByID(qc.QC_RULE_ID, qc.QC_RULE_LINE_ID);
                if (qcRule != null)
                {
                    qcDetail.QC_PERCENTAGE = qcRule.QC_PERCENTAGE;
                }
                qcDetails.Add(qcDetail);
            }
            return qcDetails;
        }


        /// <summary>
        /// Pages putaway_task_detail with an empty extra where clause, so only queryparameters
        /// shape the result. Each DTO is passed through ToConvertValue(true).
        /// </summary>
        public List<DTO.Query.PutawayTaskDetailQueryDTO> GetPutawayTaskDetailListByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            string strError = string.Empty;
            List<DTO.Query.PutawayTaskDetailQueryDTO> PuntDetails = new List<DTO.Query.PutawayTaskDetailQueryDTO>();

            IWmsWorkContext unitOfWork = UnityTool.GetUnityContainer(ref wh);

            var _putawayTaskDetailResp = unitOfWork.Resolve<CrudRepository<putaway_task_detail>>();

            foreach (var puntdetail in _putawayTaskDetailResp.GetByPage(queryparameters, "").ToList())
            {
                DTO.Query.PutawayTaskDetailQueryDTO puntDetail = new DTO.Query.PutawayTaskDetailQueryDTO();

                WmsAutoMapper.Mapper.Map(puntdetail, puntDetail);
                puntDetail = puntDetail.ToConvertValue<DTO.Query.PutawayTaskDetailQueryDTO>(true);

                PuntDetails.Add(puntDetail);
            }

            return PuntDetails;

        }
        // 查询putaway_task_detail函数（不解析描述列，容灾切换使用）
        public List<PutawayTaskDetailQueryDTO> GetPutawayTaskDetailListByQueryNOConvert(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            string strError = string.Empty;
            List<DTO.Query.PutawayTaskDetailQueryDTO> PuntDetails = new List<DTO.Query.PutawayTaskDetailQueryDTO>();

            IWmsWorkContext unitOfWork = UnityTool.GetUnityContainer(ref wh);

            var _putawayTaskDetailResp = unitOfWork.Resolve<CrudRepository<putaway_task_detail>>();

            foreach (var puntdetail in _putawayTaskDetailResp.GetByPage(queryparameters, "").ToList())
            {
                DTO.Query.PutawayTaskDetailQueryDTO puntDetail = new DTO.Query.PutawayTaskDetailQueryDTO();

                // ToConvertValue is not called here, so the DTO keeps exactly what the mapper
                // copied from the entity.
                WmsAutoMapper.Mapper.Map(puntdetail, puntDetail);

                PuntDetails.Add(puntDetail);
            }

            return PuntDetails;
        }
        // 根据上架任务明细表中的源库位去锁库位
        public void LockLocation(string receiptId, string loc)
        {
            // Uses the shared unity context rather than a per-warehouse one.
            var _caseRepository = unity.Resolve<CrudRepositoryBase>();
            // Selects only putaway lines for this receipt whose target location is loc and whose
            // status is Processing.
            var putData = _caseRepository.GetByQuery<putaway_task_detail>(n => n.RECEIPT_ID == receiptId && n.TO_LOC == loc && n.PT_STATUS_SC == PutawayStatus.Processing);
            // CancelPutaway reports failure as a non-empty string; an empty string means the
            // putaway lines were cancelled.
            var sqls = unity.Resolve<SCM.WMS7.Service.Inbound.InboundFunction>().CancelPutaway(putData);
            if (string.IsNullOrEmpty(sqls))
            {
                // The location is switched to Maintain and committed only after a successful
                // cancel. Otherwise the message is thrown as a BusinessException and nothing is
                // committed here.
                var locUpData = _caseRepository.GetByID<location>(loc);
                locUpData.STATUS = "Maintain";
                _unitofWork.Commit(true);
            }
            else
            {
                throw new BusinessException(sqls);
            }

        }
        /// <summary>
        /// Pages receipt_detail_history with an empty where clause and converts each mapped DTO
        /// with ToConvertValue(true).
        /// </summary>
        public List<ReceiptDetailHistoryQueryDTO> GetReceivingListByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            string strError = string.Empty;
            List<ReceiptDetailHistoryQueryDTO> Receivings = new List<ReceiptDetailHistoryQueryDTO>();

            IWmsWorkContext unitOfWork = UnityTool.GetUnityContainer(ref wh);

            var _ReceptDetailResp = unitOfWork.Resolve<CrudRepository<receipt_detail_history>>();

            foreach (var rd in _ReceptDetailResp.GetByPage(queryparameters, "").ToList())
            {
                ReceiptDetailHistoryQueryDTO Receiption = new ReceiptDetailHistoryQueryDTO();

                WmsAutoMapper.Mapper.Map(rd, Receiption);
                Receiption = Receiption.ToConvertValue<ReceiptDetailHistoryQueryDTO>(true);

                Receivings.Add(Receiption);
            }

            return Receivings;

        }

        /// <summary>
        /// Receives a whole LPN into tolpnid at tolocid. On failure it returns early with errmsg
        /// set and only ReceiptID filled.
        /// </summary>
        public DTO.Other.ReceivingResult ReceivingByLPN(string asnid, string fromlpnid, string tolpnid, string tolocid, WHConfigQueryDTO wh, ref string errmsg, string externalid = "", string ReceivingTime = "")
        {
            DTO.Other.ReceivingResult rs = new DTO.Other.ReceivingResult();
            // ReceiptID is set before the external-ID lookup, so it holds the asnid argument as
            // passed, which may be empty.
            rs.ReceiptID = asnid;

            var strError = string.Empty;
            IWmsWorkContext unitOfWork = UnityTool.GetUnityContainer(ref wh);
            var cacheCommon = unitOfWork.Resolve<CacheSysSetting>();
            //根据外部单号获取内部单号
            if (string.IsNullOrEmpty(asnid) && !string.IsNullOrEmpty(externalid))
            {
                // The external ID is used only when asnid is empty. If several internal IDs match,
                // the first is taken, and if none match asnid becomes null.
                var ids = _inboundInfoService.GetIdByExtID(unitOfWork, externalid);
                asnid = ids.FirstOrDefault();
            }


            // t is filled through ref by the inbound call with the received quantity and becomes
            // TotalReceivedQty.
            decimal t = 0;
            // With setting SYS-10220 on, the new receiving routine runs. Its return value is not
            // read, so strError stays empty on that path.
            if (cacheCommon.IsSettingSwitchOn("SYS-10220"))
            {
                _inboundInfoService.NewReceivingForLPNOrCase(asnid, null, null, fromlpnid, null, tolpnid, null, tolocid, ref t, true, ReceivingTime);
            }
            else
            {
                // The older routine returns an error text and also receives the work context and
                // wh.
                strError = _inboundInfoService.ReceivingForLPNOrCase(asnid, null, null, fromlpnid, null, tolpnid, null, tolocid, ref t, unitOfWork, wh, true, ReceivingTime);
            }

            if (!string.IsNullOrEmpty(strError))
            {
                errmsg = strError;
                return rs;
            }

            var receiptResposity = unitOfWork.Resolve<CrudRepository<receipt>>();

            var receipt = receiptResposity.GetByID(asnid);

            // The receipt is reloaded before its status is read, so the reported status is the one
            // after the receiving call.
            receiptResposity.Reload(receipt);
            rs.Status = receipt.RECEIPT_STATUS_SC.ToString();

            var basSrv = unitOfWork.Resolve<IBaseInfoService>();

            var code = SCM.WMS7.Service.Common.CommonMethod.GetSysCodeDictonary("ReceiptStatus", unitOfWork, null);

            // When no ReceiptStatus dictionary is available, ChnStatus falls back to the raw
            // status value as text.
            if (code != null)
            {
                rs.ChnStatus = code[receipt.RECEIPT_STATUS_SC.ToString()];
            }
            else
            {
                rs.ChnStatus = receipt.RECEIPT_STATUS_SC.ToString();
            }

            rs.TotalReceivedQty = t;

            return rs;
        }

        /// <summary>
        /// Returns positive-quantity inventory that feeds a piece-pick location. It finds a New
        /// pick line that is flagged Y in PICK_UDF10, has piecePickLoc in PICK_UDF6 and is picked
        /// from a different LOC. It then returns inventory at that LOC for the line's owner and
        /// SKU.
        /// </summary>
        public List<VInvLotLocLpnCaseQueryDTO> GetShippingOrderPickInv(string piecePickLoc, WHConfigQueryDTO wh)
        {
            var unitOfWork = UnityTool.GetUnityContainer(ref wh);
            var _bsInvZoneRes = unitOfWork.Resolve<CrudRepositoryBase>();
            var _shipPickDetailRes = unitOfWork.Resolve<CrudRepository<shipping_pick_detail>>();
            //检查摘果库位是否存在
            location piecePickLocInfo = _bsInvZoneRes.Get<location>(l => l.LOC == piecePickLoc);
            if (string.IsNullOrEmpty(piecePickLoc) || piecePickLocInfo == null)
            {
                throw new BusinessException(string.Format(C.R("WebApiService_000035"), piecePickLoc));
            }

            //如果库位不为空查询其他摘果明细中库位为此摘果库位摘果的订单明细
            shipping_pick_detail orderPickDetail = _bsInvZoneRes.Get<shipping_pick_detail>(s => s.PICK_UDF10 == "Y" && s.ORDER_STATUS_SC == OrderStatus.New && s.PICK_UDF6 == piecePickLoc && s.LOC != piecePickLoc);
            // Get returns a single pick line, so only one source location is ever considered, even
            // if several lines point at this piece-pick location.
            if (orderPickDetail == null)
            {
                throw new BusinessException(string.Format(C.R("WebApiService_000036"), piecePickLoc));
            }

            //根据货主货品和库位查询库存
            var _vinvlotloclpncasertp = unitOfWork.Resolve<CrudRepository<vinv_lot_loc_lpn_case>>();
            var invs = _vinvlotloclpncasertp.GetByQuery(v => v.OWNER_ID == orderPickDetail.OWNER_ID && v.SKU_ID == orderPickDetail.SKU_ID && v.LOC == orderPickDetail.LOC && v.INV_QTY > 0);

            var resInvs = new List<VInvLotLocLpnCaseQueryDTO>();
            // The query result is mapped into a fresh list, and that list is returned.
            WmsAutoMapper.Mapper.Map(invs, resInvs);

            return resInvs;
        }
        /// <summary>
        /// 按箱收货（支持子母箱）
        /// </summary>
        /// <param name="asnid">入库单ID</param>
        /// <param name="fromcaseid">箱号</param>
        /// <param name="tolpnid">箱内托号</param>
        /// <param name="tocaseid">箱内箱号</param>
        /// <param name="tolocid">目标库位（必传）</param>
        /// <param name="errmsg">错误信息</param>
        /// <returns></returns>
        public DTO.Other.ReceivingResult ReceivingByCase(string asnid, string fromcaseid, string tolpnid, string tocaseid, string tolocid, WHConfigQueryDTO wh, ref string errmsg, string externalid = "", bool isCheckPreQc = true)
        {
            // st marks the start for the timing logs. Each log shows total elapsed milliseconds
            // since st, not the time of its own step; for example 15 then 420 means the receiving
            // call took about 405 ms.
            DateTime st = DateTime.Now;
            DTO.Other.ReceivingResult rs = new DTO.Other.ReceivingResult();
            rs.ReceiptID = asnid;

            var strError = string.Empty;
            IWmsWorkContext unitOfWork = UnityTool.GetUnityContainer(ref wh);
            //根据外部单号获取内部单号
            if (string.IsNullOrEmpty(asnid) && !string.IsNullOrEmpty(externalid))
            {
                var ids = _inboundInfoService.GetIdByExtID(unitOfWork, externalid);
                asnid = ids.FirstOrDefault();

            }
            LogEx.LogInfo($"ReceivingByCase- ReceivingByCase-GetIdByExtID,耗时{(DateTime.Now - st).TotalMilliseconds}ms");
            decimal t = 0;
            var cacheCommon = unitOfWork.Resolve<CacheSysSetting>();
            if (cacheCommon.IsSettingSwitchOn("SYS-10220"))
            {
                // Same routine as in ReceivingByLPN, but fromcaseid and tocaseid go in the case
                // slots and the LPN slots for source stay null. isCheckPreQc is passed through and
                // the receiving time is null.
                _inboundInfoService.NewReceivingForLPNOrCase(asnid, null, fromcaseid, null, null, tolpnid, tocaseid, tolocid, ref t, isCheckPreQc, null);
            }
            else
            {
                strError = _inboundInfoService.ReceivingForLPNOrCase(asnid, null, fromcaseid, null, null, tolpnid, tocaseid, tolocid, ref t, unitOfWork, wh, isCheckPreQc, null);
            }

            LogEx.LogInfo($"ReceivingByCase- ReceivingByCase-ReceivingForLPNOrCase,耗时{(DateTime.Now - st).TotalMilliseconds}ms");

            if (!string.IsNullOrEmpty(strError))
            {
                errmsg = strError;
                return rs;
            }

            var receiptResposity = unitOfWork.Resolve<CrudRepository<receipt>>();
            var receipt = receiptResposity.GetByID(asnid);

            receiptResposity.Reload(receipt);
            rs.Status = receipt.RECEIPT_STATUS_SC.ToString();

            var basSrv = unitOfWork.Resolve<IBaseInfoService>();
            var code = SCM.WMS7.Service.Common.CommonMethod.GetSysCodeDictonary("ReceiptStatus", unitOfWork, null);
            if (code != null)
            {
                rs.ChnStatus = code[receipt.RECEIPT_STATUS_SC.ToString()];
            }
            else
            {
                rs.ChnStatus = receipt.RECEIPT_STATUS_SC.ToString();
            }

            rs.TotalReceivedQty = t;
            LogEx.LogInfo($"ReceivingByCase- ReceivingByCase-构建返回值,耗时{(DateTime.Now - st).TotalMilliseconds}ms");
            return rs;
        }

        /// <summary>
        /// 按箱整收
        /// </summary>
        /// <param name="caseid">箱号</param>
        /// <returns></returns>
        public DTO.Other.ReceivingResult RecevingByCase(string caseid, ref string errmsg)
        {
            // Receives every open receipt line (status below 40) carrying caseid, grouped per
            // receipt. Only TotalReceivedQty and errmsg are filled; ReceiptID and Status stay
            // unset.
            DTO.Other.ReceivingResult rs = new DTO.Other.ReceivingResult();
            var _bsInvZoneRes = unity.Resolve<CrudRepositoryBase>();
            IEnumerable<IGrouping<string, receipt_detail>> recvDetailExper = _bsInvZoneRes.GetByQuery<receipt_detail>(d => d.CASE_ID == caseid && d.RECEIPT_STATUS_SC < 40).GroupBy(d => d.RECEIPT_ID);
            ReceiptReceivingAppService _thirdRecevingService = unity.Resolve<ReceiptReceivingAppService>();
            foreach (var recvGroupItem in recvDetailExper)
            {
                List<decimal> detailIds = recvGroupItem.Select(d => d.LINE_ID).ToList();
                // A receipt counts as failed if any result for it has IS_OK "N"; only the first
                // failing result's ID and message are reported.
                SyncResult result = _thirdRecevingService.AutoReceivingAsPossible(recvGroupItem.Key, detailIds).FirstOrDefault(d => d.IS_OK == "N");
                if (result == null)
                    rs.TotalReceivedQty += recvGroupItem.Sum(d => d.ORIGINAL_QTY.Value);//成功数量
                else
                    errmsg = errmsg + "订单" + result?.DATA_ID + "收货失败:" + result?.ERROR_MSG;//收货失败的单据号，失败原因
            }
            return rs;
        }

        /// <summary>
        /// 按SKU收货
        /// </summary>
        /// <param name="asnid">入库单</param>
        /// <param name="skuid">SKUID</param>
        /// <param name="tolpnid">目标日托盘号</param>
        /// <param name="tolocid">目标库位</param>
        /// <param name="qty">收货数量</param>
        /// <returns></returns>
        public DTO.Other.ReceivingResult ReceivingBySKU(string asnid, string skuid, LotAttributeDTO skulot, string tolpnid, string tocaseid, string tolocid, decimal qty, WHConfigQueryDTO wh, ref string errmsg, string externalid = "", List<string> userids = null, bool IsReturnSkuReceivingInfo = false)
        {
            // Receives qty of one SKU by RF, optionally records operator performance, and can
            // report whether that SKU is fully received.
            DTO.Other.ReceivingResult rs = new DTO.Other.ReceivingResult();
            rs.ReceiptID = asnid;

            var strError = string.Empty;
            // qty is passed by ref and overwritten by ReceivingForRF, so pqty keeps the requested
            // amount for the performance record.
            decimal pqty = qty;
            IWmsWorkContext unitOfWork = null;
            // A null wh means the shared unity context is used.
            if (wh == null)
            {
                unitOfWork = unity;
            }
            else
            {
                unitOfWork = UnityTool.GetUnityContainer(ref wh);
            }
            //根据外部单号获取内部单号
            if (string.IsNullOrEmpty(asnid) && !string.IsNullOrEmpty(externalid))
            {
                var ids = _inboundInfoService.GetIdByExtID(unitOfWork, externalid);
                asnid = ids.FirstOrDefault();

            }

            // 校验操作人员id
            List<DTOQueryUserInfo> usersList = new List<DTOQueryUserInfo>();
            // JudgeUserIDS both validates userids and fills usersList. On failure nothing is
            // received and the rejected IDs are serialized into errmsg.
            if (!JudgeUserIDS(userids, ref usersList))
            {
                errmsg = C.R("WebApiService_000037") + userids.JsonSerializer();
                return rs;
            }
            strError = _inboundInfoService.ReceivingForRF(asnid, skuid, null, null, skulot, tolpnid, tocaseid, tolocid, ref qty, unitOfWork, wh);

            if (!string.IsNullOrEmpty(strError))
            {
                errmsg = strError;
                return rs;
            }
            var receiptResposity = unitOfWork.Resolve<CrudRepository<receipt>>();
            var receiptmodel = receiptResposity.GetByID(asnid);

            receiptResposity.Reload(receiptmodel);
            rs.Status = receiptmodel.RECEIPT_STATUS_SC.ToString();

            var basSrv = unitOfWork.Resolve<IBaseInfoService>();
            var code = SCM.WMS7.Service.Common.CommonMethod.GetSysCodeDictonary("ReceiptStatus", unitOfWork, null);
            if (code != null)
            {
                rs.ChnStatus = code[receiptmodel.RECEIPT_STATUS_SC.ToString()];
            }
            else
            {
                rs.ChnStatus = receiptmodel.RECEIPT_STATUS_SC.ToString();
            }
            // qty now holds the value returned through ref by ReceivingForRF.
            rs.TotalReceivedQty = qty;

            //记录操作人的绩效信息
            if (usersList.Count > 0)
            {
                // Performance recording runs after receiving has already succeeded. Any exception
                // is only logged, so the call still returns a result.
                try
                {
                    //获取转换的skuid
                    var skubarcodeid = CommonMethod.GetSkuIDBySkuBarcode("IN", asnid, receiptmodel.OWNER_ID, skuid, unitOfWork, null);
                    InsertUserPerformance(usersList, asnid, receiptmodel.EXTERNAL_RECEIPT_ID, receiptmodel.OWNER_ID, skubarcodeid, "20", "IN", "RF", pqty, unitOfWork);

                }
                catch (Exception ex)
                {
                    //如果记录绩效失败，这里不干扰主流程，记录错误即可
                    LogEx.LogInfo(C.R("WebApiService_000038") + ex.Message);
                }

            }
            if (IsReturnSkuReceivingInfo && !string.IsNullOrEmpty(skuid)) // skuid可能必然不为空，不过暂时这么写，以防万一
            {
                // A fully received receipt answers true at once. Otherwise the SKU counts as
                // received when none of its lines on the receipt is in another status. A SKU with
                // no lines on the receipt also yields true.
                bool isReceived = receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.Received;
                if (!isReceived)
                {
                    isReceived = !unitOfWork.Resolve<CrudRepository<receipt_detail>>().GetByQuery(n => n.RECEIPT_ID == receiptmodel.RECEIPT_ID && n.SKU_ID == skuid && n.RECEIPT_STATUS_SC != ReceiptStatus.Received).Any();
                }
                rs.ReceivingInfo = new DTO.Api.ReceivingSkuDTO { IsReceived = isReceived };
            }
            return rs;
        }
    }
}
