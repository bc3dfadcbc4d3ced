/*
 * Base class for quick menu search. A subclass picks matching MenuRole entries through GetMenus,
 * and Search turns each one into a QuickSearchMenuDTO carrying its ancestor path, its module and
 * its top menu id. Menu data comes from the login user unless SetMenuRoles supplied a list. That
 * data is copied once with translated names and reused until SetMenuRoles resets it.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.Service.Common.Search;
using SCM.WMS7.Service.QuickSearch.Menu.Provide;

namespace SCM.WMS7.Service.QuickSearch.Menu.Strategy
{
    /// <summary>
    /// 按菜单快速搜索
    /// </summary>
    public abstract class MenuProvide : IMenuProvide
    {
        private List<MenuRole> menuRoles;

        /// <summary>
        /// Source list; menuRoles holds translated copies of its entries.
        /// </summary>
        private List<MenuRole> OriginalMenuRoles;

        /// <summary>
        /// 菜单数据
        /// </summary>
        protected List<MenuRole> MenuRoles
        {
            get
            {
                if (menuRoles == null)
                {
                    if (OriginalMenuRoles == null)
                    {
                        OriginalMenuRoles = UserContext.GetLoginUser().GetListMenuRoles();
                    }
                    //我们库做了权限的隔离，所以只是返回一级目录的伪菜单，需要进行关键字匹配的时候只能全匹配出来再过滤
                    menuRoles = OriginalMenuRoles.Select(s => new MenuRole
                    {
                        MenuID = s.MenuID,
                        ParentID = s.ParentID,
                        MenuLevelNo = s.MenuLevelNo,
                        MenuName = s.MenuName,
                        DefaultUrl = s.DefaultUrl,
                        FunctionURL = s.FunctionURL
                    }).ToList();
                    // Translation runs on the copies, so the source objects keep their original
                    // names and every rebuild starts from them.
                    menuRoles.ForEach(x => x.MenuName = x.MenuName.R());
                }
                return menuRoles;
            }
        }

        /// <summary>
        /// 搜索菜单方法
        /// </summary>
        public List<QuickSearchMenuDTO> Search(string keyWord)
        {
            var menus = GetMenus(keyWord);
            // An empty GetMenus result gives a new empty list.
            if (menus.Any())
            {
                return menus.Select(x => BuildMenuDTO(x)).ToList();
            }
            return new List<QuickSearchMenuDTO>();
        }

        /// <summary>
        /// 获取菜单接口
        /// </summary>
        protected abstract List<MenuRole> GetMenus(string searchWord);

        private QuickSearchMenuDTO BuildMenuDTO(MenuRole menuRole)
        {
            var result = new QuickSearchMenuDTO
            {
                MenuName = menuRole.MenuName,
                MenuUrl = menuRole.DefaultUrl,                
                MenuID = menuRole.MenuID
            };

            var menuPath = new List<string>();
            var fatherMenuId = "";
            // e.g. C under B under root A (ParentID "0") gives MenuPath [A, B, C], Module A and
            // FatherMenuId set to A's id.
            BuildMenuPath(menuPath, menuRole, ref fatherMenuId);
            result.MenuPath = menuPath;
            // The menu's own name is always added last, so the path has at least one entry and
            // index 0 exists.
            result.Module = menuPath[0];
            result.FatherMenuId = fatherMenuId;
            return result;
        }

        private void BuildMenuPath(List<string> menuPath, MenuRole menuRole, ref string fatherMenuId)
        {
            // "0" marks a root. The walk recurses first, so after it returns fatherMenuId holds
            // the id of the topmost menu, the same one that gives the module name.
            if (menuRole.ParentID != "0")
            {
                // Parents are looked up in the translated MenuRoles; if none is found, the walk
                // stops and this menu counts as the top.
                var parent = MenuRoles.Find(x => x.MenuID == menuRole.ParentID);
                if (parent != null)
                {
                    BuildMenuPath(menuPath, parent, ref fatherMenuId);
                }
            }
            if (string.IsNullOrEmpty(fatherMenuId))
            {
                fatherMenuId = menuRole.MenuID;
            }
            menuPath.Add(menuRole.MenuName);
        }


        /// <summary>
        /// Returns this so calls can chain. Clearing menuRoles makes the next MenuRoles read
        /// rebuild from the new list.
        /// </summary>
        public MenuProvide SetMenuRoles(List<MenuRole> menuRoles)
        {
            this.OriginalMenuRoles = menuRoles;
            this.menuRoles = null;//重置对象
            return this;
        }
    }
}
