/*
 * Declares a matcher tied to a ProveType. It accepts extra condition items, is initialised with an
 * id and then executes.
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
