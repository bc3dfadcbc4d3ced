using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;


namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 编码规则Service
    /// </summary>
    public interface INextNumberGenService
    {
        /// <summary>
        /// 批量删除编码规则
        /// </summary>
        /// <param name="NextNumberGenIDs">编码规则代码</param>
        /// <returns></returns>
        bool DeleteNextNumberGenById(List<string> NextNumberGenIDs);

        /// <summary>
        /// 根据Id获取详情
        /// </summary>
        /// <param name="NextNumberGenId"></param>
        /// <returns></returns>
        NextNumberGenDTO GetNextNumberGenEditDTOById(string NextNumberGenId);

        /// <summary>
        /// 按查询条件获取查询结果集
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<NextNumberGenSearchDTO> GetNextNumberGenQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 保存编码规则
        /// </summary>
        /// <param name="NextNumberGenDto"></param>
        /// <returns></returns>
        bool SaveNextNumberGen(NextNumberGenDTO NextNumberGenDto);

    }
}
