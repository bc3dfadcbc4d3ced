using System.ComponentModel;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 泰凯订单物流状态操作类型
    /// </summary>
    public sealed class MelveTiaOrderOperationDesc
    {
        /// <summary>
        /// 定制接口拣货发货
        /// </summary>
        [Description("定制接口拣货发货")]
        public const string MelvetiaPickShipping = "MelvetiaPickShipping";

        /// <summary>
        /// 华为备品备件追溯扫码确认
        /// </summary>
        [Description("华为备品备件追溯扫码确认")]
        public const string UpdateShippingEquipmentStatus = "UpdateShippingEquipmentStatus";

    }

}
