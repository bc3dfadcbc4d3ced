using Quantum.FrameWorkCore.CommonModels;

namespace SCM.WMS7.Contract.Common
{
    /// <summary>The WMS side of the suite's shared helpers (<see cref="global::SCM.Contract.Common.CommonHelper"/>).</summary>
    public static class CommonHelper
    {
        /// <summary>The warehouse the signed-in user works in, as the suite's helper gives it; null without a user.</summary>
        public static DTO_WMS_WAREHOUSE_INFO GetWarehouseFromSession()
        {
            return global::SCM.Contract.Common.CommonHelper.GetWarehouseFromSession();
        }
    }
}
