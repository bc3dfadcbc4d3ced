/*
 * Back-end-driven inventory operation, configured with inventory and business queries, a pick LPN
 * with its quantity and a generic type, and run by Execute.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.VAS.DriveInLocMethod.Interface
{
    /// <summary>
    /// 后端驱动型库存
    /// </summary>
    public interface IDriveInlocInterface
    {
        void SetInvQuery(QueryModel query);

        void SetBusinessQuery(QueryModel query);

        void SerPickInfo(string pickLpnId, decimal qty);

        void Execute();

        void SetType<T>();
    }
}
