/*
 * Exposes Init and a getter that returns the latest allocated location id as a string.
 */
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ILocLatestRelatedData
    {
        string GetLatestAllocateLoc();

        void Init();
    }
}
