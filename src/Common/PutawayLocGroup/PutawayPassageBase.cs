/*
 * Base for readers that find the last passage used. It resolves the repository from the work
 * context at construction. SetCondition stores an optional extra filter for implementations that
 * apply it, and GetLastPassage returns null when there is no passage.
 */
namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    using Quantum.Framework;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
    using SCM.WMS7.Model.Models;

    public abstract partial class PutawayPassageBase: IPutawayPassage
    {
        protected IWmsWorkContext unity;
        protected CrudRepositoryBase repo;

        protected PutawayPassageBase(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        protected QueryModel condition;

        public abstract decimal? GetLastPassage();

        public void SetCondition(QueryModel condition)
        {
            this.condition = condition;
        }
    }
}
