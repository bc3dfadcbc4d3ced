/*
 * Sets confirmed putaway positions on putaway task rows and moves each task's LPN to that
 * position. Init must supply the DTO list first. Exceute then matches each task to a DTO by GUID
 * and copies the target location, plus the confirmer and device type when given, onto the task.
 * Finally it runs the shared LpnProcessor for that LPN.
 */
using SCM.WMS7.DTO.CustomsDeclaration.TELTETEC;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Inventory;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Putaway
{
    /// <summary>
    /// 额外处理lpn
    /// </summary>
	public class AdditionalLpnPutawayTaskProcess : IDataProcessor<putaway_task_detail>
    {
        public LpnProcessor _lpnProcessor;

        private List<LpnPutawayDTO> _datas;

        public AdditionalLpnPutawayTaskProcess(LpnProcessor lpnProcessor)
        {
            _lpnProcessor = lpnProcessor;
        }

        public void Init(List<LpnPutawayDTO> datas)
        {
            _datas = datas;
        }
        public void Exceute(List<putaway_task_detail> data)
        {
            foreach (var task in data)
            {
                var item = _datas.FirstOrDefault(x => x.GUID == task.GUID);
                var position = item.LPN_POSITION;
                task.TO_LPN_LOC = position.POSITION;

                // A blank confirmer or device type leaves the task's existing value in place
                // instead of clearing it.
                if (item.CONFIRM_BY.IsNotNullOrEmpty())
                {
                    task.CONFIRM_BY = item.CONFIRM_BY;
                }

                if (item.OPERATION_DEVICE_TYPE.IsNotNullOrEmpty())
                {
                    task.OPERATION_DEVICE_TYPE = item.OPERATION_DEVICE_TYPE;
                }


                //更新LPN货位
                _lpnProcessor.Init(task.LPN_ID);
                _lpnProcessor.SetlpnPosition(position);
                _lpnProcessor.UpdateLpnPosition();
            }
        }
    }
}
