/*
 * Reads a barcode that carries a factory code between "Cat#" and "Lot#" and a lot between "Lot#"
 * and "Exp". The factory code is matched to a sku by FACTORY_ID. It returns an anonymous object
 * with that sku's owner and SKU IDs and the lot text. For example, "Cat# AB12 Lot# X9 Exp..."
 * gives factory code "AB12" and lot "X9". A missing factory code or an unknown sku raises a
 * BusinessException; a missing lot only yields an empty string.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System;
using System.Text.RegularExpressions;
using Quantum.FrameWorkCore.WebUI;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.IService.BarcodeAnalysis
{
    /// <summary>
    /// Cat#/Lot#格式条码解析
    /// </summary>
    public class TordatixBarcodeAnalysis : ICustomizedBarcodeAnalysis
    {
        private CrudRepositoryBase repo;

        /// <summary>The repository its field holds, from the work context it is made with.</summary>
        public TordatixBarcodeAnalysis(Quantum.Framework.IWmsWorkContext unity)
        {
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// 货主编码/货品编码做为输出
        /// </summary>
        /// <param name="barcode"></param>
        /// <param name="barcodeRule"></param>
        /// <param name="barcodetype"></param>
        /// <returns></returns>
        public object BarcodeAnalysis(string barcode, BarcodeRuleDetailEditDTO barcodeRule, string barcodetype)
        {
            // The lazy group stops at the first "Lot#" after "Cat#"; if either marker is absent,
            // or only spaces lie between them, the check below throws.
            string analysisBarcode = this.RegexMatchGroup(barcode, "Cat#(.*?)Lot#");
            if (string.IsNullOrWhiteSpace(analysisBarcode))
            {
                throw new BusinessException(C.R("条码" + barcode + "未匹配到Cat#开头Lot#结尾,请检查！"));
            }
            //匹配货品
            var sku = repo.Get<sku>(p => p.FACTORY_ID == analysisBarcode);
            if (sku == null)
            {
                throw new BusinessException(C.R("厂家编码" + analysisBarcode + "未匹配到货品信息,请检查！"));
            }
            // The lot is not checked: with no "Exp" after "Lot#", LOT is returned as an empty
            // string.
            string analysisBatch = this.RegexMatchGroup(barcode, "Lot#(.*?)Exp");
            return new
            {
                OWNER_ID = sku.OWNER_ID,
                SKU_ID = sku.SKU_ID,
                LOT = analysisBatch
            };
        }

        /// <summary>
        /// 正则表达式匹配组
        /// </summary>
        /// <param name="input"></param>
        /// <param name="pattern"></param>
        /// <returns></returns>
        private string RegexMatchGroup(string input, string pattern)
        {

            // The pattern is used as written, so "#" and the marker words must appear with the
            // same case.
            Match m = Regex.Match(input, pattern);
            if (!m.Success)
            {
                return string.Empty;
            }
            // Group 1 is the text between the markers, trimmed of surrounding white space.
            return m.Groups[1].Value?.Trim();
        }

    }
}
