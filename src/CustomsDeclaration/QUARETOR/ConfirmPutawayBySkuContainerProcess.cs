/*
 * After a putaway is confirmed by SKU, marks the container whose ID was given to Init as empty in
 * the warehouse. It does so only when the container is not already in that state and no putaway
 * detail on that LPN is still below Complete status. The putaway task details passed to Exceute
 * are not read; only the LPN from Init decides the result.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR
{
    /// <summary>
    /// 按SKU维度自动确认上架后，将容器状态设置为空托
    /// </summary>
    public partial class ConfirmPutawayBySkuContainerProcess : IDataProcessor<putaway_task_detail>
    {

        private WMSCrudRepository _repo;
        private string _lpnId;
        /// <summary>
        /// 空载在库 (CustomizedContainerService EmptyLoad / ContainerService.EmptyLoadInTheWarehouse)
        /// </summary>
        private const string _emptyLoadInWh = "10";
        public ConfirmPutawayBySkuContainerProcess(WMSCrudRepository repo)
        {
            _repo = repo;
        }

        public void Init(string lpnId)
        {
            _lpnId = lpnId;
        }
        public void Exceute(List<putaway_task_detail> data)
        {
            // Filtering out status "10" here means a container that is already empty is left
            // untouched and no update is issued.
            var c = _repo.Get<container>(x => x.CONTAINER_ID == _lpnId && x.CONTAINER_LOAD_STATUS_SC != _emptyLoadInWh);

            //没有满足确认完成的需要更新的容器为空，并且当前容器没有未上架完成的上架单
            if (c != null)
            {
                if (!_repo.GetQueryableByQuery<Model.Models.putaway_detail>(x => x.LPN_ID == _lpnId && x.PT_STATUS_SC < PutawayStatus.Complete).Any())
                {
                    c.CONTAINER_LOAD_STATUS_SC = _emptyLoadInWh;
                    _repo.Update(c);
                }
            }

        }
    }
}
