/*
 * Searches the login user's menus by translated name and returns each match with its path from the
 * top menu down, using the top menu's name as its module. MenuRoles is loaded once per instance.
 * Search filters that list, and BuildMenuPath walks ParentID links recursively to build each path.
 */
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.Service.Sys;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.QuickSearch
{
    public class SearchMenuService
    {
        private List<MenuRole> menuRoles;

        private List<MenuRole> MenuRoles
        {
            get
            {
                if (menuRoles == null)
                {
                    menuRoles = UserContext.GetLoginUser().GetListMenuRoles();
                    // Names are replaced on the loaded objects themselves; no copy is made.
                    menuRoles.ForEach(x => x.MenuName = x.MenuName.R());
                }
                return menuRoles;
            }
        }


        /// <summary>
        /// 快速菜单查询
        /// </summary>
        public List<QuickSearchMenuDTO> Search(string text)
        {
            // Case-sensitive substring match on the translated name; menus without a DefaultUrl
            // are left out. A null text makes Contains throw.
            var data = MenuRoles.Where(x => x.MenuName.Contains(text) && !string.IsNullOrEmpty(x.DefaultUrl)).ToList();
            if (data.Any())
            {
                return data.Select(x => BuildMenuDTO(x)).ToList();

            }
            else
            {
                return new List<QuickSearchMenuDTO>();
            }
        }


        private QuickSearchMenuDTO BuildMenuDTO(MenuRole menuRole)
        {
            var result = new QuickSearchMenuDTO
            {
                MenuName = menuRole.MenuName,
                MenuUrl = menuRole.DefaultUrl
            };

            var menuPath = new List<string>();
            BuildMenuPath(menuPath, menuRole);
            result.MenuPath = menuPath;
            // BuildMenuPath always adds the menu itself, so index 0 exists. Unlike MenuProvide,
            // this DTO gets no MenuID or FatherMenuId.
            result.Module = menuPath[0];
            return result;

        }

        private void BuildMenuPath(List<String> menuPath, MenuRole menuRole)
        {
            // "0" marks a root, and a parent missing from MenuRoles also ends the walk. Ancestors
            // are added before the menu itself, so the path reads top-down.
            if (menuRole.ParentID != "0")
            {
                var parent = MenuRoles.Find(x => x.MenuID == menuRole.ParentID);
                if (parent != null)
                {
                    BuildMenuPath(menuPath, parent);
                }
            }
            menuPath.Add(menuRole.MenuName);
        }
    }

}
