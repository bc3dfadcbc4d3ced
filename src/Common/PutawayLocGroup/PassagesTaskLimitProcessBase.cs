/*
 * Base for per-passage task-limit processing. Process does nothing unless a subclass overrides it,
 * and Repo gives subclasses read access to the private repository field.
 */
namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    using System.Collections.Generic;
    using Quantum.Framework;
    using Quantum.FrameWorkCore.EFEx;

    public abstract partial class PassagesTaskLimitProcessBase
    {
        protected IWmsWorkContext unity;

        private CrudRepositoryBase repo;

        protected CrudRepositoryBase Repo
        {
            get
            {
                return this.repo;
            }
        }

        public virtual void Process(List<int> passages, decimal taskLimit)
        {

        }
    }
}
