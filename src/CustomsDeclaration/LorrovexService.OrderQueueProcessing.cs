/*
 * Reports whether one order-queue processing function is switched on, by reading the cached system
 * setting "SYS-10200" as a JSON object that holds one flag per function. The caller passes a
 * function, and the matching property of the parsed object is converted to a boolean. The result
 * is false when the setting is empty, cannot be deserialized, deserializes to null, or names a
 * function with no case below. The method keeps no state of its own and reads the setting on every
 * call.
 */
using System;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.CustomsDeclaration.LorrovexDto;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.WMS.DtoStatistics;
using SCM.WMS7.Model.CustomsDeclaration.Entity;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.IService.WMS;
using SCM.WMS7.DTO.Cloud;
using SCM.WMS7.DTO.WMS;
using SCM.WMS7.Model.WMS.Entity;
using SCM.WMS7.DTO.CustomsDeclaration.LorrovexLogDto;
using SCM.WMS7.Service.Common.PdfTemplate;
using SCM.WMS7.DTO.CustomsDeclaration.SortingFailing;
using SCM.WMS7.DTO.CustomsDeclaration.OperaLogDto;
using SCM.WMS7.DTO.CustomsDeclaration.WarehouseInventoryItem;
using SCM.WMS7.DTO.CustomsDeclaration.SummaryIncuDto;
using SCM.WMS7.DTO.CustomsDeclaration.SummaryByProvinceDto;
using SCM.WMS7.DTO.CustomsDeclaration.LorrovexRecipientDto;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.CustomsDeclaration.OagglBackDto;
using SCM.WMS7.DTO.CustomsDeclaration.TransportationCompanyDto;
using SCM.WMS7.DTO.CustomsDeclaration.WarehouseInventoryComputerDto;
using SCM.WMS7.DTO.CustomsDeclaration.WarehouseInventorySumDto;
using SCM.WMS7.DTO.CustomsDeclaration.WarehouseInventoryOutQtyDto;
using SCM.WMS7.DTO.CustomsDeclaration.LorrovexBackDto;
using SCM.WMS7.DTO.CustomsDeclaration.ShopifyLorrovexDto;
using SCM.WMS7.DTO.CustomsDeclaration.YhrBackDto;
using SCM.WMS7.DTO.CustomsDeclaration.YhrGoodsCombinationDto;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        private bool IsOrderQueueProcessingSwitchOn(OrderQueueProcessingFunction functionName)
        {
            // Starts false, so every early return and every unmatched function reports the switch
            // as off.
            bool isOpen = false;
            // 查询开关值
            string settingValue = CacheSysSetting.GetSettingValue(_unity, "SYS-10200", null, false);
            // A null or empty setting means the switches are off.
            if (string.IsNullOrEmpty(settingValue))
                return isOpen;
            dynamic jObject = null;
            // 开关值
            try
            {
                // Deserializing to object and then reading it through dynamic lets each case reach
                // a property by name without a fixed DTO class.
                jObject = JsonConvert.DeserializeObject<object>(settingValue);
            }
            catch (Exception ex)
            {
                // A malformed setting is logged with its raw text and the serialized exception,
                // then treated as off rather than thrown to the caller.
                LogEx.LogInfo(C.R("[SYS-10200],[" + settingValue + "]" + C.R("") + "[" + JsonConvert.JsonSerializer(ex, false) + "]"));
                return isOpen;
            }
            if (jObject != null)
            {
                // Only deserialization is inside the try, so an exception thrown by
                // Convert.ToBoolean below reaches the caller.
                switch (functionName)
                {
                    // Some JSON keys differ from the enum names: Assigning reads "Allocate",
                    // Picking reads "Pick" and Reviewing reads "Review". For example, a setting of
                    // {"Allocate":true} returns true when Assigning is passed.
                    case OrderQueueProcessingFunction.Assigning:
                        isOpen = Convert.ToBoolean(jObject.Allocate);
                        break;
                    case OrderQueueProcessingFunction.Picking:
                        isOpen = Convert.ToBoolean(jObject.Pick);
                        break;
                    case OrderQueueProcessingFunction.Reviewing:
                        isOpen = Convert.ToBoolean(jObject.Review);
                        break;
                    // From Shipping down, each JSON key has the same name as its enum member.
                    case OrderQueueProcessingFunction.Shipping:
                        isOpen = Convert.ToBoolean(jObject.Shipping);
                        break;
                    case OrderQueueProcessingFunction.StockupConfirm:
                        isOpen = Convert.ToBoolean(jObject.StockupConfirm);
                        break;
                    case OrderQueueProcessingFunction.Palletized:
                        isOpen = Convert.ToBoolean(jObject.Palletized);
                        break;
                    case OrderQueueProcessingFunction.Receiving:
                        isOpen = Convert.ToBoolean(jObject.Receiving);
                        break;
                    case OrderQueueProcessingFunction.Putaway:
                        isOpen = Convert.ToBoolean(jObject.Putaway);
                        break;
                    case OrderQueueProcessingFunction.InvMove:
                        isOpen = Convert.ToBoolean(jObject.InvMove);
                        break;
                    case OrderQueueProcessingFunction.InventoryHistory:
                        isOpen = Convert.ToBoolean(jObject.InventoryHistory);
                        break;
                    case OrderQueueProcessingFunction.InvOtransfer:
                        isOpen = Convert.ToBoolean(jObject.InvOtransfer);
                        break;
                    case OrderQueueProcessingFunction.InvTransfer:
                        isOpen = Convert.ToBoolean(jObject.InvTransfer);
                        break;
                }
            }
            // Holds the converted flag for a matched function, or the initial false when no case
            // matched.
            return isOpen;
        }
    }
}
