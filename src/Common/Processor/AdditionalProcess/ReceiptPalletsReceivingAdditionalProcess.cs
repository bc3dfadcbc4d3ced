/*
 * Receives pallets as a receipt line after a receipt posting: it links pre-built LPN detail rows
 * to the receipt, then records one pallet of the configured pallet SKU. Exceute does the LPN step
 * first and the pallet step second. The pallet step finds or creates the receipt line for the
 * pallet SKU at the LPN location in the same area as toLoc. It then hands that single line to a
 * ReceivingProcessor, which shares this class's receipt cache and options. Init and SetOptions
 * must be called first, because each step returns early without its input.
 */
using MySqlConnector;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Linq;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Inbound;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.AdditionalProcess
{
    public class ReceiptPalletsReceivingAdditionalProcess : IDataProcessor<receipt_detail_history>
    {
        private CacheReceiptRelatedData relatedData;
        private IWmsWorkContext unity;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitOfWorkOld;
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public ReceiptPalletsReceivingAdditionalProcess(IWmsWorkContext unity, UnitOfWorkWrap<scmwmsContext> unitOfWork, Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitOfWorkOld, Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkOld = unitOfWorkOld;
            this.repo = repo;
        }
        /// <summary>
        /// The posted history rows for the current call, kept so both processing steps read the
        /// same batch.
        /// </summary>
        private List<receipt_detail_history> data;
        private ReceiptOptions options;
        string palletType = null;
        InboundInfoService inboundService;
        IReceiptProcessService service;

        string toLoc;
        /// <summary>
        /// A null or empty palletType turns the pallet step off. toLoc is the location whose area
        /// is searched for the LPN location.
        /// </summary>
        public void Init(string palletType,string toLoc)
        {
            this.palletType = palletType;
            this.toLoc = toLoc;
        }
        public void SetOptions(ReceiptOptions options)
        {
            this.options = options; 
        }
        /// <summary>
        /// A null or empty batch does nothing, so neither the LPN step nor the pallet step runs.
        /// </summary>
        public void Exceute(List<receipt_detail_history> data)
        {
            
            if (data == null || !data.Any())
            {
                return;
            }
            this.data = data;

            // LPN rows are tied to the receipt before the pallet line is received.
            ProcseLpnDetail();
            ProcsePalletsDetail();
        }
        private void ProcsePalletsDetail()
        {
            // Each call adds exactly one pallet unit to the pallet SKU line.
            var num = 1;//回传操作信息允许接收数量1在卡板分类号中
            if (string.IsNullOrEmpty(palletType))
            {
                return;
            }
            // A null result is stored as the line's LOC, because the code does not check it.
            var toLoc = GetVirtualLoc();
            var order = relatedData.GetOrder();
            // There is at most one line per receipt for the pallet SKU, since it is looked up by
            // receipt and SKU.
            var detail = repo.Get<receipt_detail>(n => order.RECEIPT_ID == n.RECEIPT_ID && n.SKU_ID == palletType, false);
            if (detail == null)
            {
                List<object> columns = new List<object>();
                var entity = new ReceiptDetailEditDTO()
                {
                    RECEIPT_ID = order.RECEIPT_ID,
                    OWNER_ID = order.OWNER_ID,
                    SKU_OWNER_ID = order.OWNER_ID,
                    SKU_ID = palletType,
                    EXPECTED_QTY = 1,
                    ORIGINAL_QTY = num,
                    LOC = toLoc
                };
                columns.Add(entity);
                // Creates the line through the normal receipt-detail save path, so the same checks
                // apply as for a hand-entered line.
                var result = inboundService.SaveReceiptDetail("new", columns, order, unity,  unitOfWorkOld, null, false, false, true, true, true, false, unitOfWork);
                // Each returned error is a list whose second item is the message. The messages are
                // joined with ";" into a single BusinessException.
                if (result.Count > 0)
                {
                    throw new BusinessException(string.Join(";", result.Select(p => (p as List<object>)[1].ToString())));
                }
                service.SetProcessData(inboundService.ReceiptDetails);
                var lineIds = inboundService.ReceiptDetails.Select(s => s.LINE_ID).ToList();
                relatedData.SetDetail(inboundService.ReceiptDetails
                    , unitOfWork.GetByQuery<receipt_detail_lot>(q => q.RECEIPT_ID == relatedData.OrderId && lineIds.Contains(q.LINE_ID))
                    , unitOfWork.GetByQuery<receipt_detail_udf>(q => q.RECEIPT_ID == relatedData.OrderId && lineIds.Contains(q.LINE_ID)));
                // The new line is taken as the first detail that the save produced.
                detail = inboundService.ReceiptDetails.First();
            }
            else
            {
                // For example, an existing line with EXPECTED_QTY 3 and ORIGINAL_QTY 3 becomes 4
                // and 4 and is set to PartReceived.
                detail.EXPECTED_QTY = detail.EXPECTED_QTY + num;
                detail.ORIGINAL_QTY = detail.ORIGINAL_QTY + num;
                detail.RECEIPT_STATUS_SC = SCM.WMS7.DTO.Enum.ReceiptStatus.PartReceived;
                detail.LOC = toLoc;
                //更新缓存
                relatedData.SetDetail(new List<receipt_detail>() { detail }, repo.GetByQuery<receipt_detail_lot>(q => ((q.RECEIPT_ID == relatedData.OrderId) && (q.LINE_ID == detail.LINE_ID)),true),
                     repo.GetByQuery<receipt_detail_udf>(q => ((q.RECEIPT_ID == relatedData.OrderId) && (q.LINE_ID == detail.LINE_ID)), true));
            }
            relatedData.AttachDetails(new List<receipt_detail>() { detail });
            var receivingProcessor = unity.Resolve<OrderProcessor.ReceivingProcessor>();

            // These flags are set on the shared options object itself, so they remain set for
            // later users of the same options.
            options.IsIgnoreStatusCheck = true;
            options.IsNoCheckPartReceivingWithPalletizedFlow = true;
            receivingProcessor.SetRelatedData(relatedData);
            receivingProcessor.SetOptions(options);
            receivingProcessor.SetProcessDetailData(new List<receipt_detail>() { detail });
            // Only the pallet line is received, against the order held in the shared cache.
            receivingProcessor.Exceute(order.RECEIPT_ID);
        }

        /// <summary>
        /// Finds the location whose LOC_USAGE_SC is 'LpnLoc' in any zone of the area that contains
        /// toLoc. The query has no ORDER BY, so when several match, which row comes first is not
        /// fixed. If nothing matches, the result is null.
        /// </summary>
        private string GetVirtualLoc()
        {

            /// 固定语句 通过库位查出虚拟库位
            /// 1.这里是业务逻辑 需定位到目标库位的zone_id
            /// 2.然后获取zone对应area
            /// 3.获取area下的lpnLoc
            string sql = @"SELECT location.LOC FROM location 
JOIN area_detail
ON location.ZONE_ID = area_detail.ZONE_ID
JOIN (SELECT area_detail.AREA_ID FROM location 
JOIN area_detail
ON location.ZONE_ID = area_detail.ZONE_ID
WHERE  location.LOC = @loc) a
ON area_detail.AREA_ID = a.AREA_ID
WHERE location.LOC_USAGE_SC = 'LpnLoc'";
            return repo.SqlQuery(sql, new MySqlParameter("@loc", toLoc)).FirstOrDefault();

        }
        /// <summary>
        /// 处理记录Lpn
        /// 驱动：提供过来的LPN包含了需要生成的LPN Detail信息
        /// </summary>
        private void ProcseLpnDetail()
        {

            // This step runs only when options exist and ask for LPN detail processing.
            if (options == null || !options.IsProcessLpnDetail)
            {
                return;
            }
            var lpnIds = data.Select(n => n.LPN_ID).Distinct().ToList();
            // Loads every LPN detail row for the batch in one query, then filters the rows per LPN
            // in memory.
            var allLpnDetails = repo.GetQueryableByQuery<lpn_detail>(n => lpnIds.Contains(n.TO_LPN_ID), false).ToList();
            // SKU, owner and receipt all come from the batch's first row, so every LPN in the call
            // is checked against that single SKU and owner.
            var first = data.First();
            var skuId = first.SKU_ID;
            var receiptId = first.RECEIPT_ID;
            var ownerId = first.OWNER_ID;
            foreach (var item in data.GroupBy(n => new { n.LPN_ID }))
            {
                var lpns = allLpnDetails.Where(n => n.TO_LPN_ID == item.Key.LPN_ID && string.IsNullOrEmpty(n.RECEIPT_ID)).ToList();
                // Each unassigned detail row counts as one unit. An LPN received with quantity 3
                // needs exactly 3 rows with an empty RECEIPT_ID, or the whole call fails.
                if (lpns.Count != item.Sum(n => n.RECEIVED_QTY))
                {
                    throw new Exception(C.R("LPN_DETAIL") + ",数量不匹配");
                }
                // Rows are claimed by setting their receipt and status 20. This also takes them
                // out of the empty-RECEIPT_ID filter on later calls.
                foreach (var lpnEntity in lpns)
                {
                    //检查收货数据：同一个POST请求中的商品，货主必须相同
                    if (skuId != lpnEntity.SKU_ID || ownerId != lpnEntity.OWNER_ID)
                    {
                        throw new Exception(C.R("LPN_DETAIL") + "," + C.R("SKU_ID") + ",不匹配");
                    }
                    lpnEntity.RECEIPT_ID = receiptId;
                    lpnEntity.STATUS = LpnDetailStatus.LpnDetail_20.Ordinal();
                    CommonMethod.AutoFillModelData(lpnEntity, unity, true, true, null);
                }

            }

        }
    }
}
