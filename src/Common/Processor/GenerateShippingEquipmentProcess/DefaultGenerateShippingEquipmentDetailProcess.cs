/*
 * Looks up stored shipping equipment details for a batch of submitted equipment status entries and
 * supplies extra values for each piece of equipment. Init keeps the submitted entries.
 * GetProcessData fetches details by their equipment numbers and rejects the batch when any number
 * has no detail or more than one. GetExtraStatus and GetExtraUdf then read the status and UDF from
 * the submitted entry that has the same number.
 */
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Repository;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingEquipmentProcess
{
    /// <summary>
    /// 默认的生成出库设备明细/>
    /// </summary>
    public class DefaultGenerateShippingEquipmentDetailProcess : IGenerateShippingEquipmentDetailProcess, IShippingEquipmentDetailExtra
    {
        IShippingEquipmentDetailRepository _repo;

        protected List<ShippingEquipmentStatusDTO> _datas;

        protected List<shipping_equipment_detail> _details;
        public DefaultGenerateShippingEquipmentDetailProcess(IShippingEquipmentDetailRepository repo)
        {
            _repo = repo;
        }

        public void Init(List<ShippingEquipmentStatusDTO> datas)
        {
            _datas = datas;
        }

        /// <summary>
        /// Because this is implemented explicitly, it is reachable only through the
        /// IGenerateShippingEquipmentDetailProcess type.
        /// </summary>
        List<shipping_equipment_detail> IGenerateShippingEquipmentDetailProcess.GetProcessData()
        {
            // Duplicate numbers in the submission are passed on to the repository as they are.
            var shippingEquipments = _datas.Select(x => x.EQUIPMENT_NO).ToList();
            var result = _repo.GetDetails(shippingEquipments);

            //校验操作的设备是否存在且唯一
            CheckEquipment(result);
            return result;
        }

        /// <summary>
        /// 校验提交的设备是否合规
        /// </summary>
        private void CheckEquipment(List<shipping_equipment_detail> details)
        {
            foreach (var data in _datas)
            {
                // Each submitted number must match exactly one fetched detail: none fails as not
                // found, two or more fail as not unique, and the first failing entry ends the
                // check.
                var detail = details.FirstOrDefault(x => x.EQUIPMENT_NO == data.EQUIPMENT_NO);
                if (detail == null)
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("设备号[" + data.EQUIPMENT_NO + "]对应的设备不存在!"));
                else if (details.Where(x => x.EQUIPMENT_NO == data.EQUIPMENT_NO).Count() > 1)
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("设备号[" + data.EQUIPMENT_NO + "]对应的设备不是唯一的!"));

            }
        }

        public string GetExtraStatus(shipping_equipment_detail detail)
        {
            // When several submitted entries share a number, the status of the first one is
            // returned.
            return _datas.FirstOrDefault(x => x.EQUIPMENT_NO == detail.EQUIPMENT_NO).EQIPMENT_STATUS;
        }

        public UDFSettingDTO GetExtraUdf(shipping_equipment_detail detail)
        {
            // Uses the same lookup as GetExtraStatus and returns the UDF of the first entry with
            // the detail's number.
            return _datas.FirstOrDefault(x => x.EQUIPMENT_NO == detail.EQUIPMENT_NO).UDF;
        }
    }
}
