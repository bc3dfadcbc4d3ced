/*
 * Holds location ids that come from an SQL string given to Init or from SetLocIds, and HasLocs
 * reports whether any are held.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface IPutawayConfigureRuleLocData
    {
        void Init(string sql);

        bool HasLocs(); 

        List<string> GetLocIds();

        void SetLocIds(List<string> locIds);
    }
}
