/*
 * Quick-search menu lookup: Search by text returns many menus, Get by menu name returns one, and
 * two methods map a module id to CLR types.
 */
using SCM.WMS7.DTO.Api.QuickSearch;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.QuickSearch.Menu
{
    /// <summary>
    /// 菜单加载功能类接口
    /// 加载类按顺序可进行有优先选择开启关闭
    /// </summary>
    public interface IMenuProcess
    {
        List<QuickSearchMenuDTO> Search(string text);

        QuickSearchMenuDTO Get(string menuName);

        Type GetOrModelType(string moduleId);

        Type GetDtoQueryModelType(string moduleId);
    }
}
