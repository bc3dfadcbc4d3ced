/*
 * Extends the shipping order service with a query that returns the IDs of one page of matching
 * orders. It also declares two classes of boolean options for creating orders and order details,
 * which hold no logic of their own.
 */
using Quantum.FrameWorkCore.Extend;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Common;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Common.Extension;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Common;
using Newtonsoft.Json;
using SCM.WMS7.Service.Common.Global;
using SCM.Contract.WebWork.Extension;
using SCM.WMS7.Model.ModelExt;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service
{
    public partial class ShippingOrderService : IShippingOrderService
    {
        /// <summary>
        /// Fetches a page of shipping_order rows through _crud.GetByPage, filtered by both the
        /// search parameters and the raw SQL condition, then keeps only SHIPPING_ORDER_ID in the
        /// order the rows came back.
        /// </summary>
        public List<string> SearchOrderIds(SearchParameters seachParameters, string sqlWhere)
        {
            return _crud.GetByPage<shipping_order>(seachParameters, sqlWhere, true).Select(n => n.SHIPPING_ORDER_ID).ToList();
        }
    }

    public class OrderCreateOperation
    {
        /// <summary>
        /// 新建出库单时，是否启用默认值方案里的默认值
        /// </summary>
        public bool IsSetDefault { get; set; }
        /// <summary>
        /// 新建出库单时，是否为导入出库单
        /// </summary>
        public bool IsImport { get; set; }

        public bool IsNotReloadOrderCache { get; set; }
    }

    /// <summary>
    /// Each flag is false until set, so a new instance has all three options off.
    /// </summary>
    public class OrderDetailCreateOperation
    {
        public bool IsCheckOrderFlow { get; set; }

        public bool IsNoCheckDetailStatus { get; set; }

        public bool IsNoCheckOrderStatus { get; set; }
       
    }
}
