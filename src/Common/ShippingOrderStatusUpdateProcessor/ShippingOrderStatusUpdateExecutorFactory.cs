/*
 * Chooses the executor for one batch: the EF executor only for mode "EF" exactly as written, and
 * the Sql executor for any other value, null included.
 */
namespace SCM.WMS7.Service.Common.ShippingOrderStatusUpdateProcessor
{
    public class ShippingOrderStatusUpdateExecutorFactory
    {
        public static IShippingOrderStatusUpdateExecutor GetExecutor(string mode,ShippingOrderExecuteInfo executeInfo,ShippingOrderDataInfo dataInfo)
        {
            if(mode == "EF")
            {
                return new ShippingOrderStatusUpdateEFExecutor(executeInfo, dataInfo);
            }

            return new ShippingOrderStatusUpdateSqlExecutor(executeInfo, dataInfo);
        }
    }
}
