/*
 * Cancels the palletized receiving of one LPN across a set of receipts. Init stores the LPN and
 * receipt ids, and Exceute then runs in a fixed order. It loads that LPN's received
 * receipt_detail_lpn rows and throws a business error when there are none. It then passes each
 * receipt's line ids to InboundInfoService.PalletizedCancelReceivingList and collects the
 * SyncResult lists that call returns. Init must run before Exceute, because the query reads the
 * stored values.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.Contract.RoleManage;
using SCM.RoleManage.DTO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.DALBEDEX
{
    public class CanclePalletizedReceivingByLpnProcess : AppServiceBase
    {
        protected CrudRepositoryBase repo;
        private string lpnId;
        private string loc;
        private List<string> receiptIds;
        private List<receipt_detail_lpn> details;
        private InboundInfoService inboundInfoService;
        private WHConfigQueryDTO wh;

        public CanclePalletizedReceivingByLpnProcess(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.inboundInfoService = unity.Resolve<InboundInfoService>();
            this.wh = CommonMethod.GetWh(unity);
        }

        public void Init(string lpnId, List<string> receiptIds)
        {
            this.lpnId = lpnId;
            this.receiptIds = receiptIds;
        }

        private void SetRelatedData()
        {
            ReceiptDetailLpn();
        }

        public List<SyncResult> Exceute()
        {
            // The load comes before validation because the check reads the details that the load
            // fills.
            SetRelatedData();
            Validation();
            return CancleReceiving();
        }

        public List<SyncResult> CancleReceiving()
        {
            var result = new List<SyncResult>();
            // Rows are grouped by RECEIPT_ID so the service is called once per receipt.
            foreach (var item in details.GroupBy(a => a.RECEIPT_ID).ToDictionary(n => n.Key, n => n.ToList()))
            {
                if (item.Value.Any())
                {
                    // Repeated line ids are dropped before joining, so rows (R1,L1), (R1,L1) and
                    // (R1,L2) give "L1,L2" for receipt R1.
                    string lineId = string.Join(",", item.Value.Select(p => p.LINE_ID).Distinct().ToArray());
                    result.AddRange(inboundInfoService.PalletizedCancelReceivingList(item.Key, lineId, null));
                }
            }
            return result;
        }

        private void Validation()
        {
            CheckReceiptDetailLpn();
        }

        private void ReceiptDetailLpn() 
        {
            // Only rows of this LPN in the given receipts that are already marked IS_RECEIVED =
            // "Y" qualify, so lines never received are not sent for cancelling.
            details = repo.GetByQuery<receipt_detail_lpn>(a =>
                receiptIds.Contains(a.RECEIPT_ID)
                && a.LPN_ID == lpnId
                && a.IS_RECEIVED == "Y", true);
        }

        private void CheckReceiptDetailLpn() 
        {
            // An empty result stops the process with a business error naming the LPN, before any
            // cancel call is made.
            if (details == null || !details.Any())
            {
                throw new BusinessException(string.Format(C.R("LPN[{0}]托盘未找到可取消收货的码盘信息"), lpnId));
            }
        }
    }
}
