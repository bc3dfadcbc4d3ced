using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.LocationManage.CalculateLocationLoadFactor
{
    public partial class PalletCalculate: ICalculate
    {
        List<sku> _skuInfo;
        List<inv_sku_loc> _invs;
        List<pack_detail> _packDetails;
        private location _locationInfo;
        private bool _isFromSku;
        /// <summary>
        /// Stores the data sets used by later calculations; this must be called before any
        /// calculation.
        /// </summary>
        public void Init(List<sku> skuInfo, List<inv_sku_loc> invs, List<pack_detail> packDetails, bool isFromSku)
        {
            this._skuInfo = skuInfo;
            this._invs = invs;
            this._packDetails = packDetails;
            this._isFromSku = isFromSku;
        }
    }
}
