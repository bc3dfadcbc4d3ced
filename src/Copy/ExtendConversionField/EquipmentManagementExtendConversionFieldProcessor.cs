/*
 * Supplies the extra field value for copying an equipment record. Init keeps only the new id and
 * ignores the original id. GetProcessData throws a BusinessException when an equipment_management
 * row already has that id as its EQUIPMENT_CODE; otherwise it returns the id under the
 * EQUIPMENT_ID key.
 */
using Quantum.Applications.User;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService.Copy;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Copy.ExtendConversionField
{
    public class EquipmentManagementExtendConversionFieldProcessor : IExtendConversionFieldProcessor
    {
        string newId;
        CrudRepositoryBase repo;

        public EquipmentManagementExtendConversionFieldProcessor(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public void Init(string orgId, string newId)
        {
            this.newId = newId;
        }

        public Dictionary<string, object> GetProcessData()
        {
            CheckAlreadyExist();
            return new Dictionary<string, object> { { "EQUIPMENT_ID", newId } };
        }

        void CheckAlreadyExist()
        {
            // The new id is checked against EQUIPMENT_CODE, although it is returned as the
            // EQUIPMENT_ID value.
            var existInCrowd = repo.Get<equipment_management>(a => a.EQUIPMENT_CODE == newId);
            if (existInCrowd != null)
            {
                throw new BusinessException(newId + C.R("数据已存在") + "！");
            }
        }
    }
}
