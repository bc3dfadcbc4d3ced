/*
 * Defines the LPN service. It creates, searches and loads LPNs. After Init, the instance holds one
 * LPN, exposed through Lpn, and the update methods act on it.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Lpn服务接口
    /// </summary>
    public interface ILpnService
    {
        lpn Lpn { get; }

        lpn Get(string lpnId);

        void Create(string lpnId);

        /// <summary>
        /// customizedFunc receives the lpn entity, so the caller can adjust it during creation.
        /// </summary>
        void Create(string lpnId,Action<lpn> customizedFunc);

        /// <summary>
        /// 查找未关闭的Lpn
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<lpn> SearchLpn(SearchParameters search);

        void Init(string lpnId);

        /// <summary>
        /// Neither this method nor the UpdateLocation overloads take an LPN id, so they apply to
        /// the LPN loaded by Init.
        /// </summary>
        void UpdatePalletPosition(string palletPosition);
        void UpdateLocation(DTO.Enum.LpnLocationNew location);
        void UpdateLocation(DTO.Enum.ContainerLocation location);

        /// <summary>
        /// A third Create overload that builds the LPN from an edit DTO instead of an id.
        /// </summary>
        void Create(LpnEditDTO lpnEditDto);
    }
}
