using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.VAS.DriveInLocMethod.Interface
{
    /// <summary>
    /// Setters supply the inventory query, the business query, pickLpnId with its quantity, and
    /// type T. Execute performs the whole-pallet putaway transfer.
    /// </summary>
    public interface IDriveInlocInterface
    {
        /// <summary>
        /// 设置库存查询格式
        /// </summary>
        /// <param name="query"></param>
        void SetInvQuery(QueryModel query);

        /// <summary>
        /// 设置业务实体查询格式
        /// </summary>
        /// <param name="query"></param>
        void SetBusinessQuery(QueryModel query);

        /// <summary>
        /// 设置拣货信息
        /// </summary>
        /// <param name="pickLpnId"></param>
        /// <param name="qty"></param>
        void SerPickInfo(string pickLpnId, decimal qty);

        /// <summary>
        /// 执行整托上架转库
        /// </summary>
        void Execute();

        /// <summary>
        /// 设置处理类型
        /// </summary>
        void SetType<T>();
    }
}
