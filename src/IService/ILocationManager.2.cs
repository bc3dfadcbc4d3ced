using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 眼睛集合虚实拆分接口 eg:GetVirtualLoc,GetPhysicsLoc,SetLocationLogicToVirtualLocation,SetVirtualLocationLogic
    /// </summary>
    public interface ILocationManager
    {

        /// <summary>
        /// Read-only here; nothing in this contract sets it.
        /// </summary>
        bool IsGrayBoxMode { get; }

        /// <summary>
        /// 根据货箱号、物理库位获取虚拟库位
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="loc"></param>
        /// <returns>虚拟库位</returns>
        string GetVirtualLoc(string lpnId, string loc);

        /// <summary>
        /// 查询实际物理库位
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="loc"></param>
        /// <returns>物理库位</returns>
        string GetPhysicsLoc(string lpnId, string loc);

        /// <summary>
        /// 更新实际物理库位
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="loc"></param>
        void UpdateLpnPhysicsLoc(string lpnId, string loc);

        /// <summary>
        /// 判断2个实际库位的虚拟库位是否相同
        /// </summary>
        /// <param name="lpnId">箱号</param>
        /// <param name="loc">实际库位</param>
        /// <param name="locOther">实际库位</param>
        /// <returns>虚拟库位是否相同</returns>
        bool IsSameVirtualLoc(string lpnId,string loc, string locOther);

        /// <summary>
        /// 根据实际库位查找上架端口实际库位
        /// </summary>
        /// <param name="loc"></param>
        /// <returns>上架端口实际库位</returns>
        string GetPutawayPortLoc(string loc);

        /// <summary>
        /// 根据实际库位查找下架端口实际库位
        /// </summary>
        /// <param name="loc"></param>
        /// <returns>下架端口实际库位</returns>
        string GetPutdownPortLoc(string loc);


        /// <summary>
        /// 获取堆垛区外侧库位
        /// </summary>
        /// <param name="locGroup"></param >
        /// <returns></returns>
        location GetDoubleOutsideLoc(string locGroup, decimal? passage=null);

        /// <summary>
        /// Returns one lpn for a location; HasLpnInv gives a bool for the same location argument.
        /// </summary>
        lpn GetLpnInv(string loc);

        /// <summary>
        /// 判断库位上是否有库存
        /// </summary>
        /// <param name="loc"></param>
        /// <returns></returns>
        bool HasLpnInv(string loc);

        /// <summary>
        /// 强制将库位库存状态改为整托
        /// </summary>
        /// <param name="loc"></param>
        void UpdateLocToOK(string loc);

        /// <summary>
        /// 获取建议的库位
        /// </summary>
        /// <param name="passage"></param>
        /// <param name="excludeLocGroup"></param>
        /// <returns></returns>
        string GetSuggestLpnDoubleLoc(decimal passage,string excludeLocGroup=null);

        /// <summary>
        /// Uses the LpnLocationNew enum, the same type ILpnService.UpdateLocation accepts.
        /// </summary>
        void UpdateLpnStockStatus(string lpnId, LpnLocationNew stockStatus);

        /// <summary>
        /// Initialize takes an owner id, while the lookups above take lpnId and loc. GetVirtualLoc,
        /// GetPhysicsLoc and IsSameVirtualLoc all need the lpnId, so the virtual/physical mapping
        /// depends on the container and not on the location alone.
        /// </summary>
        void Initialize(string ownerid);
    }
}
