/*
 * Receives several case lines against a single receipt detail in one pass. Under a lock on the
 * receipt and SKU it loads the tracked receipt detail, builds one receipt detail history per input
 * line through a ReceivingProcessor, then hands the whole batch to the processor and executes
 * once.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using FunctionStatusProxyService;
using SCM.WMS7.DTO.CommonContract.Enum;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Reserver;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration
{
   public class ObvonexService
    {
        IWmsWorkContext unity;
        CrudRepositoryBase repo;
        UnitOfWork<scmwmsContext> unitofWork;
        /// <summary>
        /// Reads the current login user on each access.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser => SCM.WMS7.Service.Common.Utility.GetLoginUser();
        public ObvonexService(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
        }

        /// <summary>
        /// 一个sku多个料号验收
        /// </summary>
        public void ReceivingMulitCase(string receiptId, string skuId, List<ReceiptDetailHistoryEditDTO> rdhs)
        {
            // Lock name "Receiving" with the SKU as location serialises receiving of one SKU line
            // on a receipt while other SKUs of it stay free.
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("Receiving", receiptId, location: skuId))
            {
                lockManager.SetWhId(Common.CommonMethod.GetWhGid(unity));
                lockManager.Lock();

                // Loaded with tracking on so the processor's changes to this detail can be
                // persisted; only one detail per receipt and SKU is used.
                var receiptDetail = repo.Get<receipt_detail>(x => x.RECEIPT_ID == receiptId && x.SKU_ID == skuId, isNoTracking: false);
                if (receiptDetail == null)
                {
                    throw new BusinessException(string.Format("{0}[{1}]{2}[{3}]不存在", "RECEIPT_ID", receiptId, "SKU_ID", skuId));
                }
                var receivingProcessor = unity.Resolve<ReceivingProcessor>();
                // Lot settings are applied before Init so GenerateRDH uses them.
                receivingProcessor.SetLotAttributeInfo(new DTO.Other.LotAttributeInfo() { NoUsedLot = true });
                var dd = new List<ReceiptDetailHistoryEditDTO>();

                receivingProcessor.Init(receiptDetail);
                foreach (var rdh in rdhs)
                {
                    // Each input line is mapped to lot attributes and paired with its received
                    // quantity and pack, uom and pack quantity details.
                    dd.Add(receivingProcessor.GenerateRDH(WmsAutoMapper.Mapper.Map<ReceiptDetailHistoryEditDTO, LotAttribute>(rdh), rdh.RECEIVED_QTY,
                       new DTO.Api.ReceivingSkuDTO
                       {
                           PackId = rdh.PACK_ID,
                           UomId = rdh.UOM_ID,
                           EaUomId = rdh.EA_UOM_ID,
                           PackQty = rdh.PACK_QTY
                       }));
                }
                // All generated histories are submitted together, so Exceute runs once for the
                // batch; an empty input still runs it with an empty list.
                receivingProcessor.SetProcessData(dd);
                receivingProcessor.Exceute();
            }
        }

    }
}
