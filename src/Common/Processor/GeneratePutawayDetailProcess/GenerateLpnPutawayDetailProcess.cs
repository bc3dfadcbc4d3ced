/*
 * Gathers the New-status putaway details of one LPN. Init must set the LPN before GetProcessData,
 * which queries the repository on each call.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.GeneratePutawayDetailProcess
{
    public class GenerateLpnPutawayDetailProcess: IGeneratePutawayDetailProcess
    {
        private string lpnId;
        private CrudRepositoryBase repo;

        public GenerateLpnPutawayDetailProcess(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public void Init(string lpnId)
        {
            this.lpnId = lpnId;
        }

        public List<putaway_detail> GetProcessData()
        {
            return repo.GetByQuery<putaway_detail>(n => n.LPN_ID == lpnId && n.PT_STATUS_SC == PutawayStatus.New, true, false);
        }
    }
}
