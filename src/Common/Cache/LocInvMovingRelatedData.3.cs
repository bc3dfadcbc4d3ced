/*
 * Registers a location id together with a LocMovingType of From or To, after which IsInvMoving
 * reports whether inventory there is moving.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Extend;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public enum LocMovingType
    {
        /// <summary>
        /// 自身
        /// </summary>
        From,

        /// <summary>
        /// 目标
        /// </summary>
        To
    }

    public interface ILocInvMovingRelatedData
    {
        void Register(string locId, LocMovingType type);

        bool IsInvMoving();
    }
}
