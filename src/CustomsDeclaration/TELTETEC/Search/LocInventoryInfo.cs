using System.Collections.Generic;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.CommonModels.ApiRequest;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Search
{
    /// <summary>
    /// 库位库存信息
    /// </summary>
    public class LocInventoryInfo
    {
        /// <summary>
        /// 库位
        /// </summary>
        public string LOC { get; set; }
        /// <summary>
        /// 库位LP数量
        /// </summary>
        public int LPN_COUNT { get; set; }
        /// <summary>
        /// 库位体积
        /// </summary>
        public decimal TOTAL_VOLUME { get; set; }
        /// <summary>
        /// 库位已用体积
        /// </summary>
        public decimal OCCUPIED_VOLUME { get; set; }
        /// <summary>
        /// 明细
        /// </summary>
        public List<InventoryQueryByLocDTO> DATAS { get; set; }
    }
}
