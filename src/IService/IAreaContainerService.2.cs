using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 区域对应承载业务层
    /// </summary>
    public interface IAreaContainerService
    {   /// <summary>
        /// 查询区域容器类型对应关系表
        /// </summary>
        /// <param name="searchParameters">查询参数条件</param>
        /// <returns>区域容器类型对应关系列表</returns>
        List<AreaContainerQueryDTO> GetQueryModeList(SearchParameters searchParameters);
        /// <summary>
        /// 保存区域容器类型对应关系数据
        /// </summary>
        /// <param name="editDTO">编辑区域容器实体DTO</param>
        /// <returns>编辑区域容器实体DTO</returns>
        AreaContainerEditDTO Save(AreaContainerEditDTO editDTO);
        /// <summary>
        /// 更新区域容器类型对应关系数据
        /// </summary>
        /// <param name="editDTO">编辑区域容器实体DTO</param>
        /// <returns>编辑区域容器实体DTO</returns>
        AreaContainerEditDTO Update(AreaContainerEditDTO editDTO);
        /// <summary>
        /// 删除数据
        /// </summary>
        /// <param name="ids">需要删除记录主键</param>
        /// <returns></returns>
        bool Delete(List<string> ids);

        /// <summary>
        /// 获取区域容器数据对象
        /// </summary>
        /// <param name="id">编辑区域容器实体Id</param>
        /// <returns>数据对象AreaContainerEditDTO</returns>
        AreaContainerEditDTO GetAreaContainerByID(string id);
    }
}
