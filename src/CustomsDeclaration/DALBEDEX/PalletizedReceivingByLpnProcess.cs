/*
 * Receives one pallet (LPN) across one or more receipts. Init stores the pallet, the receipts and
 * the staging location. Exceute loads the pallet's LPN detail rows that are not yet received and
 * passes the location to InboundInfoService. It throws a BusinessException when no rows are found.
 * Otherwise it calls the service's palletized batch receiving once per receipt and collects every
 * SyncResult returned.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Tms7;
using SCM.WMS7.Model.Configurations;
using SCM.WMS7.Model.Main;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AppServices;
using SCM.WMS7.Service.CustomsDeclaration.DALBEDEX;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Master;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWork.IoT.Core.ExceptionEx;
using Quantum.FrameWork.IoT.Core.FileUploader.File;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Mvc.Validate;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Model.Models;
using SCM.WMS7.DTO.Integrated;
using SCM.WMS7.DTO.Mq;
using SCM.WMS7.DTO.ReceiveAndShip;
using SCM.WMS7.DTO.SearchPara;
using SCM.WMS7.DTO.WebService;
using SCM.WMS7.Repository;
using SCM.WMS7.Repository.Inbound;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Configurations;
using SCM.WMS7.Service.Common.DynamicWebService;
using SCM.WMS7.Service.Common.Extentions;
using SCM.WMS7.Service.Common.Infrastructure;
using SCM.WMS7.Service.Common.Infrastructure.Validation;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.CustomerOrder;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Integration;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tms;
using SCM.WMS7.Service.UwlDataAccess;

namespace SCM.WMS7.Service.CustomsDeclaration.DALBEDEX
{
    public class PalletizedReceivingByLpnProcess : AppServiceBase
    {
        protected CrudRepositoryBase repo;

        #region private field
        /// <summary>
        /// 托盘号
        /// </summary>
        private string lpnId;

        /// <summary>
        /// 收货暂存
        /// </summary>
        private string loc;

        /// <summary>
        /// 收货单ID
        /// </summary>
        private List<string> receiptIds;

        /// <summary>
        /// 托盘下的收货收货明细
        /// </summary>
        private List<receipt_detail_lpn> details;

        private InboundInfoService inboundInfoService;

        private WHConfigQueryDTO wh;

        private Quantum.Framework.IWmsWorkContext unity;

        public PalletizedReceivingByLpnProcess(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.inboundInfoService = unity.Resolve<InboundInfoService>();
            this.wh = CommonMethod.GetWh(unity);
        }

        private SCM.WMS7.Service.Inbound.InboundFunction inboundFunction;

        #endregion

        #region public method
        /// <summary>
        /// Must run before Exceute, because the query and the location step read these fields.
        /// </summary>
        public void Init(string lpnId, List<string> receiptIds, string loc)
        {
            this.lpnId = lpnId;
            this.loc = loc;
            this.receiptIds = receiptIds;
        }

        /// <summary>
        /// The location goes to inboundInfoService before Receiving calls that same service
        /// instance.
        /// </summary>
        private void SetRelatedData()
        {
            ReceiptDetailLpn();
            SetRecevingLoc();
        }

        /// <summary>
        /// Validation runs after the location is passed on, so a pallet with nothing to receive
        /// still sets the location before it throws.
        /// </summary>
        public List<SyncResult> Exceute()
        {
            SetRelatedData();
            Validation();
            return Receiving();
        }

        public List<SyncResult> Receiving()
        {
            List<SyncResult> syncResults = new List<SyncResult>();
            /**收货：这里不需要重新排序 托盘编号+demo_line_id+date_received*/
            Dictionary<string, List<receipt_detail_lpn>> receiptDetailsLp = details.GroupBy(a => a.RECEIPT_ID).ToDictionary(n => n.Key, n => n.ToList());
            // Makes one PalletizedBatchReceiving call per receipt. Results are appended, so one
            // receipt can add several entries.
            foreach (var detailsDic in receiptDetailsLp)
            {
                if (detailsDic.Value.Any())
                {
                    // Line IDs are deduplicated and joined with commas. For example, rows with
                    // LINE_ID 1, 1 and 2 give "1,2".
                    var lineIds = string.Join(",", detailsDic.Value.Select(p => p.LINE_ID).Distinct().ToArray());
                    syncResults.AddRange(inboundInfoService.PalletizedBatchReceiving(detailsDic.Key, lineIds));
                }
            }
            return syncResults;
        }

        private void Validation()
        {
            CheckReceiptDetailLpn();
        }

        #endregion

        #region private method
        /// <summary>
        /// 托盘下的收货收货明细
        /// </summary>
        private void ReceiptDetailLpn()
        {
            // This is the opposite filter to the putaway process: it keeps rows whose IS_RECEIVED
            // is anything other than "Y". A fully received pallet therefore fails validation.
            details = repo.GetByQuery<receipt_detail_lpn>(a => receiptIds.Contains(a.RECEIPT_ID) && a.LPN_ID == lpnId && a.IS_RECEIVED != "Y", true);
        }

        private void SetRecevingLoc()
        {
            inboundInfoService.SetRecevingLoc(this.loc);
        }

        private void CheckReceiptDetailLpn()
        {
            if (details == null || !details.Any())
            {
                throw new BusinessException(string.Format(C.R("LPN[{0}]托盘未找到可收货的码盘信息"), lpnId));
            }
        }
        #endregion
    }
}
