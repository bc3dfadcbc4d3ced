using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Delete takes a list of ids, while the get method takes one id, and import returns a plain
    /// object list.
    /// </summary>
    public interface IEquipmentGpsService
    {
        /// <summary>
        /// 查询GPS设备管理界面
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<EquipmentGpsQueryDTO> GetGpsQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 根据iD删除gps设备
        /// </summary>
        /// <param name="ContainerIDs"></param>
        /// <returns></returns>
        string DeleteGpsByGuId(List<string> ContainerIDs);

        /// <summary>
        /// 根据id获取GPS设备修改DTO
        /// </summary>
        /// <param name="gpsGuid"></param>
        /// <returns></returns>
        EquipmentGpsEditDTO GetGpsEditDTOById(string gpsGuid);

        /// <summary>
        /// 保存GPS设备
        /// </summary>
        /// <param name="gpsDto">gpsDto</param>
        /// <returns></returns>
        string SaveGps(EquipmentGpsEditDTO gpsDto);

        /// <summary>
        /// 导入GPS设备
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        List<object> ImportEquipmentGps(List<EquipmentGpsImportDTO> items);
    }
}
