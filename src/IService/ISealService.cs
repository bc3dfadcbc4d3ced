using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Seal master data and import.
    /// </summary>
    public interface ISealService
    {
        /// <summary>
        /// Deletes a batch of seals by id.
        /// </summary>
        bool DeleteSealById(List<string> SealIDs);

        /// <summary>
        /// Loads one seal for editing.
        /// </summary>
        SealEditDTO GetSealEditDTOById(string SealId);

        /// <summary>
        /// Queries seals with search parameters.
        /// </summary>
        List<SealQueryDTO> GetSealQueryDTOByParam(SearchParameters seachParameters);

        //保存Seal主数据
        bool SaveSeal(SealEditDTO SealDto);
        /// <summary>
        /// 批量更新数据
        /// </summary>
        /// <param name="SealDtos"></param>
        /// <returns></returns>
        void BatchUpdate(List<SealEditDTO> SealDtos);
        /// <summary>
        /// 批量插入数据
        /// </summary>
        /// <param name="SealDtos"></param>
        /// <returns></returns>
        bool BatchInsert(List<SealEditDTO> SealDtos);

        /// <summary>
        /// 拿到要预先删除的数据ids
        /// </summary>
        /// <param name="SealIds"></param>
        /// <returns></returns>
        List<SealEditDTO> GetSealEditDTOByIds(string SealIds);


        /// <summary>
        /// 封条信息导入
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        List<object> ImportSealInformation(List<object> datas);



    }
}
