using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Contract for pack records. Delete takes the IDs as one string and returns a result for each
    /// ID. SavePack and UpdatePack return lists of objects. The isIncrementSave flag defaults to
    /// false, so callers get the default save path unless they ask for increment saving.
    /// </summary>
    public interface IPackService
    {
        /// <summary>
        /// 通过ID删除Pack
        /// </summary>
        /// <param name="PackIDs"></param>
        List<SyncResult> DeletePackById(string PackIDs);

        /// <summary>
        /// 通过ID获取PackEditDTO
        /// </summary>
        /// <param name="PackId"></param>
        /// <returns></returns>
        PackEditDTO GetPackEditDTOById(string PackId);

        /// <summary>
        /// 通过条件获取Pack
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<PackQueryDTO> GetPackQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 通过条件获取明细Pack
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<PackDetailQueryDTO> GetPackDetailQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 保存Pack
        /// </summary>
        /// <param name="objectList"></param>
        /// <returns></returns>
        List<object> SavePack(List<PackEditDTO> objectList, bool isIncrementSave = false);

        /// <summary>
        /// 通过PackId查询Pack明细
        /// </summary>
        /// <param name="packId">装箱</param>
        /// <returns></returns>
        List<pack_detail> GetDetails(string packId);

        /// <summary>
        /// 更新Pack
        /// </summary>
        /// <param name="objectList"></param>
        /// <returns></returns>
        List<object> UpdatePack(List<PackEditDTO> objectList);
    }
}
