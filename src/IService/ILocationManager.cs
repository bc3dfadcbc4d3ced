using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Location manager for gray box and double-deep racking. In gray box mode a location has
    /// separate virtual and physical codes. Call Initialize with an owner before use.
    /// </summary>
    public interface ILocationManager
    {
        /// <summary>
        /// 是否是灰箱模式
        /// </summary>
        bool IsGrayBoxMode { get;}
        /// <summary>
        /// 当灰箱模式时获取库位的虚拟库位
        /// </summary>
        /// <param name="lpnId">托盘的ID传空则是拣货状态</param>
        /// <param name="loc">库位</param>
        /// <returns></returns>
        string GetVirtualLoc(string lpnId, string loc);

        /// <summary>
        /// 当灰箱模式时获取库位的真实库位
        /// </summary>
        /// <param name="lpnId">托盘的ID传空则是拣货状态</param>
        /// <param name="loc">库位</param>
        /// <returns></returns>
        string GetPhysicsLoc(string lpnId, string loc);

        /// <summary>
        /// 更新Lpn的真实库位
        /// </summary>
        /// <param name="lpnId">Lpn的ID</param>
        /// <param name="loc">更新的库位</param>
        void UpdateLpnPhysicsLoc(string lpnId,string loc);

        /// <summary>
        /// 判断两个库位是否是相同的库位
        /// </summary>
        /// <param name="lpnId">lpnId</param>
        /// <param name="loc">库位</param>
        /// <param name="locOther">库位</param>
        /// <returns>布尔值</returns>
        bool IsSameVirtualLoc(string lpnId, string loc, string locOther);

        /// <summary>
        /// 当灰箱模式时获取库位的缓存库位
        /// </summary>
        /// <param name="loc"></param>
        /// <returns></returns>
        string GetPutawayPortLoc(string loc);

        /// <summary>
        /// 当灰箱模式时获取库位的缓存库位
        /// </summary>
        /// <param name="loc"></param>
        /// <returns></returns>
        string GetPutdownPortLoc(string loc);

        /// <summary>
        /// 当双深架方式时获取库位的缓存库位
        /// </summary>
        /// <param name="locGroup"></param>
        /// <param name="passage"></param>
        /// <returns></returns>
        location GetDoubleOutsideLoc(string locGroup,decimal? passage = null);

        /// <summary>
        /// 通过loc查询该loc中的lpn
        /// </summary>
        /// <param name="loc"></param>
        /// <returns></returns>
        lpn GetLpnInv(string loc);

        /// <summary>
        /// 判断当前库位是是否已经有LPN了
        /// </summary>
        /// <param name="loc"></param>
        /// <returns></returns>
        bool HasLpnInv(string loc);

        /// <summary>
        /// Sets the given location's status to OK.
        /// </summary>
        void UpdateLocToOK(string loc);

        /// <summary>
        /// 获取建议LPN双深位置的loc
        /// </summary>
        /// <param name="passage"></param>
        /// <param name="excludeLocGroup"></param>
        /// <returns></returns>
        string GetSuggestLpnDoubleLoc(decimal passage, string excludeLocGroup = null);

        /// <summary>
        /// 更新LPN库存状态
        /// </summary>
        /// <param name="lpnId">托盘号</param>
        /// <param name="stockStatus">库存状态</param>
        void UpdateLpnStockStatus(string lpnId, LpnLocationNew stockStatus);

        /// <summary>
        /// Sets the owner context that the mode and location lookups depend on. Call it before the
        /// other members.
        /// </summary>
        void Initialize(string ownerid);
    }
}
