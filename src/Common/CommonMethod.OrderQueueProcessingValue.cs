/*
 * Reads the SYS-10200 system setting, parses it as JSON, and returns the string stored under the
 * property that the given order-queue processing function maps to. The caller gets an empty
 * string, not an exception, in each of these cases: the setting is missing or empty, it fails to
 * parse, it parses to null, or the function has no case below.
 */
using System;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.Common
{
	/// <summary>
	/// 通用方法类
	/// </summary>
	public partial class CommonMethod 
	{
	    /// <summary>
        /// 获取订单处理队列处理的作业功能表的值
        /// </summary>
        /// <param name="functionName"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static string GetOrderQueueProcessingValue(SCM.WMS7.DTO.Enum.OrderQueueProcessingFunction functionName,
            Quantum.Framework.IWmsWorkContext unity)
        {
            // Empty default shared by every early return and by unmatched functions.
            var value = string.Empty;

            // The raw setting comes from the settings cache through the work context.
            var configValue = CacheSysSetting.GetSettingValue(unity, "SYS-10200", null, false);

            // An absent or empty setting means nothing is configured, so parsing is not attempted.
            if (String.IsNullOrEmpty(configValue))
            {
                return value;
            }

            // 将json 字符串转为对象
            dynamic configObj = null;
            try
            {
                // Parsing to dynamic lets each case below read a property by name at run time.
                configObj = JsonConvert.DeserializeObject<dynamic>(configValue);
            }
            catch (Exception e)
            {
                // The raw setting and the serialized exception are logged, and the failure is
                // swallowed so the caller only sees an empty value.
                LogEx.LogInfo(R($"[SYS-10200],[{configValue}]反序列化异常[{JsonConvert.JsonSerializer(e, false)}]"));
                return value;
            }

            // A null parse result is skipped and leaves the empty default.
            if (configObj != null)
            {
                // Each case reads one JSON property. For example, the setting {"Pick":"1"} with
                // PickConfirmPrior yields "1". Property names do not always echo the enum member:
                // PutAwayPostPrior reads Allocate, and UpdateShippingOrderStatus reads
                // InventoryHistory.
                switch (functionName)
                {
                    case SCM.WMS7.DTO.Enum.OrderQueueProcessingFunction.PutAwayPostPrior:

                        value = Convert.ToString(configObj.Allocate);
                        break;
                    case SCM.WMS7.DTO.Enum.OrderQueueProcessingFunction.PickConfirmPrior:

                        value = Convert.ToString(configObj.Pick);
                        break;
                    case SCM.WMS7.DTO.Enum.OrderQueueProcessingFunction.ReviewDeliverPrior:

                        value = Convert.ToString(configObj.Review);
                        break;
                    case SCM.WMS7.DTO.Enum.OrderQueueProcessingFunction.ShippingPostPrior:

                        value = Convert.ToString(configObj.Shipping);
                        break;
                    case SCM.WMS7.DTO.Enum.OrderQueueProcessingFunction.StockupConfirmPrior:

                        value = Convert.ToString(configObj.StockupConfirm);
                        break;
                    case SCM.WMS7.DTO.Enum.OrderQueueProcessingFunction.PalletizedPost:

                        value = Convert.ToString(configObj.Palletized);
                        break;
                    case SCM.WMS7.DTO.Enum.OrderQueueProcessingFunction.ReceivingPostPrior:

                        value = Convert.ToString(configObj.Receiving);
                        break;
                    case SCM.WMS7.DTO.Enum.OrderQueueProcessingFunction.PutawayPostPrior:

                        value = Convert.ToString(configObj.Putaway);
                        break;
                    case SCM.WMS7.DTO.Enum.OrderQueueProcessingFunction.InvMovePostPrior:

                        value = Convert.ToString(configObj.InvMove);
                        break;
                    case SCM.WMS7.DTO.Enum.OrderQueueProcessingFunction.OtransferPostPrior:

                        value = Convert.ToString(configObj.InvOtransfer);
                        break;
                    case SCM.WMS7.DTO.Enum.OrderQueueProcessingFunction.TransferPostPrior:

                        value = Convert.ToString(configObj.InvTransfer);
                        break;
                    case SCM.WMS7.DTO.Enum.OrderQueueProcessingFunction.UpdateShippingOrderStatus:

                        value = Convert.ToString(configObj.InventoryHistory);
                        break;
                    // Functions without a case keep the empty default.
                    default:
                        break;
                }
            }

            return value;
        }    
	}
}
