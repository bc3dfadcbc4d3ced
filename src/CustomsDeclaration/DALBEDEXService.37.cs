/*
 * Receives a pallet's receipt lines, then turns the received line into putaway work and returns a
 * suggested location. ReceivingReceiptLpnDetail receives either through palletized receiving or
 * manual receiving. It then calls GetLocByReceiptIDAndLinds, which can create putaway detail from
 * the newest receipt history, commit it and read the line's pending putaway rows (status 10). From
 * those rows it generates putaway tasks and returns the first result's OTHER_INFO. All methods
 * share the injected repository, unit of work, container and warehouse model, and the remaining
 * methods are inventory lookups by pallet or location.
 */
using SCM.WMS7.DTO;
using AutoMapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.MessageQueue;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWork.ServiceLocation;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Framework.GJ.Util;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Excel;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Management;
using SCM.WMS7.Service.Position;
using SCM.WMS7.Service.Query.Locations;
using SCM.WMS7.Service.Tools;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Result;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {

        /// <summary>
        /// RECRIPT_TYPE "3" receives through the receipt detail view and manual receiving. Any
        /// other value receives the pallet's unreceived lines. Returns the suggested location; type
        /// "3" raises manual receiving's error, the others give an empty string when receiving reports a failure.
        /// </summary>
        public string ReceivingReceiptLpnDetail(string LPN,decimal? Qty,string RECRIPT_TYPE)
        {
            // Stays empty when palletized receiving reports any failed result, so callers get ""
            // rather than an exception in that case.
            string Loc = "";
            if (RECRIPT_TYPE != "3")
            {
                // Only lines not yet flagged IS_RECEIVED "Y" are taken, so a pallet that was fully
                // received raises the error below.
                List<receipt_detail_lpn> detaillpns = GetReceiptLpnDetailByReceiptID(LPN).FindAll(d => d.IS_RECEIVED != "Y");

                if (detaillpns == null || !detaillpns.Any())
                {
                    throw new BusinessException(C.R("未找到需要收货得码盘明细"));
                }
                // Every unreceived line on the pallet gets the same Qty, replacing whatever
                // palletized quantity it had.
                detaillpns.ForEach(d =>
                {
                    d.PALLETIZED_QTY = Qty;
                });

                DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
                 
                List<SyncResult> syncresults = _inboundservice.PalletizedReceivingLines(detaillpns, user, user.UserID);

                WHConfigQueryDTO whConfig = _unity.Resolve<WHConfigQueryDTO>();

                // The receipt status is moved to Receiving from the first line's receipt before
                // the sync results are checked, so it runs even when receiving failed.
                _incommonmethod.UpdateReceiptStatusAsync(detaillpns.FirstOrDefault().RECEIPT_ID, ReceiptStep.Receiving, whConfig);

                // A location is asked for only when no result has IS_OK "N", and only for the
                // first line's receipt and line id; other lines on the pallet get no suggestion
                // here.
                if (syncresults.FirstOrDefault(f => f.IS_OK == "N") == null)
                {
                    Loc = GetLocByReceiptIDAndLinds(detaillpns.FirstOrDefault().RECEIPT_ID, detaillpns.FirstOrDefault().RECEIPT_LINE_ID);
                }
            }
            else {
                // Only rows whose RECEIPT_STATUS_SC is 10 are considered, and of those only the
                // first is received with Qty.
                List<v_receipt_detail_list> detaillist = GetReceiptDetailByLpn(LPN).Where(a => a.RECEIPT_STATUS_SC == 10).ToList();

                if (detaillist == null || !detaillist.Any())
                {
                    throw new BusinessException(C.R("未找到需要收货的明细"));
                }
                v_receipt_detail_list detail = detaillist.FirstOrDefault();
                ReceiptDetailHistoryEditDTO dthdto = new ReceiptDetailHistoryEditDTO();
                ReceiptDetailEditDTO rddto = new ReceiptDetailEditDTO();

                // The view row is mapped into rddto, which then supplies both the history DTO and,
                // further down, the lot attributes passed to manual receiving.
                AutoMapperTool.Map<v_receipt_detail_list, ReceiptDetailEditDTO>(detail, rddto);
                dthdto = AutoMapperTool.Map<ReceiptDetailEditDTO, ReceiptDetailHistoryEditDTO>(rddto, dthdto);

                dthdto.RECEIVED_QTY = Qty;
                dthdto.RECEIPT_LINE_ID = detail.LINE_ID; // the history's receipt line, as ReturnReceiptReceving (DALBEDEXService.23) sets it
              
                // ManualReceiving signals success with a blank string; any other return is its
                // error, raised as ReturnReceiptReceving (DALBEDEXService.23) raises it.
                string msg;
                if (string.IsNullOrWhiteSpace(msg = _unity.Resolve<InboundInfoService>()
                    .ManualReceiving(_unity, dthdto,
                    AutoMapperTool.Map<receipt_detail_lot, LotAttributeDTO>(
                        AutoMapperTool.Map<ReceiptDetailEditDTO, receipt_detail_lot>(rddto, new receipt_detail_lot()),
                        new LotAttributeDTO()), detail.RECEIPT_ID, detail.LINE_ID)))
                {
                    // With isGenration false, no putaway is created here; the lookup relies on
                    // pending putaway rows already existing for this line.
                    Loc = GetLocByReceiptIDAndLinds(detail.RECEIPT_ID, detail.LINE_ID,false);
                }
                else
                {
                    throw new BusinessException(msg);
                }
            }
              
            return Loc;
        }

        public string GetLocByReceiptIDAndLinds(string receiptID,decimal lineID,bool isGenration =true)
        {
            // Captures the parameters in one object that the repository lambdas and log lines
            // read.
            var rtf = new {
               receiptID=receiptID,
               lineID=lineID
            };
            List<putaway_detail> putawaydetails = new List<putaway_detail>();
            LogEx.LogInfo(string.Format("开始获取上架明细参数:receiptID:{0},lineID:{1}",rtf.receiptID,rtf.lineID));
            if (isGenration)
            {
                // When the line has no receipt history, nothing is created and the error names the
                // receipt and line.
                List<receipt_detail_history> dtllist = _repo.GetByQuery<receipt_detail_history>(p => p.RECEIPT_ID == rtf.receiptID && p.RECEIPT_LINE_ID == rtf.lineID,true);

                if (dtllist == null || !dtllist.Any())
                {
                    throw new BusinessException(C.R(string.Format("订单{0},行号{1}未找到收货明细", rtf.receiptID, rtf.lineID)));
                }

                // Only the newest history row by CREATED_DATE gets putaway created; if a line was
                // received twice, the earlier receipt is not used here.
                receipt_detail_history hisdtl =  dtllist.OrderByDescending(d=>d.CREATED_DATE).FirstOrDefault();

                LogEx.LogInfo("开始查询isGenration上架明细GUID:"+hisdtl.GUID);
               
                putawaydetails = _inboundFunction.CreatePutaway(new List<receipt_detail_history>() { hisdtl }, _unity, _unitofWork);
                LogEx.LogInfo(string.Format("isGenration上架明细共:{0}条", putawaydetails?.Count));
                // The created putaway is committed before the no-tracking query below, which then
                // reads it from the store.
                _unitofWork.Commit(true);
            }
          
            // Replaces the list from CreatePutaway with every pending (status 10) putaway row of
            // this line, including rows created earlier.
            putawaydetails = _repo.GetByQuery<putaway_detail>(p => p.RECEIPT_ID == rtf.receiptID && p.RECEIPT_LINE_ID == rtf.lineID && p.PT_STATUS_SC == 10 , isNoTracking: true);

            if (putawaydetails == null || !putawaydetails.Any()|| putawaydetails.FirstOrDefault(d=>d.PT_STATUS_SC==10)==null)
            {
                throw new BusinessException(C.R("没有需要上架的信息"));
            }
            //为待上架上建议货位
            List<SyncResult> result =
           _inboundFunction.GeneratePutawayTask(new PutawayTaskInfo()
                   {
               UnityContainer = _unity, WH = _whModel, PutawayDetailList = putawaydetails
                       , Receipt_Id = rtf.receiptID
                   }, false);
            LogEx.LogInfo("上建议货位结果:result:" + JsonConvert.SerializeObject(result));

            // The event log is sent on a separate scoped task with its own container, and this
            // method does not wait for it.
            ScopedTask.Run(
                 (taskUnity) =>
                 {
                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                 });

            // If every result is "Y", the first result's OTHER_INFO is the location. Otherwise the
            // first failed result's ERROR_MSG is raised, or an empty message when that is null.
            return result.All( r => r.IS_OK == "Y") ? result.FirstOrDefault().OTHER_INFO : throw new BusinessException(C.R(result.FirstOrDefault(r => r.IS_OK == "N").ERROR_MSG ?? ""));
        }

        public List<putaway_detail> GetputwaydetailByLpn(string receiptID, decimal lineID)
        { 
            var rtf = new {
               receiptID=receiptID,
               lineID=lineID
            };
          
            // Reads the line's pending putaway rows (PT_STATUS_SC 10) without tracking.
            List<putaway_detail> putawaydetails = _repo.GetByQuery<putaway_detail>(p => p.RECEIPT_ID == rtf.receiptID && p.RECEIPT_LINE_ID == rtf.lineID && p.PT_STATUS_SC == 10, isNoTracking: true);

            if (putawaydetails == null || !putawaydetails.Any() )
            {
                // When the line has none, putaway is created for the whole receipt and the query
                // is run again; the list can still come back empty.
                _inboundFunction.CreatePutaway(rtf.receiptID,_unity,_unitofWork); 
                putawaydetails = _repo.GetByQuery<putaway_detail>(p => p.RECEIPT_ID == rtf.receiptID && p.RECEIPT_LINE_ID == rtf.lineID && p.PT_STATUS_SC == 10,  isNoTracking: true);
            } 

            ScopedTask.Run(
                 (taskUnity) =>
                 {
                     taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                 });
           
            return  putawaydetails;
        }

        public List<vinventory> GetinvInfoByLpn(string LPN)
        {
            // Only pallet rows with available quantity above zero.
            return _repo.GetByQuery<vinventory>(p=>p.LPN_ID==LPN && p.AVAILABLE_QTY>0,true,true);
        }
        public List<vinventory> GetinvInfoByLpnWithZero(string LPN)
        {
            // Same pallet lookup, but it also keeps rows whose available quantity is exactly zero.
            return _repo.GetByQuery<vinventory>(p=>p.LPN_ID==LPN && p.AVAILABLE_QTY>=0,isNoTracking:true);
        }

        public List<vinventory> GetInvInfoByLoc(string LOC)
        {
            // Filters on INV_QTY rather than AVAILABLE_QTY, so stock at the location that is fully
            // allocated is still returned.
            return _repo.GetByQuery<vinventory>(p=>p.LOC==LOC && p.INV_QTY>0,isNoTracking:true);
        }
       
    }
}
