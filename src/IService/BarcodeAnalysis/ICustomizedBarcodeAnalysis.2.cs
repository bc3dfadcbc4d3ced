/*
 * Contract that turns a barcode into an object, given a barcode rule detail and a type string.
 */
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.IService.BarcodeAnalysis
{
    public interface ICustomizedBarcodeAnalysis
    {
        object BarcodeAnalysis(string barcode, BarcodeRuleDetailEditDTO barcodeRule, string barcodetype);
    }
}
