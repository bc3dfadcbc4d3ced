using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.WMS7;
using SCM.Contract.Common;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Api.PRIDETIA;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DataProvider.Views;
using Quantum.FrameWorkCore.Data;
using SCM.WMS7.Service.IService.BarcodeAnalysis;
using SCM.WMS7.Model.Common;

namespace SCM.WMS7.Service.IService.BarcodeAnalysis
{
    /// <summary>
    /// Client-specific parser plugged in through ICustomizedBarcodeAnalysis, so callers can use it
    /// without knowing which client's format it handles.
    /// </summary>
    public class ThirdTordatixBarcodeAnalysis : ICustomizedBarcodeAnalysis
    {
        /// <summary>
        /// Data-access repository and WMS work context that this parser keeps as instance state.
        /// </summary>
        private CrudRepositoryBase repo;
        private IWmsWorkContext unity;

        /// <summary>
        /// Parses a barcode of this client's format; the format (fields, separators, lengths) is shown nowhere in the tree.
        /// </summary>
        public object BarcodeAnalysis(string barcode, BarcodeRuleDetailEditDTO barcodeRule, string barcodetype)
        {
            throw new System.NotSupportedException("ThirdTordatixBarcodeAnalysis.BarcodeAnalysis is not in this tree.");
        }
    }
}
