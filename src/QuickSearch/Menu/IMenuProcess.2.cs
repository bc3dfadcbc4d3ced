using SCM.WMS7.DTO.Api.QuickSearch;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.QuickSearch.Menu
{
    /// <summary>
    /// 菜单处理
    /// </summary>
    public interface IMenuProcess
    {
        /// <summary>
        /// 搜索
        /// </summary>
        /// <param name="text">搜索文本</param>
        List<QuickSearchMenuDTO> Search(string text);

        /// <summary>
        /// 获取
        /// </summary>
        QuickSearchMenuDTO Get(string menuName);
        /// <summary>
        /// 获取OR模块的Type
        /// </summary>
        Type GetOrModelType(string moduleId);
        /// <summary>
        /// 获取DTO查询模型的Type
        /// </summary>
        Type GetDtoQueryModelType(string moduleId);
    }
}
