/*
 * Base for passage task-limit processors: it keeps the work context and resolves a CRUD repository
 * from it once at construction, exposing it to subclasses through Repo.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Businese;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    public abstract class PassagesTaskLimitProcessBase
    {
        protected Quantum.Framework.IWmsWorkContext unity;
        Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;

        public PassagesTaskLimitProcessBase(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
        }


        protected Quantum.FrameWorkCore.EFEx.CrudRepositoryBase Repo
        {
            get
            {
                return repo;
            }
        }
        /// <summary>
        /// Does nothing here, so the passage list keeps its order unless a subclass overrides this
        /// and reorders the list in place.
        /// </summary>
        public virtual void Process(List<int> passages, decimal taskLimit)
        {

        }
    }
}
