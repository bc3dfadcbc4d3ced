using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Options;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// SaveEuqipment returns bool, while AddOrUpdateEuqipment returns a string for the same DTO.
    /// Callers must pick the method whose result they need.
    /// </summary>
    public interface IEquipmentManagementService
    {
        /// <summary>
        /// 查询设备管理界面
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<EquipmentManagementQueryDTO> GetEquipmentManagementQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 根据iD删除设备管理
        /// </summary>
        /// <param name="EuqipmentIds"></param>
        /// <returns></returns>
        bool DeleteEquipmentManagementByIds(List<string> EuqipmentIds);


        /// <summary>
        /// 批量修改货位状态
        /// </summary>
        /// <param name="listKey"></param>
        /// <param name="status"></param>
        void BatchModifyLocstatus(List<string> listKey, string status);

        /// <summary>
        /// 保存设备
        /// </summary>
        /// <param name="esquipmentManagementEditDTO"></param>
        bool SaveEuqipment(EquipmentManagementEditDTO esquipmentManagementEditDTO);

        /// <summary>
        /// 添加或修改资源
        /// </summary>
        /// <param name="esquipmentManagementEditDTO"></param>
        /// <returns></returns>
        string AddOrUpdateEuqipment(EquipmentManagementEditDTO esquipmentManagementEditDTO);

        /// <summary>
        /// 根据id获取设备管理修改DTO
        /// </summary>
        /// <param name="gid"></param>
        /// <returns></returns>
        EquipmentManagementEditDTO GetEquipmentManagementEditDTOById(string gid);

        /// <summary>
        /// 获取所有
        /// </summary>
        /// <returns></returns>
        List<equipment_management> GetAll();

        /// <summary>
        /// 搜索设备货物
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<equipment_cargo> SearchEquipmentCargo(SearchParameters search);

        /// <summary>
        /// 获取设备货物
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        equipment_cargo GetEquipmentCargo(string guid);

        /// <summary>
        /// 获取设备货物集合
        /// </summary>
        /// <param name="euqipmentId"></param>
        /// <returns></returns>
        List<equipment_cargo> GetEquipmentCargos(string euqipmentId);

        /// <summary>
        /// 新建设备货物
        /// </summary>
        /// <param name="editDto"></param>
        string CreateEquipmentCargo(EquipmentCargoEditDTO editDto);

        /// <summary>
        /// 编辑设备货物
        /// </summary>
        /// <param name="editDto"></param>
        void EditEquipmentCargo(EquipmentCargoEditDTO editDto);

        /// <summary>
        /// 删除设备货物
        /// </summary>
        /// <param name="guid"></param>
        void DeleteEquipmentCargo(string guid);

        /// <summary>
        /// 删除设备货物集合
        /// </summary>
        /// <param name="euqipmentId"></param>
        void DeleteEquipmentCargos(string euqipmentId);

        /// <summary>
        /// 删除设备
        /// </summary>
        /// <param name="euqipmentId"></param>
        void DeleteEquipment(string euqipmentId);

        /// <summary>
        /// 搜索设备
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<equipment_management> SearchEquipments(SearchParameters search);

        /// <summary>
        /// 获取设备
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        equipment_management GetById(string id);

        /// <summary>
        /// 搜索关联设备
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<related_equipment_management> SearchRelatedEquipmentManagement(SearchParameters search);

        /// <summary>
        /// 保存关联设备
        /// </summary>
        /// <param name="equipmentCode"></param>
        /// <param name="relatedEquipmentCodes"></param>
        void SaveRelatedEquipmentManagement(string equipmentCode, List<string> relatedEquipmentCodes);

        /// <summary>
        /// 删除关联设备
        /// </summary>
        /// <param name="guId"></param>
        void DeleteRelatedEquipment(string guId);

        /// <summary>
        /// 验证关联设备类型
        /// </summary>
        /// <param name="equipmentManagement"></param>
        /// <param name="equipmentTypes"></param>
        void CheckRelatedEquipmentTypes(equipment_management equipmentManagement, List<string> equipmentTypes);

        /// <summary>
        /// 获取设备
        /// </summary>
        /// <param name="equipmentCode"></param>
        /// <returns></returns>
        equipment_management Get(string equipmentCode);

        /// <summary>
        /// 获取设备类型
        /// </summary>
        /// <param name="equipmentCodes"></param>
        /// <returns></returns>
        List<string> GetEquipmentTypes(List<string> equipmentCodes);

        /// <summary>
        /// 停止接单
        /// </summary>
        /// <param name="equipmentCode"></param>
        void StopTakingOrder(string equipmentCode);

        /// <summary>
        /// 设备正常
        /// </summary>
        /// <param name="equipmentCode"></param>
        void Normal(string equipmentCode);

        /// <summary>
        /// 获取工作台设置
        /// </summary>
        /// <param name="equipmentCode"></param>
        /// <returns></returns>
        List<equipment_work_bench_setting> GetWorkBenchSetting(string equipmentCode);

        /// <summary>
        /// 保存工作台设置
        /// </summary>
        /// <param name="equipmentCode"></param>
        /// <param name="module"></param>
        /// <param name="type"></param>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        string CreateWorkBenchSetting(string equipmentCode, string module, string type, string jsonData);

        /// <summary>
        /// 编辑工作台设置
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="type"></param>
        /// <param name="jsonData"></param>
        void EditWorkBenchSetting(string guid, string type, string jsonData);

        /// <summary>
        /// 生成工作台选项
        /// </summary>
        /// <returns></returns>
        WorkbenchOptions GenerateWorkbenchOptions(string deviceType, string module);

        /// <summary>
        /// 获取设备设置
        /// </summary>
        /// <param name="euqipmentCode"></param>
        /// <returns></returns>
        equipment_management GetByCode(string euqipmentCode);
    }
}
