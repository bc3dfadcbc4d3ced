/*
 * Marks the container whose id was given to Init as putaway in progress (code "1020") while any of
 * its putaway details is still below Complete. Init must run before Exceute.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR
{
    public partial class CreatePutawayTaskBySkuContainerProcess : IDataProcessor<putaway_task_detail>
    {
        private WMSCrudRepository _repo;

        private string _lpnId;
        /// <summary>
        /// 上架中 (CustomizedContainerService Putawaying)
        /// </summary>
        private const string _putawayProcessing = "1020";

        public CreatePutawayTaskBySkuContainerProcess(WMSCrudRepository repo)
        {
            _repo = repo;
        }

        public void Init(string lpnId)
        {
            _lpnId = lpnId;
        }

        public void Exceute(List<putaway_task_detail> data)
        {
            // Containers already at "1020" are not loaded, so a repeat run finds nothing and skips
            // the update.
            var container = _repo.Get<SCM.WMS7.Model.Models.container>(x => x.CONTAINER_ID == _lpnId && x.CONTAINER_LOAD_STATUS_SC != _putawayProcessing);
            if (container != null)
            {
                // A detail with PT_STATUS_SC below PutawayStatus.Complete still counts as
                // outstanding. With none left, the container keeps its current status.
                if (_repo.GetQueryableByQuery<putaway_detail>(x => x.LPN_ID == _lpnId && x.PT_STATUS_SC < PutawayStatus.Complete).Any())
                {
                    container.CONTAINER_LOAD_STATUS_SC = _putawayProcessing;
                    _repo.Update(container);
                }
            }
        }
    }
}
