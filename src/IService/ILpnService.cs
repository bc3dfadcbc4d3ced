using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// LPN contract. Init binds Lpn, and the UpdatePalletPosition and UpdateLocation members then
    /// act on that bound LPN.
    /// </summary>
    public interface ILpnService
    {
        /// <summary>
        /// LPN bound by Init, which the update members act on.
        /// </summary>
        lpn Lpn { get; }

        /// <summary>
        /// 获取单个lpn实体类
        /// </summary>
        /// <param name="lpnId">主键</param>
        /// <returns>lpn</returns>
        lpn Get(string lpnId);

        /// <summary>
        /// 创建一个LPN
        /// </summary>
        /// <param name="lpnId"></param>
        void Create(string lpnId);

        /// <summary>
        /// 创建一个LPN
        /// </summary>
        /// <param name="lpnId"></param>
        void Create(string lpnId, Action<lpn> customizedFunc);

        /// <summary>
        /// 查询lpn
        /// </summary>
        /// <param name="search">查询DTO</param>
        /// <returns>查询结果</returns>
        List<lpn> SearchLpn(SearchParameters search);

        /// <summary>
        /// 初始化lpn
        /// </summary>
        /// <param name="lpnId"></param>
        void Init(string lpnId);

        /// <summary>
        /// 更新上架机位置
        /// </summary>
        /// <param name="palletPosition">上架机位置类型</param>
        void UpdatePalletPosition(string palletPosition);

        /// <summary>
        /// 更新库存位置
        /// </summary>
        /// <param name="location">新库存位置</param>
        void UpdateLocation(LpnLocationNew location);

        /// <summary>
        /// 更新容器位置
        /// </summary>
        /// <param name="location">容器位置</param>
        void UpdateLocation(ContainerLocation location);

        /// <summary>
        /// Creates an LPN from a full edit DTO rather than from an id alone.
        /// </summary>
        void Create(LpnEditDTO lpnEditDto);
    }

}
