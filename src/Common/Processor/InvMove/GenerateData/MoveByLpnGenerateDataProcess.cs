/*
 * Loads the inventory rows found at one LPN and location and puts them into the default
 * assign-inventory provider. Callers then get that provider back as an IAssignInv. Init must set
 * the key before GenerateAssignInvProvide is called. The provider instance is reused, and its
 * inventory list is replaced on each generation.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Linq.Dynamic.Core;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Processor.GenerateInvMovePickProcess;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Common.Cache;
using Quantum.Framework;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using SCM.WMS7.Service.Common.Extensions;
namespace SCM.WMS7.Service.Common.Processor.InvMove.GenerateData
{
    public class MoveByLpnGenerateDataProcess
    {
        private IWmsWorkContext workContext;
        private InvKey invKey;
        private IAllocationInvProvide provide;
        private DefaultAssignInvProvide assignInvProvide;
        private IAssignInvProvideFactory assignProvide;
        private CrudRepositoryBase repo;

        public MoveByLpnGenerateDataProcess(IWmsWorkContext workContext,  IAllocationInvProvide provide,
            DefaultAssignInvProvide assignInvProvide, IAssignInvProvideFactory assignProvide,
            CrudRepositoryBase repo)
        {
            this.workContext = workContext;
            this.assignInvProvide = assignInvProvide;
            this.repo = repo;
        }

        public void Init(InvKey invKey)
        {
            this.invKey = invKey;
        }

        public IAssignInv GenerateAssignInvProvide()
        {
            var invs = GetInvs();
            // The provider is given these rows and then returned as it is.
            assignInvProvide.SetVinventories(invs);
            return assignInvProvide;
        }

        private List<vinventory> GetInvs()
        {
            // A row matches only when both LPN_ID and LOC are equal to the key's values.
            return repo.GetByQuery<vinventory>(a => a.LPN_ID == invKey.LPN_ID && a.LOC == invKey.LOC, true, true);
        }
    }
}
