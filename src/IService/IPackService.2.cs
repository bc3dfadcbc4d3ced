using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;


namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 包装设置Service
    /// </summary>
    public interface IPackService
    {
        /// <summary>
        /// 批量删除包装设置
        /// </summary>
        /// <param name="PackIDs">包装设置代码</param>
        /// <returns></returns>
        List<DTO.Other.SyncResult> DeletePackById(string PackIDs);

        /// <summary>
        /// 根据Id获取详情
        /// </summary>
        /// <param name="PackId"></param>
        /// <returns></returns>
        PackEditDTO GetPackEditDTOById(string PackId);

        /// <summary>
        /// 按查询条件获取查询结果集
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<PackQueryDTO> GetPackQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 按查询条件获取查询结果集
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<PackDetailQueryDTO> GetPackDetailQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 保存包装设置
        /// </summary>
        /// <param name="objectList"></param>
        /// <returns></returns>
        List<object> SavePack(List<PackEditDTO> objectList, bool isIncrementSave = false);

        /// <summary>
        /// Gets the pack detail entities for one pack id.
        /// </summary>
        List<pack_detail> GetDetails(string packId);

        /// <summary>
        /// Updates packs in bulk. Unlike SavePack, it takes no incremental-save flag. It returns a
        /// list of objects.
        /// </summary>
        List<object> UpdatePack(List<PackEditDTO> objectList);


    }
}
