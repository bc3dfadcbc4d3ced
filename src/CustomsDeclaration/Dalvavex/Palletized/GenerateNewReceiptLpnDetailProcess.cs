/*
 * Generates pallet detail DTOs for one SKU on a receipt. Init stores the receipt, the SKU and a
 * count. GetProcessData then registers the receipt in the receipt cache, filtered to that SKU, and
 * caches the owner's SKU data. It derives a total quantity from the count and a pack quantity, and
 * passes the first matching receipt line together with that quantity to the pallet data generator.
 * Order and Detail read from the cache, so they are valid only after PreData has registered the
 * receipt.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailLpnProcess;
using SCM.WMS7.Service.Common.Processor.PalletizedRule;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Dalvavex.Palletized
{
    public class GenerateNewReceiptLpnDetailProcess : IGenerateReceiptDetailLpnProcess
    {
        #region 参数属性
        private string _receiptId;

        private string _skuId;

        private int _count;
        #endregion

        #region 定义对象

        private CacheReceiptRelatedData _relatedData;

        private IGeneratePalletDataProcessor _generatePalletDataProcessor;

        private ISkuPackService _skuPackService;

        
        private CacheOwnerInfo _ownerInfo;

        #endregion

        #region 临时数据

        private List<string> _lineIds;

        private receipt_detail _detail;

        /// <summary>
        /// Reads the order again from the cache on each access, so it reflects whatever receipt was
        /// registered last.
        /// </summary>
        private receipt Order => _relatedData.GetOrder();




        private receipt_detail Detail
        {
            get
            {
                // The line is fetched once and then kept. It is the first receipt line that passes
                // the SKU filter set in PreData. It stays null if the receipt has no line for that
                // SKU.
                if (_detail == null)
                {
                    _detail = _relatedData.GetDetails().FirstOrDefault();
                }
                return _detail;
            }
        }

        #endregion

        public GenerateNewReceiptLpnDetailProcess( CacheReceiptRelatedData relatedData,  IGeneratePalletDataProcessor generatePalletDataProcessor, CacheOwnerInfo ownerInfo, ISkuPackService skuPackService)
        {
            _relatedData = relatedData;
            _generatePalletDataProcessor = generatePalletDataProcessor;
            _ownerInfo = ownerInfo;
            _skuPackService = skuPackService;
        }

        public void Init(string receiptId,  int count, string  skuId)
        {
            _receiptId = receiptId;
            _skuId = skuId;
            _count = count;
        }

        #region 逻辑
        private void PreData()
        {
            // The filter keeps only lines of the requested SKU, so Detail cannot pick up a line
            // for another product.
            _relatedData.Register(_receiptId, x => x.SKU_ID == _skuId);
            _relatedData.RegisterSku(_skuId);
            // This must come after Register, because CacheSkuInfo reads Order.OWNER_ID from the
            // cache.
            CacheSkuInfo();
        }



        /// <summary>
        /// 待生成码盘的总数量
        /// </summary>
        /// <returns></returns>
        private decimal GetAddOrderQty()
        {
            _skuPackService.Init(Detail.PACK_ID);
            // The pack level fetched here supplies PACK_QTY. If no pack is found, the
            // null-conditional gives null, Convert.ToDecimal turns that into 0, and so 0 is what
            // reaches GetDecMultiply.
            var seiPack = _skuPackService.GetPack("4", true);
            return CommonMethod.GetDecMultiply(_count, Convert.ToDecimal(seiPack?.PACK_QTY));
        }



        #endregion

        /// <summary>
        /// 缓存货品相关信息
        /// </summary>
        private void CacheSkuInfo()
        {

            string[] SkuIds = new string[] { _skuId };

            // Every one of the four cache calls is keyed by the receipt owner and the single SKU.
            _ownerInfo.CacheOutboundSkuInfos(Order.OWNER_ID, SkuIds);
            _ownerInfo.AddSkuUdfs(Order.OWNER_ID, SkuIds);
            _ownerInfo.AddSkuAlias(Order.OWNER_ID, SkuIds);
            _ownerInfo.AddSkuBarcodes(Order.OWNER_ID, SkuIds);
        }



        public List<ReceiptDetailLpnEditDTO> GetProcessData()
        {
            PreData();

            // The quantity is worked out after PreData, because GetAddOrderQty reads
            // Detail.PACK_ID, and Detail needs the registered receipt.
            var qty = GetAddOrderQty();
            // The generator receives a single entry: the chosen receipt line mapped to the total
            // quantity just computed.
            _generatePalletDataProcessor.Init(new Dictionary<receipt_detail, decimal>() { { Detail,qty } });
            return _generatePalletDataProcessor.Generate();
        }
    }
}
