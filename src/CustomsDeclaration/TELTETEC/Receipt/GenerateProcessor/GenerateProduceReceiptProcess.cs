/*
 * Builds the receipt header, detail and detail-history DTOs for one production receipt from ERP
 * label rows. The base Init loads the labels and the warehouse. This class's Init then takes a key
 * made of an external receipt id and a source storage location, and picks the matching open
 * receipt if one exists. The Get methods filter labels by the same two values. SetRelatedData must
 * run before GetReceiptDetailHistoryProcessData, because that method reads details from the cache
 * it sets.
 */
using Nest;
using Quantum.FrameWorkCore.EFEx;
using SCM.Configration.DTO;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.CustomsDeclaration.TELTETEC;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailProcess;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Receipt.GenerateProcessor
{
    public partial class GenerateProduceReceiptProcess : GenerateReceiptBaseProcess, IGenerateReceiptProcess
    {
        /// <summary>
        /// _relatedData stays null until SetRelatedData is called.
        /// </summary>
        public GenerateProduceReceiptProcess(IWmsWorkContext unity) : base(unity)
        {
            _repo = unity.Resolve<CrudRepositoryBase>();
            _processor = unity.Resolve<ReceivingProcessor>();
        }

        private string _ownerId;

        /// <summary>
        /// 内部交货号（关联的不是平台推过来的单）
        /// </summary>
        private string externalId;
        /// <summary>
        /// 调出库存地还 
        /// </summary>
        private string fromStorageLocation;
        /// <summary>
        /// 通过提供的key（编号）获取的入库单
        /// </summary>
        private List<v_receipt_list> receipts;
        /// <summary>
        /// 数据仓储
        /// </summary>
        private CrudRepositoryBase _repo;
        /// <summary>
        /// 收货流程数据处理者
        /// </summary>
        private ReceivingProcessor _processor;
        /// <summary>
        /// 收货相关数剧据仓库
        /// </summary>
        private CacheReceiptRelatedData _relatedData;
        /// <summary>
        /// 当前入库单数据
        /// </summary>
        private v_receipt_list _receipt;


        public void Init(string key)
        {
            // The key must hold both parts. For example, "E100|S01" gives externalId "E100" and
            // fromStorageLocation "S01".
            var keys = key.Split("|").ToArray();
            externalId = keys[0];
            fromStorageLocation = keys[1];
            // PreProcess must run before the match because it fills receipts.
            PreProcess();

            // _receipt is null when no open receipt matches both values. The Get methods then use
            // the warehouse owner and leave RECEIPT_ID null.
            _receipt = receipts?.FirstOrDefault(x => x.EXTERNAL_RECEIPT_ID == externalId && x.R_UDF4 == fromStorageLocation);
        }

        public void SetRelatedData(CacheReceiptRelatedData relatedData)
        {
            _relatedData = relatedData;
            _processor.SetRelatedData(relatedData);
        }

        /// <summary>
        /// 预处理
        /// </summary>
        private void PreProcess()
        {
            _ownerId = _wareHouse.OWNER_ID;

            // LOT_ATTR18 is the label field mapped to EXTERNAL_RECEIPT_ID below. All external ids
            // in the batch are queried, not just this key's.
            var externalIds = _datas.Select(x => x.LOT_ATTR18).Distinct().ToList();

            var status = new List<int>() { ReceiptStatus.Closed };
            // Receipts in Closed status are left out, so a closed receipt is never reused.
            receipts = _repo.GetByQuery<v_receipt_list>(x => externalIds.Contains(x.EXTERNAL_RECEIPT_ID) && !status.Contains(x.RECEIPT_STATUS_SC), true, true).ToList();
        }


        /// <summary>
        /// 获取收获明细DTO数据
        /// </summary>
        /// <returns></returns>
        public List<ReceiptDetailEditDTO> GetReceiptDetailProcessData()
        {
            // Each label matching both key parts becomes one detail DTO.
            return _datas.Where(x => x.LOT_ATTR18 == externalId && x.FROM_STORAGE_LOCATION == fromStorageLocation).Select(x =>
            {
                var detail = new ReceiptDetailEditDTO();
                detail.Extend(x);
                detail.Extend(x, "RD_");

                detail.EXTERNAL_RECEIPT_ID = x.LOT_ATTR18;
                // LOT_ATTR19 is converted from string to decimal to give the external line id.
                detail.EXTERNAL_LINE_ID = x.LOT_ATTR19.ConvertString2Decimal();
                detail.SKU_PROPERTY = "OK";
                detail.RD_REMARK = x.LOT_ATTR24;
                detail.OWNER_ID = _receipt?.OWNER_ID ?? _ownerId;
                detail.SKU_OWNER_ID = _receipt?.OWNER_ID ?? _ownerId;
                // Expected and original quantity both come from the lot attribute that the label's
                // UDF3 selects.
                detail.ORIGINAL_QTY = detail.EXPECTED_QTY = GetOrderQty(x);
                return detail;
            }).ToList();
        }

        /// <summary>
        /// 获取收获类型DTO数据
        /// </summary>
        /// <returns></returns>
        public ReceiptEditDTO GetReceiptProcessData()
        {
            // The source factory and storage location come from the first matching label, while
            // R_UDF1 and R_UDF2 come from the warehouse record.
            var data = _datas.FirstOrDefault(x => x.LOT_ATTR18 == externalId && x.FROM_STORAGE_LOCATION == fromStorageLocation);
            var obj = new ReceiptEditDTO
            {
                RECEIPT_ID = _receipt?.RECEIPT_ID,
                EXTERNAL_RECEIPT_ID = externalId,
                RECEIPT_TYPE_SC = "Z1",
                OWNER_ID = _receipt?.OWNER_ID ?? _ownerId,
                SKU_OWNER_ID = _receipt?.OWNER_ID ?? _ownerId,
                RECEIPT_FROM_SC = "FromEdi",
                R_UDF1 = _wareHouse.FACTORY_ID,
                R_UDF2 = _wareHouse.WAREHOUSE_ID,
                R_UDF3 = data.FROM_FACTORY_CODE,
                R_UDF4 = data.FROM_STORAGE_LOCATION
            };

            return obj;
        }



        /// <summary>
        /// 获取收货明细历史DTO数据
        /// </summary>
        /// <returns></returns>
        public List<ReceiptDetailHistoryEditDTO> GetReceiptDetailHistoryProcessData()
        {
            // Each cached detail goes through the shared processor's Init and then GenerateRDH.
            // The history rows of all details are combined into one list.
            return _relatedData.GetDetails().SelectMany(x =>
            {
                _processor.Init(x);
                var rdhs = _processor.GenerateRDH();

                return rdhs;
            }).ToList();
        }

        public List<ReceiptDetailLpnEditDTO> GetReceiptDetailLpnProcessData()
        {
            // This generator produces no LPN detail data and returns null.
            return null;
        }
    }

}
