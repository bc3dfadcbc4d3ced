using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// The single-item SaveElectronicBook returns a SyncResult, while the list overload and the
    /// import save return plain object lists.
    /// </summary>
    public interface IEBookService
    {
        /// <summary>
        /// 获取电子账簿列表
        /// </summary>
        /// <param name="searchParameters">searchParameters</param>
        /// <returns>返回结果</returns>
        List<ElectronicBookQueryDTO> GetElectronicBook(SearchParameters searchParameters);

        /// <summary>
        /// 获取电子账簿列表
        /// </summary>
        /// <param name="ownerid">ownerId</param>
        /// <param name="skuids">skuid</param>
        /// <returns>返回结果</returns>
        List<ElectronicBookQueryDTO> GetEBooks(string ownerid, List<string> skuids);

        /// <summary>
        /// 保存导入的电子账簿
        /// </summary>
        /// <param name="electronicBook">electronicBook</param>
        /// <returns>返回结果</returns>
        List<object> SaveImportElectronicBook(List<object> electronicBook);

        /// <summary>
        /// 保存电子账簿
        /// </summary>
        /// <param name="eBookDtoList">eBookDto</param>
        /// <returns>返回结果</returns>
        List<object> SaveElectronicBook(List<ElectronicBookEditDTO> eBookDtoList);

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="ids">id</param>
        /// <returns>返回结果</returns>
        List<SyncResult> Delete(List<string> ids);

        /// <summary>
        /// 根据ID获取电子账簿数据
        /// </summary>
        /// <param name="id">电子账簿ID</param>
        /// <returns>返回结果</returns>
        ElectronicBookEditDTO GetElectronicBookById(string id);

        /// <summary>
        /// 保存电子账簿
        /// </summary>
        /// <param name="eBookEditDto">eBookDto</param>
        /// <returns>返回结果</returns>
        SyncResult SaveElectronicBook(ElectronicBookEditDTO eBookEditDto);
    }
}
