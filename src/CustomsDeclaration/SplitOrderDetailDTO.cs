/*
 * Carries an order detail's shipped and picked quantities as decimals, which keeps fractional
 * quantities exact.
 */
using System.Security.Cryptography;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class SplitOrderDetailDTO
    {
        /// <summary>
        /// 已发货数量
        /// </summary>
        public decimal SHIPPED_QTY { get; set; }
        /// <summary>
        /// 已拣货数量
        /// </summary>
        public decimal PICKED_QTY { get; set; }
    }
}
