/*
 * Serves as the base for wave pick task detail processors: the constructor keeps the work context
 * and resolves a unit of work from it, and subclasses implement FilterDetails and SetCreateTasked
 * over WavePickTaskReturn lists.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess
{
    public abstract class DetailProcessBase
    {
        protected IWmsWorkContext unity;
        protected UnitOfWorkWrap<scmwmsContext> unitOfWork;

        protected DetailProcessBase(IWmsWorkContext unity)
        {
            this.unity = unity;
            // Resolved once here, so every subclass method works with this one stored instance
            // rather than resolving a new one on each call.
            this.unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }

        public abstract List<WavePickTaskReturn> FilterDetails(List<WavePickTaskReturn> details);

        public abstract void SetCreateTasked(List<WavePickTaskReturn> details);
    }
}
