using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.ApplicationService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolviriaService : AppServiceBase
    {
        #region 拣货工作台

        #region 获取拣货数据

        /// <summary>
        /// 获取拣货信息
        /// </summary>
        public partial class PickInfo : IsDataCompleted
        {
            /// <summary>
            /// 商品
            /// </summary>
            public string SKU_ID { get; set; }
            /// <summary>
            /// [OWNER_ID]
            /// </summary>
            public string OWNER_ID { get; set; }
            /// <summary>
            /// 是否所有商品已经拣货
            /// </summary>
            public bool IsCompleted { get; set; }
        }

        /// <summary>
        /// 拣货批次信息
        /// </summary>
        public class PickLotInfo
        {
            /// <summary>
            /// 批次属性
            /// </summary>
            public LotAttributeEditDTO Lot { get; set; }
            /// <summary>
            /// 备货数量
            /// </summary>
            public decimal? StockupQty { get; set; }
            /// <summary>
            /// 已拣数量
            /// </summary>
            public decimal? PickedQty { get; set; }
            /// <summary>
            /// 未拣数量
            /// </summary>
            public decimal? UnPickQty { get; set; }
        }

        #endregion

        #endregion
    }
}
