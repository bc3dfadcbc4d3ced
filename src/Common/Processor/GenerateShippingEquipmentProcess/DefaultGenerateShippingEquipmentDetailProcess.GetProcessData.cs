/*
 * Loads the equipment detail records for a batch of status DTOs, then supplies each record's
 * status and UDF from its matching DTO. Init stores the DTO list, and GetProcessData fetches
 * details for all the listed equipment numbers through the repository. It throws unless every
 * number maps to exactly one detail. GetExtraStatus and GetExtraUdf read the same stored list, so
 * Init must be called before any of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingEquipmentProcess
{
    /// <summary>
    /// 生成发运设备明细数据
    /// </summary>
    public class DefaultGenerateShippingEquipmentDetailProcess : IGenerateShippingEquipmentDetailProcess, IShippingEquipmentDetailExtra
    {
        private IShippingEquipmentDetailRepository _repo;
        /// <summary>
        /// Set only by Init and read by every other method, so calling any of them before Init
        /// fails on a null list.
        /// </summary>
        protected List<ShippingEquipmentStatusDTO> _datas;
        protected List<shipping_equipment_detail> _details;

        public DefaultGenerateShippingEquipmentDetailProcess(IShippingEquipmentDetailRepository repo)
        {
            _repo = repo;
        }

        /// <summary>
        /// 初始化数据
        /// </summary>
        public void Init(List<ShippingEquipmentStatusDTO> datas)
        {
            _datas = datas;
        }

        /// <summary>
        /// An explicit interface implementation, so it can be called only through
        /// IGenerateShippingEquipmentDetailProcess.
        /// </summary>
        List<shipping_equipment_detail> IGenerateShippingEquipmentDetailProcess.GetProcessData()
        {
            var equipments = _datas.Select(x => x.EQUIPMENT_NO).ToList();
            var details = _repo.GetDetails(equipments);
            CheckEquipment(details);
            return details;
        }

        private void CheckEquipment(List<shipping_equipment_detail> details)
        {
            // DTOs are checked in list order and the first failure stops the loop: a number with
            // no detail throws "does not exist", and one with two details throws "not unique".
            foreach (var data in _datas)
            {
                if (details.FirstOrDefault(x => x.EQUIPMENT_NO == data.EQUIPMENT_NO) == null)
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("设备号[" + data.EQUIPMENT_NO + "]对应的设备不存在!"));
                }

                if (details.Where(x => x.EQUIPMENT_NO == data.EQUIPMENT_NO).Count() > 1)
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("设备号[" + data.EQUIPMENT_NO + "]对应的设备不是唯一的!"));
                }
            }
        }

        public string GetExtraStatus(shipping_equipment_detail detail)
        {
            // The first DTO with the same equipment number wins if _datas holds duplicates.
            return this._datas.FirstOrDefault(x => x.EQUIPMENT_NO == detail.EQUIPMENT_NO).EQIPMENT_STATUS;
        }

        public UDFSettingDTO GetExtraUdf(shipping_equipment_detail detail)
        {
            // Uses the same lookup as GetExtraStatus, so the UDF and the status always come from
            // the same DTO.
            return this._datas.FirstOrDefault(x => x.EQUIPMENT_NO == detail.EQUIPMENT_NO).UDF;
        }
    }
}
