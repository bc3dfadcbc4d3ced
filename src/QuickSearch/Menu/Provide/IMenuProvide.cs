/*
 * One source of quick-search menus, answering a text search with a list of QuickSearchMenuDTO.
 */
using SCM.WMS7.DTO.Api.QuickSearch;
using System.Collections.Generic;

namespace SCM.WMS7.Service.QuickSearch.Menu.Provide
{
    /// <summary>
    /// 菜单提供者接口
    /// 将不同类型的菜单统一化管理
    /// </summary>
    public interface IMenuProvide
    {
        List<QuickSearchMenuDTO> Search(string text);
    }
}
