/*
 * Registers one location id and returns the SKU ids read for that location.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Extend;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ILocInvRelatedData
    {
        void Register(string locId);

        List<string> GetSkuIds();
    }
}
