using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    /// <summary>
    /// 收货验证组件
    /// </summary>
    public class ReceivingStrategyValidationBuilder
    {
        /// <summary>
        /// Holds no state; construction only.
        /// </summary>
        public ReceivingStrategyValidationBuilder()
        {
        }
    }
}
