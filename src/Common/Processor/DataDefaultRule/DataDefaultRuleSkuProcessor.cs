/*
 * Rule processor for SKUs, type "Sku", whose constraint and current table are both SKU. SetSkuData
 * hands the DTO to the condition processor and merges the SKU source data CommonMethod derives
 * from it into fromDatas. GetFromData always returns null.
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
    public class DataDefaultRuleSkuProcessor : DataDefaultRuleAbstractProcessor
    {
        public DataDefaultRuleSkuProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string Type => "Sku";


        protected override List<string> ConstraintsTableNames => new List<string>()
        {
            "SKU",
        };


        protected override IEnumerable<string> CurrentTableNames => new string[] 
        {
            "SKU"
        };


        public void SetSkuData(SkuEditDTO sku)
        {
            SetConditionProcessorData(sku);
            fromDatas = CommonMethod.DefAddRange(fromDatas, CommonMethod.GetDefSkuData(sku));
        }

        /// <summary>
        /// No table is loaded here; source values come only from what SetSkuData merged into
        /// fromDatas.
        /// </summary>
        protected override object GetFromData<T>(T item, string tableName)
        {
            return null;
        }
    }
}
