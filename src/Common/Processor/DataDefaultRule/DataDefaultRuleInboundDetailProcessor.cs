/*
 * Configures default-rule processing for inbound receipt detail lines on top of
 * DataDefaultRuleAbstractDetailProcessor. Callers hand in receipt, receipt detail, SKU and
 * electronic-book edit DTOs through the Set methods. Each Set method passes its DTO to
 * SetConditionProcessorData, and all but the e-book one also fold a derived map into the shared
 * fromDatas field. The constraint table list comes from the constructor's defaults unless
 * SetConstraintsTableNames replaces it. GetPrimaryData supplies receipt-header rows for a detail,
 * first trying what GetPrimaryDataByProcessorDataKey returns for RECEIPT.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultRule
{
    public class DataDefaultRuleInboundDetailProcessor : DataDefaultRuleAbstractDetailProcessor
    {
        public DataDefaultRuleInboundDetailProcessor(IWmsWorkContext unity) : base(unity)
        {
            // These are the defaults used until SetConstraintsTableNames is called. The setter
            // only accepts SKU, RECEIPT_DETAIL and ELECTRONIC_BOOK, so RECEIPT appears only while
            // no override is set.
            defaultConstraintsTableNames = new List<string>
                {
                    "RECEIPT",
                    "RECEIPT_DETAIL",
                    "SKU"
                };
        }

        protected override string Type => "InboundDetail";
        
        private List<string> constraintsTableNames = null;
        private readonly List<string> defaultConstraintsTableNames;
        /// <summary>
        /// Only null falls back to the defaults. An empty list passed to the setter is not null, so
        /// it leaves no constraint tables at all.
        /// </summary>
        protected override List<string> ConstraintsTableNames => constraintsTableNames ?? defaultConstraintsTableNames;

        protected override IEnumerable<string> CurrentTableNames
        {
            get
            {
                return new[]
                {
                    "RECEIPT_DETAIL",
                    "RECEIPT_DETAIL_LOT",
                    "RECEIPT_DETAIL_UDF"
                };
            }
        }

        protected override string PrimaryOrderType => "Inbound";

        /// <summary>
        /// 设置 验证数据的表名
        /// </summary>
        /// <param name="constraintsTableNames"></param>
        public void SetConstraintsTableNames(List<string> constraintsTableNames)
        {
            // Intersect uses the default case-sensitive comparer and yields distinct values.
            // Duplicates or lowercase names therefore shrink the result: ["SKU","SKU"] intersects
            // to 1 item against a count of 2 and is rejected.
            var intersectList = constraintsTableNames.Intersect(new[] { "SKU", "RECEIPT_DETAIL", "ELECTRONIC_BOOK" });
            // Any name outside the allowed three makes the counts differ:
            // ["RECEIPT_DETAIL","RECEIPT"] gives 1 against 2 and throws. An empty list passes
            // because 0 equals 0.
            if (constraintsTableNames.Count != intersectList.Count())
            {
                throw new ArgumentException(C.R("Processor_DataDefaultRule_000003"), nameof(constraintsTableNames));
            }
            // The caller's list is stored by reference, so later changes the caller makes to it
            // show up in ConstraintsTableNames.
            this.constraintsTableNames = constraintsTableNames;
        }

        public void SetReceiptDetailData(ReceiptDetailEditDTO detail)
        {
            SetConditionProcessorData(detail);
            // The current fromDatas is passed into DefAddRange and replaced by its result, so data
            // from earlier Set calls goes in together with the new map.
            fromDatas = CommonMethod.DefAddRange(fromDatas,CommonMethod.GetDefReceiptDetailData(detail));
        }


        public void SetSkuData(SkuEditDTO sku)
        {
            SetConditionProcessorData(sku);
            fromDatas = CommonMethod.DefAddRange(fromDatas, CommonMethod.GetDefSkuData(sku));
        }

        public void SetReceiptData(ReceiptEditDTO receipt)
        {
            SetConditionProcessorData(receipt);
            fromDatas = CommonMethod.DefAddRange(fromDatas, CommonMethod.GetDefReceiptData(receipt));
        }

        /// <summary>
        /// This only registers the e-book with the condition processor; unlike the other setters,
        /// it adds nothing to fromDatas.
        /// </summary>
        public void SetEBookData(ElectronicBookEditDTO ebook)
        {
            SetConditionProcessorData(ebook);
        }

        protected override object GetPrimaryData<T>(T item, string tableName)
        {
            // The lookup key is fixed to RECEIPT. A non-null result is returned for every
            // tableName, including the arrival, transport, trade-partner and UDF tables.
            var keyData = GetPrimaryDataByProcessorDataKey("RECEIPT");
            if (keyData != default(object))
            {
                return keyData;
            }

            // Any item that is not a ReceiptDetailEditDTO, null included, yields null rather than
            // an error.
            if (!(item is ReceiptDetailEditDTO receiptDetailDTO))
            {
                return null;
            }
            // ToUpper makes the match case-insensitive. Every header-side table is looked up by
            // the detail's RECEIPT_ID alone.
            switch (tableName.ToUpper())
            {
                case "RECEIPT":
                    return crud.GetByID<receipt>(receiptDetailDTO.RECEIPT_ID);
                case "RECEIPT_ARRIVAL":
                    return crud.GetByID<receipt_arrival>(receiptDetailDTO.RECEIPT_ID);
                case "RECEIPT_TRANSPORT":
                    return crud.GetByID<receipt_transport>(receiptDetailDTO.RECEIPT_ID);
                case "RECEIPT_TRADE_PARTNER":
                    return crud.GetByID<receipt_trade_partner>(receiptDetailDTO.RECEIPT_ID);
                case "RECEIPT_UDF":
                    return crud.GetByID<receipt_udf>(receiptDetailDTO.RECEIPT_ID);
                // An unlisted table raises a BusinessException whose resource-formatted message
                // includes the requested name.
                default:
                    throw new BusinessException(string.Format(C.R("Outbound_001250"), C.R("InboundInfoService_000052"), tableName));
            }
        }

    }
}
