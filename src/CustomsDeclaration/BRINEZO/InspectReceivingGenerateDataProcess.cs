/*
 * Turns inspected receiving rows (case, SKU, LPN, external lot and quantity) into receipt detail
 * history records spread over several receipts. Init must run first: it rejects rows without a
 * case and gives rows without an external lot the per-PO receiving type. It then subtracts
 * quantities already posted in receipt_detail_history, rejects an empty remainder, sets a SKU
 * filter on the shared related-data cache and allocates every receipt at once. The rows'
 * ReceivedQty values are used up in place as they are consumed, so the steps must keep their
 * order. GetProcessData later returns only the records for the receipt registered in relatedData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using System.Linq.Expressions;

using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.DTO.CustomsDeclaration.BRINEZO;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.DTO.Api;
using static Dapper.SqlMapper;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.DetailProcessor.ReceivingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.BRINEZO
{
    /// <summary>
    /// 多PO 多SKU 收货  带箱号
    /// </summary>

    public class InspectReceivingGenerateDataProcess : IGenerateReceiptDetailHistoryProcess
    {
        private IWmsWorkContext unity;
        private ReceivingProcessor processor;

        /// <summary>
        /// Shared cache that GetReceiptProcessData registers once per receipt id, so after Init it
        /// holds the last id in _receiptIds unless the caller registers another.
        /// </summary>
        protected CacheReceiptRelatedData relatedData;

        private List<string> _receiptIds = null;
        
        /// <summary>
        /// Filled once by Details and kept even if Init is later called with other receipt ids.
        /// </summary>
        private List<receipt_detail> _details = null; 
        /// <summary>
        /// 收货详情 笼统归纳数据
        /// </summary>
        private List<ReceivingForInspectDTO> _mulitPOReceiptInfos = null;

        /// <summary>
        /// Built for all receipts by GetReceiptProcessData and still null before Init.
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> rdhs;


        private CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public InspectReceivingGenerateDataProcess(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this.unity = unity;
            this.repo = repo;
            this.processor = unity.Resolve<ReceivingProcessor>();
            this.relatedData = unity.Resolve<CacheReceiptRelatedData>();
        }

        private Dictionary<string, List<string>> _receiptCase; //入库单箱号字典 key:入库单号 value:对应的箱号
        public Dictionary<string, List<string>> ReceiptCase
        {
            get
            {
                // Before Init this returns a new empty dictionary on each read, so anything added
                // to it is lost.
                return _receiptCase ?? new Dictionary<string, List<string>>();
            }
        }

        public List<string> ReceiptIds
        {
            get
            {
                return _receiptIds;
            }
        }
        public List<receipt_detail> Details
        {
            get
            {
                if (_details == null)
                {
                    // Only receipt lines in New or PartReceived status are loaded; a null query
                    // result becomes an empty list.
                    _details = repo.GetByQuery<receipt_detail>(
                        x => _receiptIds.Contains(x.RECEIPT_ID)
                        && (new int[] { CommonStatus.New, ReceiptStatus.PartReceived }.Contains(x.RECEIPT_STATUS_SC))
                        , true) ?? new List<receipt_detail>();
                }
                return _details;
            }
        }

        public void Init(List<string> OrderIds, List<ReceivingForInspectDTO> ReceiptInfos)
        {
            _receiptIds = OrderIds;
            _mulitPOReceiptInfos = ReceiptInfos;
            //检查是否有箱没去查
            CheckReceivingCase();

            //没去查的订单，默认都为按PO 收货
            SetDefaultSortValue();

            //尽量按绑定顺序 去对应回去
            FilterReceiptInfos();

            //检查每个单号的产品是不是都有了正确 的收货数量
            CheckReceivingInfo();

            //设置收货时候 的产品过滤，只取当前订单对应订单的SKU货号
            SetDetailFilter();

            // Must run after FilterReceiptInfos, because it hands out only the quantities left
            // after posted history is removed.
            GetReceiptProcessData();

        }

        //检查是否有箱没去查,一旦有没去查的箱，那按照传送过来的数据来说 订单数就会可能不全。可以打印对应箱号
        public void CheckReceivingCase()
        {
            // This runs before any filtering, so a row without a case fails the whole batch even
            // if its quantity is already posted.
            if (_mulitPOReceiptInfos.Any(x => string.IsNullOrEmpty(x.CASE_ID)))
            {
                throw new BusinessException(C.R("待收货数据存在箱号为空的数据,请检查!!!"));
            }
        }
        //没去查的订单，默认都为按PO 收货
        public void SetDefaultSortValue()
        {
            _mulitPOReceiptInfos.ForEach(i =>
            {
                if (string.IsNullOrEmpty(i.EXTERNAL_LOT))
                {
                    // Rows that have an external lot keep their incoming RECEIVING_TYPE; this
                    // value decides where a row falls in the ascending sort used during
                    // allocation.
                    i.RECEIVING_TYPE = (int)ReceiptSortType.PerPO;
                }
            });
        }
        // 去掉本次收货记录中 已经过账数量的相关数据
        private void FilterReceiptInfos()
        {
            //查询出来当前传送的全部数据
            var detailHistories = repo
                                    .GetByQuery<receipt_detail_history>(x => _receiptIds.Contains(x.RECEIPT_ID), true).ToList();
            if (!detailHistories.Any())
            {
                return;
            }

            foreach (var item in detailHistories)
            {
                var itemInfos = _mulitPOReceiptInfos.Where(x => x.SKU_ID == item.SKU_ID);
                // The keys are not combined: a set CASE_ID overrides EXTERNAL_LOT, which overrides
                // LPN_ID, and each narrower match uses SKU plus that one key.
                if (!string.IsNullOrEmpty(item.LPN_ID.GetRealString()))
                {
                    itemInfos = _mulitPOReceiptInfos.Where(x => x.SKU_ID == item.SKU_ID && x.LPN_ID == item.LPN_ID).ToList();
                }
                if(!string.IsNullOrEmpty(item.EXTERNAL_LOT.GetRealString()))
                {
                    itemInfos = _mulitPOReceiptInfos.Where(x => x.SKU_ID == item.SKU_ID && x.EXTERNAL_LOT == item.EXTERNAL_LOT).ToList();
                }
                if(!string.IsNullOrEmpty(item.CASE_ID.GetRealString()))
                {
                    itemInfos = _mulitPOReceiptInfos.Where(x => x.SKU_ID == item.SKU_ID && x.CASE_ID == item.CASE_ID).ToList();
                }
                  
                //先去匹配到 过账历史表里面对应的数据
                decimal? receivedQty = item.RECEIVED_QTY;
                // Posted quantity is used up across the matching rows in list order; for example,
                // history 10 against rows of 4 and 8 leaves 0 and 2.
                foreach (var itemInfo in itemInfos)
                {
                    if (receivedQty <= 0)
                    {
                        break;
                    }
                    //处理前面的数据
                    if (receivedQty >= itemInfo.ReceivedQty)
                    {
                        receivedQty = receivedQty - itemInfo.ReceivedQty;
                        itemInfo.ReceivedQty = 0;

                    }
                    else
                    {
                        itemInfo.ReceivedQty = itemInfo.ReceivedQty - receivedQty;
                        receivedQty = 0;
                    }
                }
            }
            // Rows that posted history fully covers are dropped and are not received again.
            _mulitPOReceiptInfos = _mulitPOReceiptInfos.Where(x => x.ReceivedQty > 0).ToList();
        }

        //检查每个单号的产品是不是都有了正确 的收货数量
        public void CheckReceivingInfo()
        {
            //每张订单的产品数量要对应上,必须要大于0，否则都收货时候就会报错
            if (_mulitPOReceiptInfos == null || !_mulitPOReceiptInfos.Any())
            {
                // This is also reached when every row was already posted, because
                // FilterReceiptInfos removed them all.
                throw new BusinessException(C.R("未查找到需要收货的订单,请检查!!!"));
            }
        }
        public List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            // The order-id check comes first because the id and status checks after it read
            // relatedData.OrderId.
            CheckRegisterReceipt();

            CheckReceiptIdCorrect();

            CheckReceiptStatus();

            // Records for other receipts stay in rdhs and are returned only when their receipt is
            // registered.
            return rdhs.Where(x => x.RECEIPT_ID == relatedData.OrderId).ToList();
        }

        public void GetReceiptProcessData()
        {
            // Both collections are rebuilt on each call, so a second call discards earlier
            // results.
            _receiptCase = new Dictionary<string, List<string>>();
            rdhs = new List<ReceiptDetailHistoryEditDTO>();
            //这步是计算 所有的收货的订单收货数量
            var dictReceived = CalcReceivedQty();
            foreach (var id in _receiptIds)
            {
                if (!_receiptCase.Keys.Contains(id))
                {
                    _receiptCase.Add(id, new List<string>());
                }

                // Registering makes GetDetails and the processor work on this receipt.
                relatedData.Register(id, null, null, null);

                // Only lines still below their expected quantity are allocated.
                foreach (var data in relatedData.GetDetails().Where(c => c.EXPECTED_QTY > c.RECEIVED_QTY))
                {
                    processor.Init(data);

                    //设置上下文
                    processor.SetRelatedData(relatedData);

                    //当前单据 的需要收货数量
                    decimal receivedQty = dictReceived[data];

                    //获取拥有此产品的 所有的箱  的收货数量 
                    foreach (var d in _mulitPOReceiptInfos.Where(x => x.SKU_ID == data.SKU_ID && x.ReceivedQty > 0)
                                                          .OrderBy(x => x.RECEIVING_TYPE))
                    {
                        // Example: a line needing 10, with case A holding 6 sorted before case B
                        // holding 8, gets records of 6 and 4 and leaves B with 4 for later lines
                        // or receipts.
                        if (receivedQty <= 0)
                        {
                            break;
                        }
                        
                        // Taken before the quantities change, so this is exactly what this row
                        // gives to this line.
                        var receivedInfo = Math.Min(receivedQty, d.ReceivedQty.Value);
                        //处理前面的数据
                        if (receivedQty >= d.ReceivedQty)
                        {         
                            receivedQty = receivedQty - d.ReceivedQty.Value;
                            d.ReceivedQty = 0;

                        }
                        else
                        {
                            d.ReceivedQty = d.ReceivedQty - receivedQty;
                            receivedQty = 0;
                        }
						
                        // Each history record carries the row's LPN, external lot and case.
                        var rdh = processor.GenerateRDH(new LotAttribute { LPN_ID = d.LPN_ID, EXTERNAL_LOT = d.EXTERNAL_LOT },
                        receivedInfo, new ReceivingSkuDTO
                        {
                            CaseId = d.CASE_ID
                        });
                        rdhs.Add(rdh);
                        //处理 收货单号对应箱的关系
                        if (!_receiptCase[id].Contains(d.CASE_ID))
                        {
                            _receiptCase[id].Add(d.CASE_ID);
                        }

                    }
                }
            }
        }


        private void CheckRegisterReceipt()
        {
            if (string.IsNullOrEmpty(relatedData.OrderId))
            {
                throw new BusinessException(C.R("当前入库单为空"));
            }
        }

        private void CheckReceiptStatus()
        {
            if (!new int[] { CommonStatus.New, ReceiptStatus.PartReceived }.Contains(relatedData.GetOrder().RECEIPT_STATUS_SC))
            {
                throw new BusinessException(C.R("当前入库单状态不为新建或部分收货"));
            }
        }

        private void CheckReceiptIdCorrect()
        {
            if (!_receiptIds.Contains(relatedData.OrderId))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不在收货列表中"), C.R(nameof(ReceiptMasterDTO.RECEIPT_ID)), relatedData.OrderId));
            }
        }

        #region protected Method 
        protected void SetDetailFilter()
        {
            int[] invaildStatus = new int[] { CommonStatus.New, ReceiptStatus.PartReceived };

            // The array holds the statuses that pass: only details in New or PartReceived status
            // are kept, under an empty SKU key.
            relatedData.RegisterSku(string.Empty, d => invaildStatus.Contains(d.RECEIPT_STATUS_SC));
        }
        #endregion

        //计算 各个入库收货单据的实际收货数量（就是期望收货数量-已收货数量）
        private Dictionary<receipt_detail, decimal> CalcReceivedQty()
        {
            // Open quantity is expected minus received, so expected 10 and received 4 gives 6; if
            // either value is null the result is 0.
            return Details.ToDictionary(x => x, n => ((n.EXPECTED_QTY - n.RECEIVED_QTY) ?? 0));
        }
    }
}
