/*
 * Searches the logged-in user's Wms7 menu entries by name and turns matches into DTOs with URL, ID
 * and the full path from the top-level menu. MenuRoles loads and localizes the roles once per
 * instance. Search filters by substring, and Get matches the exact name with a prefix fallback;
 * both build the path by walking ParentID links upward. SetMenuRoles clears the cache, so the next
 * access reloads from the logged-in user.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Service.QuickSearch.Menu.Provide;

namespace SCM.WMS7.Service.QuickSearch.Menu.Strategy;

/// <summary>
/// 菜单
/// </summary>
public class MenuProvide : IMenuProvide
{
    protected List<MenuRole> menuRoles;
    protected List<MenuRole> MenuRoles
    {
        get
        {
            if (menuRoles == null)
            {
                menuRoles = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser().GetListMenuRoles().Where(w=>w.SysID==EnumExtensions.Code(SCM.Configration.DTO.Enum.QuantumSystem.Wms7)).ToList();
                // Names are localized in place before any matching, so Search and Get compare
                // against translated names.
                menuRoles.ForEach(x => x.MenuName = Quantum.FrameWorkCore.WebUI.C.R(x.MenuName));
            }
            return menuRoles;
        }
    }

    /// <summary>
    /// 搜索菜单
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    public List<DTO.Api.QuickSearch.QuickSearchMenuDTO> Search(string text)
    {
        var menus = GetMenus(text);
        if (!menus.Any()) return new List<DTO.Api.QuickSearch.QuickSearchMenuDTO>();
        return menus.Select(x => BuildMenuDTO(x)).ToList();
    }

    /// <summary>
    /// 获取菜单
    /// </summary>
    /// <param name="menuName"></param>
    /// <returns></returns>
    public DTO.Api.QuickSearch.QuickSearchMenuDTO Get(string menuName)
    {
        // An exact name wins. Otherwise the first entry whose name is a strict prefix of menuName
        // is taken, so "Count Task List" can resolve to "Count Task". Only entries with a
        // DefaultUrl qualify.
        var menuRole = MenuRoles.FirstOrDefault(x =>
        {
            return x.MenuName == menuName && !string.IsNullOrEmpty(x.DefaultUrl);
        }) 
                       ?? MenuRoles.FirstOrDefault(x =>
        {
            return menuName.Length > x.MenuName.Length && menuName.StartsWith(x.MenuName)
                                                       && !string.IsNullOrEmpty(x.DefaultUrl);
        });
        if (menuRole == null) return null;
        return BuildMenuDTO(menuRole);
    }

    protected virtual List<MenuRole> GetMenus(string text)
    {
        // Uses a case-sensitive substring match and leaves out entries without a DefaultUrl.
        return MenuRoles.Where(x => x.MenuName.Contains(text) && !string.IsNullOrEmpty(x.DefaultUrl)).ToList();
    }

    private DTO.Api.QuickSearch.QuickSearchMenuDTO BuildMenuDTO(MenuRole menuRole)
    {
        var menu = new DTO.Api.QuickSearch.QuickSearchMenuDTO()
        {
            MenuName = menuRole.MenuName,
            MenuUrl = menuRole.DefaultUrl,
            MenuID = menuRole.MenuID
        };
        var menuPath = new List<string>();
        BuildMenuPath(menuPath, menuRole);
        menu.MenuPath = menuPath;
        // The first path element is the topmost ancestor found; for example, the path [Inventory,
        // Count, Count Task] gives the module Inventory.
        menu.Module = menuPath[0];
        return menu;
    }

    /// <summary>
    /// Recurses to the parent before adding its own name, so the path reads from the root down. The
    /// walk stops at ParentID "0" or at a parent missing from the user's list.
    /// </summary>
    private void BuildMenuPath(List<string> menuPath,MenuRole menuRole)
    {
        if (menuRole.ParentID != "0")
        {
            var pm = MenuRoles.Find(x => x.MenuID == menuRole.ParentID);
            if (pm != null)
            {
                BuildMenuPath(menuPath, pm);
            }
        }
        menuPath.Add(menuRole.MenuName);
    }

    private List<MenuRole> OriginalMenuRoles;

    /// <summary>
    /// Same walk as above. fatherMenuId is assigned at each level after the recursion, so it ends
    /// up holding the starting entry's own MenuID.
    /// </summary>
    private void BuildMenuPath(List<string> menuPath, MenuRole menuRole, ref string fatherMenuId)
    {
        if (menuRole.ParentID != "0")
        {
            var parent = MenuRoles.Find(x => x.MenuID == menuRole.ParentID);
            if (parent != null)
            {
                BuildMenuPath(menuPath, parent, ref fatherMenuId);
            }
        }
        fatherMenuId = menuRole.MenuID;
        menuPath.Add(menuRole.MenuName);
    }

    /// <summary>
    /// Returns this for chaining. The given list is kept in OriginalMenuRoles, and the cached roles
    /// are cleared.
    /// </summary>
    public MenuProvide SetMenuRoles(List<MenuRole> menuRoles)
    {
        this.OriginalMenuRoles = menuRoles;
        this.menuRoles = null;//重置对象
        return this;
    }
}
