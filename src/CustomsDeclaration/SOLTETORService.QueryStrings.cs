/*
 * Keeps the SQL texts for inventory, shipping, location, LPN and pack queries, each with the same
 * @_@ token before its table or view name. It also has two predicates that test one inventory row
 * against the _lpnId or _loc field, which must be set before the predicate is used.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SOLTETORService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IYLLYService
    {
        /// <summary>
        /// 可用库存
        /// </summary>
        public static readonly string invStr = "SELECT * FROM @_@.VINV_LOT_LOC_LPN_CASE WHERE AVAILABLE_QTY>0  OR HOLD_QTY>0";

        /// <summary>
        /// 发货单
        /// </summary>
        public static readonly string shippedStr = "SELECT * FROM @_@.V_SHIPPING_DETAIL_LIST";

        /// <summary>
        /// 库位
        /// </summary>
        public static readonly string locStr = "SELECT * FROM @_@.LOCATION";

        /// <summary>
        /// 计算数量
        /// </summary>
        public static readonly string lpnStr = "SELECT COUNT(*) FROM @_@.LPN";
        /// <summary>
        /// PACK_LEVEL is compared with the string '4', not a number.
        /// </summary>
        public static readonly string lpnpackqtyStr = "SELECT * FROM @_@.pack_detail pd WHERE pd.PACK_LEVEL='4'";

        /// <summary>
        /// Its shape matches a method-group filter over inventory rows, keeping rows whose LPN_ID
        /// equals _lpnId.
        /// </summary>
        private bool IsCurrentLpn(vinventory n)
        {
            return n.LPN_ID == _lpnId;
        }

        private bool IsCurrentLoc(vinventory n)
        {
            // Matches only rows whose LOC equals _loc.
            return n.LOC == _loc;
        }
    }
}
