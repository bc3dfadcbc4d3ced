/*
 * Declares a pluggable barcode parser whose untyped result leaves callers to know each
 * implementation's shape.
 */
using Quantum.FrameWorkCore.Data;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.IService.BarcodeAnalysis
{
    public interface ICustomizedBarcodeAnalysis
    {
        public object BarcodeAnalysis(string barcode, BarcodeRuleDetailEditDTO barcodeRule, string barcodetype);
    }
}
