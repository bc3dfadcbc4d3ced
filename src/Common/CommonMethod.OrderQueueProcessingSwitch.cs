/*
 * Reports whether queue processing is switched on for one order-queue function, read from the
 * cached system setting "SYS-10200". The setting text is parsed as JSON into a dynamic object, and
 * the property that matches the requested function is converted to a bool. An empty setting, JSON
 * that cannot be parsed, a null result or a function with no case all give false.
 */
using System;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        /// <summary>
        /// 读取sys_010200系统参数值
        /// </summary>
        /// <param name="functionName">队列处理功能</param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static bool IsOrderQueueProcessingSwitchOn(OrderQueueProcessingFunction functionName, IWmsWorkContext unity)
        {
            bool returnValue = false;
            string param = CacheSysSetting.GetSettingValue(unity, "SYS-10200", null, false);
            // A missing or empty setting turns queue processing off for every function.
            if (string.IsNullOrEmpty(param))
            {
                return returnValue;
            }
            dynamic orderQueueProcessing = null;
            try
            {
                orderQueueProcessing = JsonConvert.DeserializeObject<dynamic>(param);
            }
            catch (Exception ex)
            {
                // The raw setting and the serialized exception are logged, and false is returned,
                // so malformed JSON disables all functions instead of throwing to the caller.
                LogEx.LogInfo(C.R("[SYS-10200],[" + param + "]反序列化异常[" + JsonConvert.JsonSerializer(ex, false) + "]"));
                return returnValue;
            }
            // JSON that parses to null, such as the literal null, also falls through to false.
            if (orderQueueProcessing != null)
            {
                switch (functionName)
                {
                    case OrderQueueProcessingFunction.分配任务:
                        // Each case reads one named property of the parsed object, e.g.
                        // {"Allocate":true,"Pick":"false"} gives true for 分配任务 and false for 拣货任务.
                        returnValue = Convert.ToBoolean(orderQueueProcessing.Allocate);
                        break;
                    case OrderQueueProcessingFunction.拣货任务:
                        returnValue = Convert.ToBoolean(orderQueueProcessing.Pick);
                        break;
                    case OrderQueueProcessingFunction.复核任务:
                        returnValue = Convert.ToBoolean(orderQueueProcessing.Review);
                        break;
                    case OrderQueueProcessingFunction.发运任务:
                        returnValue = Convert.ToBoolean(orderQueueProcessing.Shipping);
                        break;
                    case OrderQueueProcessingFunction.备货确认任务:
                        returnValue = Convert.ToBoolean(orderQueueProcessing.StockupConfirm);
                        break;
                    case OrderQueueProcessingFunction.码盘任务:
                        returnValue = Convert.ToBoolean(orderQueueProcessing.Palletized);
                        break;
                    case OrderQueueProcessingFunction.收货任务:
                        returnValue = Convert.ToBoolean(orderQueueProcessing.Receiving);
                        break;
                    case OrderQueueProcessingFunction.上架任务:
                        // Putaway also accepts the text "true2" as on; that value is matched by
                        // its string form and returns before Convert.ToBoolean sees it.
                        if ("true2" == Convert.ToString(orderQueueProcessing.Putaway)) { returnValue = true; break; }
                        returnValue = Convert.ToBoolean(orderQueueProcessing.Putaway);
                        break;
                    case OrderQueueProcessingFunction.移库单确认:
                        returnValue = Convert.ToBoolean(orderQueueProcessing.InvMove);
                        break;
                    case OrderQueueProcessingFunction.调账单确认:
                        returnValue = Convert.ToBoolean(orderQueueProcessing.InventoryHistory);
                        break;
                    case OrderQueueProcessingFunction.仓库内转任务:
                        returnValue = Convert.ToBoolean(orderQueueProcessing.InvOtransfer);
                        break;
                    case OrderQueueProcessingFunction.库内转移任务:
                        returnValue = Convert.ToBoolean(orderQueueProcessing.InvTransfer);
                        break;
                    // Enum values without a case here keep the default false.
                    default:
                        break;
                }
            }
            return returnValue;
        }
    }

}
