/*
 * Builds one receipt detail history edit DTO for each ERP label. Init stores the labels and
 * registers the receipt id plus an LPN filter with the receipt data cache. GetProcessData then
 * reads the cached details and matches each label to its detail by LPN_ID. It points the receiving
 * processor at that detail and has it generate the record from the label's lot attributes and
 * order quantity. Init must be called before GetProcessData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Model.Common.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.StateFlow;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels.ApiRequest;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.TELTETEC;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.Processor.DetailHistoryProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Receipt.GenerateProcessor
{
    /// <summary>
    /// 生成非生产入库记录处理
    /// </summary>
    public class GenerateNonProduceReceiptDetailHistoryProcess : GenerateReceiptBaseProcess, IGenerateReceiptDetailHistoryProcess
    {
        public GenerateNonProduceReceiptDetailHistoryProcess(IWmsWorkContext unity) : base(unity)
        {
            // The cache and processor are resolved once per instance and reused for every label.
            _relatedData = unity.Resolve<CacheReceiptRelatedData>();
            _processor = unity.Resolve<ReceivingProcessor>();
        }

        /// <summary>
        /// 缓存入库相关数据
        /// </summary>
        private CacheReceiptRelatedData _relatedData;
        //处理器
        private ReceivingProcessor _processor;
        public void Init(List<ErpLabelDTO> datas, string receiptId)
        {
            base.Init(datas);
            // The receipt_detail filter passed to Register keeps rows whose LPN_ID is in this list
            // of label LPN IDs.
            var lpnIds = _datas.Select(x => x.LPN_ID).ToList();
            //注册相关数据
            _relatedData.Register(receiptId, (Expression<Func<receipt_detail, bool>>)(x => lpnIds.Contains(x.LPN_ID)));
        }
        /// <summary>
        /// 获取最终处理数据
        /// </summary>
        /// <returns></returns>
        public List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            List<ReceiptDetailHistoryEditDTO> result = new List<ReceiptDetailHistoryEditDTO>();
            List<receipt_detail> details = _relatedData.GetDetails();
            foreach (var _data in _datas)
            {
                // If several details share an LPN_ID only the first is used, and duplicate labels
                // match the same detail.
                receipt_detail detail = details.FirstOrDefault(x => x.LPN_ID == _data.LPN_ID);
                if(detail == null)
                {
                    // One unmatched label throws, so no records are returned for any of the
                    // labels.
                    throw new BusinessException($"lpn{_data.LPN_ID}未匹配到入库明细");
                }
                // The processor is re-initialised for each label so GenerateRDH works on that
                // label's own detail rather than the previous one.
                _processor.Init(detail);
                LotAttribute lotAttribute = new LotAttribute();
                lotAttribute.Extend(
                _data
                );
                //入库记录
                result.Add(
                    _processor.GenerateRDH(
                        
                    
                    lotAttribute, GetOrderQty(_data))
                );
            }
            // Records come back in the same order as the labels.
            return result;
        }
    }
}
