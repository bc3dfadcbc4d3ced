/*
 * Rule processor for SKU vendor links, type "SkuRelatedVendor", with SKU as its constraint table
 * and SKU_RELATED_VENDOR as its current table. SetSkuData hands the SKU DTO to the condition
 * processor and merges its source data into fromDatas. GetFromData returns registered SKU data
 * when present. Otherwise it loads the SKU for a sku_related_vendor item.
 */
using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebMVC;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultRule
{
    /// <summary>
    /// 货品供应商
    /// </summary>
    public class DataDefaultRuleSkuRelatedVendorProcessor : DataDefaultRuleAbstractProcessor
    {
        public DataDefaultRuleSkuRelatedVendorProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string Type => "SkuRelatedVendor";


        protected override List<string> ConstraintsTableNames => new List<string>()
        {
            "SKU",
        };


        protected override IEnumerable<string> CurrentTableNames => new string[] 
        {
            "SKU_RELATED_VENDOR"
        };


        public void SetSkuData(SkuEditDTO sku)
        {
            SetConditionProcessorData(sku);
            fromDatas = CommonMethod.DefAddRange(fromDatas, CommonMethod.GetDefSkuData(sku));
        }

        protected override object GetFromData<T>(T item, string tableName)
        {
            // Registered SKU data is returned for any requested table name, because the key is
            // fixed to "SKU".
            var orderData = GetPrimaryDataByProcessorDataKey("SKU");
            if (orderData == null)
            {
                // Without registered data, only a sku_related_vendor item supplies the keys to
                // load with; other items get null.
                if (!(item is sku_related_vendor vendor))
                {
                    return null;
                }

                string upperTableName = tableName.ToUpper();

                // The SKU row is loaded by the vendor link's OWNER_ID and SKU_ID. Any other table
                // name throws a BusinessException.
                if (upperTableName == "SKU")
                    return crud.GetByID<sku>(vendor.OWNER_ID, vendor.SKU_ID);
                else
                    throw new BusinessException(string.Format(C.R("Outbound_001250"), C.R("货品供应商"), tableName));
            }

            return orderData;
        }
    }
}
