/*
 * Matches inventory history by a ProveType. Init takes an id, AddConditionItem adds extra
 * conditions, and Execute runs.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.Jalvavia.ProveMatchInvHistory
{
    public interface IMatchInvHistory
    {
        string ProveType { get; }

        void AddConditionItem(List<ConditionItem> items);

        void Init(string id);

        void Execute();
    }
}
