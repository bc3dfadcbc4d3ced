/*
 * Registers one location group id and returns the location ids held for that group.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ILocGroupRelatedData
    {
        void Register(string locGroupId);

        List<string> GetLocIds();
    }
}
