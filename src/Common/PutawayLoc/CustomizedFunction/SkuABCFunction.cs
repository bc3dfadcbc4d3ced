/*
 * A configure-rule putaway strategy with helpers that map a SKU ABC class to the order in which
 * location ABC codes are tried.
 */
using Quantum.Framework;
using Quantum.Framework.Exception;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction
{
    public class SkuABCFunction : PutawayConfigureRuleStrategy
    {
        public SkuABCFunction(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// 根据ABC分类获取locencode(locaAbc)的排序
        /// </summary>
        /// <param name="skuABC"></param>
        /// <returns></returns>
        private List<string> GetLocABCSequences(string skuABC)
        {
            // The SKU's own class comes first, and a blank code ranks ahead of A for B and C; "C"
            // tries C, B, blank, A. Null, lowercase or unknown classes take the default order.
            switch (skuABC)
            {
                case "A":
                    return new List<string> { "A", "B", "C", "" };
                case "B":
                    return new List<string> { "B", "C", "", "A" };
                case "C":
                    return new List<string> { "C", "B", "", "A" };
                default:
                    return new List<string> { "", "C", "B", "A" };
            }
        }

        /// <summary>
        /// 获得不为空的字符
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private string GetRealString(string str)
        {
            // Maps null to empty so that a missing code matches the blank entries above.
            return string.IsNullOrEmpty(str) ? string.Empty : str;
        }
    }
}
