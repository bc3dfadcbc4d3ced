/*
 * Builds receipt detail history rows for receiving a whole case at once. Init stores the SKU and
 * capture data and registers the receipt with the cached related data, limited to details whose
 * CASE_ID is the captured case. GetProcessData first checks that the case belongs to no other
 * receipt, has details and has none received yet, then fills an LPN if asked. It then receives
 * each detail's full expected quantity through the shared ReceivingProcessor and flattens all
 * generated rows into one list. Init must be called before GetProcessData.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.UserWeb;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.UserWeb.Obsolete.ReceiveJob;

namespace SCM.WMS7.Service.CustomsDeclaration.Jalvavia
{
    public partial class ReceivingByCaseGenerateDataProcess : IGenerateReceiptDetailHistoryProcess
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private ReceivingProcessor processor;
        private CacheReceiptRelatedData relatedData;

        private ReceivingSkuDTO receivingSkuInfo; //收货明细数据 
        private InvKeyDTO receivingInvInfo; //采集数据(收货,退货)

        public receipt Order => relatedData?.GetOrder();
        /// <summary>
        /// After GetProcessData, this reflects any number that AutoGenLpnId generated.
        /// </summary>
        public string LpnId => receivingSkuInfo?.LpnId;

        public ReceivingByCaseGenerateDataProcess(IWmsWorkContext unity, CrudRepositoryBase repo, ReceivingProcessor processor, CacheReceiptRelatedData relatedData)
        {
            this.unity = unity;
            this.repo = repo;
            this.processor = processor;
            this.relatedData = relatedData;
        }

        public void Init(string receiptId, List<string> skuIds, ReceivingSkuDTO receivingSkuInfo = null, InvKeyDTO receivingInvInfo = null)
        {
            this.receivingSkuInfo = receivingSkuInfo;
            this.receivingInvInfo = receivingInvInfo;

            // The filter reads CASE_ID from the receivingInvInfo passed here, so details belonging
            // to other cases on the same receipt are left out of GetDetails.
            relatedData.Register(receiptId,
                d => d.CASE_ID == receivingInvInfo.CASE_ID);
        }

        public List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            // Each check throws a BusinessException before AutoGenLpnId runs, so a rejected case
            // does not use up an LPN number.
            CheckCaseIdInUniqueReceipt();
            CheckHasReceivingDetails();
            CheckHasReceivingDetailUnReceived();
            AutoGenLpnId();

            var receiveds = CalcReceivedQty();

            return receiveds.SelectMany(n =>
            {
                // The processor is reused: each detail re-initialises it and reattaches the
                // related data before that detail's rows are generated.
                processor.Init(n.Key);
                processor.SetRelatedData(relatedData);
                // The LPN passed is the one in receivingInvInfo, which AutoGenLpnId may have just
                // filled.
                return processor.GenerateRDH(qty: n.Value, lpnId: receivingInvInfo?.LPN_ID, locId: receivingInvInfo?.LOC, receivingSkuDto: receivingSkuInfo, caseId: receivingInvInfo?.CASE_ID);
            }).ToList();
        }

        /// <summary>
        /// 自动生成LPN: with AutoGenLpn set and no LPN given, one LPN_ID number is generated, as the
        /// receiving of InboundInfoService does, and it becomes the pallet the case is received onto.
        /// </summary>
        private void AutoGenLpnId()
        {
            if (receivingSkuInfo == null || !receivingSkuInfo.AutoGenLpn)
            {
                return;
            }
            if (string.IsNullOrEmpty(receivingSkuInfo.LpnId))
            {
                // Exactly one number is requested for the current warehouse; any other count is
                // treated as a failure.
                var lpnIds = unity.Resolve<NextNumGenService>().GenNextNumStr("LPN_ID", 1, unity, CommonMethod.GetWh(unity));
                if (lpnIds.Count != 1)
                {
                    throw new BusinessException(C.R("InboundInfoService_000234"));
                }
                receivingSkuInfo.LpnId = lpnIds[0];
            }
            // This also runs when LpnId was supplied, so whenever AutoGenLpn is set the capture
            // data carries the pallet chosen here.
            receivingInvInfo.LPN_ID = receivingSkuInfo.LpnId;
        }

        private Dictionary<receipt_detail, decimal> CalcReceivedQty()
        {
            // Each detail is received in full: a detail expecting 12 yields a quantity of 12, and
            // a null EXPECTED_QTY yields 0.
            return relatedData.GetDetails().ToDictionary(n => n, n => n.EXPECTED_QTY.GetValueOrDefault());
        }

        private void CheckCaseIdInUniqueReceipt()
        {
            // Looks for the same CASE_ID on any other receipt; the error lists every other receipt
            // id found.
            var repetitives = repo.GetQueryableByQuery<receipt_detail>(n => n.CASE_ID == receivingInvInfo.CASE_ID && n.RECEIPT_ID != relatedData.OrderId, false)
                .Select(n => n.RECEIPT_ID)
                .Distinct().ToList();

            if (repetitives.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]在入库单[{2}]中也存在"), C.R("CASE_ID"), receivingInvInfo.CASE_ID, repetitives.Plain()));
            }
        }

        private void CheckHasReceivingDetails()
        {
            if (relatedData.GetDetails().Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]没有任何出库明细"), C.R("RECEIPT_ID"), relatedData.OrderId, C.R("CASE_ID"), receivingInvInfo.CASE_ID));
            }
        }

        private void CheckHasReceivingDetailUnReceived()
        {
            // Any detail with a received quantity above zero rejects the whole case, so a partly
            // or fully received case cannot be received again through this path.
            if (relatedData.GetDetails().Any(n => n.RECEIVED_QTY > 0))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]已收货"), C.R("RECEIPT_ID"), relatedData.OrderId, C.R("CASE_ID"), receivingInvInfo.CASE_ID));
            }
        }
    }
}
