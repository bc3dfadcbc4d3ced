/*
 * Decides whether a receipt line must carry a lot, by matching the cached order process to the
 * owner's process settings, and hands lot-attribute checks to the receipt service.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using System.Linq;
namespace SCM.WMS7.Service
{
    /// <summary>
    /// 入库管理
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// Returns true only when the owner's setting with the same ORPS_GUID as the order process
        /// has IS_LOT_REQUIRED equal to "Y"; any other flag value gives false.
        /// </summary>
        private bool IsCheckLotRequired(CacheReceiptRelatedData cacheRelatedData, CacheOwnerInfo ownerInfo, ReceiptDetailEditDTO item)
        {
            // 订单流程
            var process = cacheRelatedData.GetOrderProcess();
            // Without an order process there is no setting to match, so no lot is demanded.
            if (process == null)
            {
                return false;
            }

            // The SKU's owner takes precedence; the line's OWNER_ID is used only when SKU_OWNER_ID
            // is null or empty.
            string ownerID = string.IsNullOrEmpty(item.SKU_OWNER_ID) ? item.OWNER_ID : item.SKU_OWNER_ID;
            // If no setting matches, the null-conditional yields null, which is not "Y", so the
            // result is false.
            return ownerInfo.GetOwnerRpSettings(ownerID).FirstOrDefault(f => f.ORPS_GUID == process.ORPS_GUID)?.IS_LOT_REQUIRED == "Y";
        }

        /// <summary>
        /// Checks the line's lot attributes, as IReceiptService.CheckLotAttribute does for a
        /// receipt line.
        /// </summary>
        private void CheckLotAttribute(Quantum.Framework.IWmsWorkContext unity, ReceiptDetailEditDTO item)
            => unity.Resolve<IReceiptService>().CheckLotAttribute(item.RECEIPT_ID, item);
    }
}
