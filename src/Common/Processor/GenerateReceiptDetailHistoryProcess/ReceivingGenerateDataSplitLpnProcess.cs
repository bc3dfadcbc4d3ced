using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess
{
    using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.DetailProcessor.ReceivingProcessor;

    public class ReceivingGenerateDataSplitLpnProcess : DefaultReceivingGenerateDataProcess
    {
        public ReceivingGenerateDataSplitLpnProcess(IWmsWorkContext unity, ReceivingProcessor processor, SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData relatedData) : base(unity, processor, relatedData)
        {
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.skuPackService = unity.Resolve<ISkuPackService>();
        }

        private CrudRepositoryBase repo;
        private ISkuPackService skuPackService;
        private List<string> lpnNums;
        private decimal _packQty;

        /// <summary>
        /// A positive packQty overrides the pack's pallet-level quantity; zero or less means the
        /// pack's value is used.
        /// </summary>
        public void InitParam(decimal packQty)
        {
            _packQty = packQty;
        }

        /// <summary>
        /// Throws when there is neither a positive explicit quantity nor a pallet-level pack, so it
        /// must follow skuPackService.Init.
        /// </summary>
        private void CheckPalletQty()
        {
            if (_packQty > 0)
            {
                return;
            }
            if (skuPackService.LpnPack == null)
            {
                throw new BusinessException($"托级包装未维护");
            }
        }

        public override List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            CheckHasReceivingDetails();
            var receivedData = CalcReceivedQty();


            // Every detail is split with the pallet size of the first detail's pack.
            var packId = receivedData.First().Key.PACK_ID;//获取第一条明细的包装
            skuPackService.Init(packId);
            CheckPalletQty();
            var lpnData = CalcRceivedLpn(receivedData);


            receivingProcessor.SetRelatedData(relatedData);
            var dataEx = lpnData
                .SelectMany(n =>
                {
                    // Init runs once per detail, then one history batch per LPN that the detail
                    // was split onto, with location and case taken from receivingInvInfo.
                    receivingProcessor.Init(n.Key);
                    var rs = new List<ReceiptDetailHistoryEditDTO>();
                    foreach (var l in n.Value)
                    {
                        rs.AddRange(receivingProcessor.GenerateRDH(l.Value, l.Key, receivingInvInfo?.LOC, receivingSkuInfo, receivingInvInfo?.CASE_ID, null));

                    }
                    return rs;
                })
                .ToList();
            // Also stored in the base class field so later steps can reuse the generated rows.
            data = dataEx;
            return dataEx;
        }
        private Dictionary<receipt_detail, Dictionary<string, decimal>> CalcRceivedLpn(Dictionary<receipt_detail, decimal> data)
        {
            //把收货数据平分到托盘
            var _palletQty = _packQty > 0 ? _packQty : skuPackService.LpnPack.PACK_QTY.Value;
            var detailLpnQty = new Dictionary<receipt_detail, Dictionary<string, decimal>>();
            var palletNum = data.Sum(n => n.Value);

            //计算托数
            var num = (int)palletNum / (int)_palletQty;
            var shortageOneLpnQty = palletNum % _palletQty;
            if (shortageOneLpnQty > 0)
            {
                num++;
            }
            var lpnNums = AutoGenLpnId(num);
            //余数
            ZoneLpnReceiving(shortageOneLpnQty, lpnNums, data, detailLpnQty);
            WholeLpnReceiving(_palletQty, lpnNums, data, detailLpnQty);

            return detailLpnQty;
        }

        private void ZoneLpnReceiving(decimal shortageOneLpnQty, List<string> lpnNums, Dictionary<receipt_detail, decimal> data,
            Dictionary<receipt_detail, Dictionary<string, decimal>> lpnData)
        {
            if (shortageOneLpnQty > 0)
            {
                // The remainder always occupies the last generated LPN, so the whole pallets use
                // the earlier indexes.
                var lpnId = lpnNums[lpnNums.Count - 1];
                var details = data.OrderByDescending(n => n.Key.LINE_ID).Select(n => n.Key);
                foreach (var item in details)
                {
                    //可用数量
                    var qty = data[item];

                    var receivedQty = Math.Min(shortageOneLpnQty, qty);
                    shortageOneLpnQty -= receivedQty;
                    data[item] -= receivedQty;

                    // A detail reaches this point at most once, so Add cannot hit a duplicate key.
                    lpnData.Add(item, new Dictionary<string, decimal>());
                    lpnData[item].Add(lpnId, receivedQty);
                    if (shortageOneLpnQty == 0)
                    {
                        break;
                    }
                }
            }
        }
        private void WholeLpnReceiving(decimal palletQty, List<string> lpnNums, Dictionary<receipt_detail, decimal> data,
            Dictionary<receipt_detail, Dictionary<string, decimal>> lpnData)
        {
            var lpnIndex = 0;
            var remainPalletQty = palletQty;

            // The order is fixed in a list up front because the loop changes the values in data.
            var details = data.OrderBy(n => n.Key.LINE_ID).Select(n => n.Key).ToList();
            foreach (var item in details)
            {
                while (data[item] > 0)
                {
                    // When the current pallet is full, move on to the next LPN; after the
                    // remainder is taken, the totals fill exactly the remaining pallets.
                    if (remainPalletQty == 0)
                    {
                        lpnIndex++;
                        remainPalletQty = palletQty;
                    }
                    var receivedQty = Math.Min(remainPalletQty, data[item]);

                    remainPalletQty -= receivedQty;
                    // The detail may already have an entry from the remainder pallet.
                    if (!lpnData.ContainsKey(item))
                    {
                        lpnData.Add(item, new Dictionary<string, decimal>());
                    }
                    lpnData[item].Add(lpnNums[lpnIndex], receivedQty);
                    data[item] -= receivedQty;
                }
            }
        }
    }
}
