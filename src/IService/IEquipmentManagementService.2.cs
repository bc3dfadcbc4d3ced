/*
 * Declares equipment management: search, save, delete and status changes on equipment records. It
 * also covers the equipment cargo, related equipment and workbench settings attached to an
 * equipment code or id. Methods return entity types such as equipment_management and
 * equipment_cargo directly, as well as DTOs. One record can be looked up several ways: GetById,
 * Get by equipment code, and GetByCode.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Options;

namespace SCM.WMS7.Service.IService
{
    public interface IEquipmentManagementService
    {
        List<EquipmentManagementQueryDTO> GetEquipmentManagementQueryDTOByParam(SearchParameters seachParameters);
        bool DeleteEquipmentManagementByIds(List<string> EuqipmentIds);

        /// <summary>
        /// Takes a list of keys and one status value that applies to the whole call.
        /// </summary>
        void BatchModifyLocstatus(List<string> listKey, string status);

        /// <summary>
        /// Both save variants take the same edit DTO: SaveEuqipment returns a bool, and
        /// AddOrUpdateEuqipment returns a string.
        /// </summary>
        bool SaveEuqipment(EquipmentManagementEditDTO esquipmentManagementEditDTO);
        string AddOrUpdateEuqipment(EquipmentManagementEditDTO esquipmentManagementEditDTO);
        EquipmentManagementEditDTO GetEquipmentManagementEditDTOById(string gid);

        List<equipment_management> GetAll();

        #region 装备主档操作
        List<equipment_cargo> SearchEquipmentCargo(SearchParameters search);
        equipment_cargo GetEquipmentCargo(string guid);
        List<equipment_cargo> GetEquipmentCargos(string euqipmentId);
        string CreateEquipmentCargo(EquipmentCargoEditDTO editDto);
        void EditEquipmentCargo(EquipmentCargoEditDTO editDto);
        /// <summary>
        /// Cargo can be removed one row at a time by guid, or by equipment id.
        /// </summary>
        void DeleteEquipmentCargo(string guid);
        void DeleteEquipmentCargos(string euqipmentId);
        void DeleteEquipment(string euqipmentId);
        List<equipment_management> SearchEquipments(SearchParameters search);
        equipment_management GetById(string id);
        List<related_equipment_management> SearchRelatedEquipmentManagement(SearchParameters search);
        /// <summary>
        /// Takes one equipment code and a list of related equipment codes.
        /// </summary>
        void SaveRelatedEquipmentManagement(string equipmentCode, List<string> relatedEquipmentCodes);
        void DeleteRelatedEquipment(string guId);
        /// <summary>
        /// Checks an equipment_management record against a list of type strings and returns
        /// nothing.
        /// </summary>
        void CheckRelatedEquipmentTypes(SCM.WMS7.Model.Models.equipment_management equipmentManagement,
            System.Collections.Generic.List<string> equipmentTypes);
        //获取装备信息

        SCM.WMS7.Model.Models.equipment_management Get(string equipmentCode);
        List<string> GetEquipmentTypes(List<string> equipmentCodes);
        void StopTakingOrder(string equipmentCode);
        void Normal(string equipmentCode);

        List<SCM.WMS7.Model.Models.equipment_work_bench_setting> GetWorkBenchSetting(string equipmentCode);

        /// <summary>
        /// Takes an equipment code, a module, a type and the setting data as a JSON string, and
        /// returns a string. EditWorkBenchSetting addresses a setting by guid instead.
        /// </summary>
        string CreateWorkBenchSetting(string equipmentCode, string module, string type, string jsonData);
        void EditWorkBenchSetting(string guid, string type, string jsonData);
        /// <summary>
        /// Builds a WorkbenchOptions from a device type and a module rather than from an equipment
        /// code.
        /// </summary>
        WorkbenchOptions GenerateWorkbenchOptions(string deviceType, string module);

        equipment_management GetByCode(string euqipmentCode);

        #endregion
    }
}
