/*
 * Combines quick menu search results from two injected providers, and maps a module id to its
 * query DTO type and to that type's model type. Search runs the menu provider, then the field
 * provider, and merges each result list into the running list with a comparer that treats entries
 * with equal MenuID as duplicates. Get consults only the menu provider. GetDtoQueryModelType
 * checks a small fixed map before probing three assemblies by naming convention. GetOrModelType
 * builds on it to read the OraModelAttribute of the type it finds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Search;
using SCM.WMS7.Service.QuickSearch.Menu.Provide;
using SCM.WMS7.Service.QuickSearch.Menu.Strategy;

namespace SCM.WMS7.Service.QuickSearch.Menu
{
    public class MenuProcess : IMenuProcess
    {

        /// <summary>
        /// Null until the first read of ModuleType fills it.
        /// </summary>
        private Dictionary<string, Type> moduleType;

        /// <summary>
        /// 按字段收索
        /// </summary>
        private FieldMenuProvide fieldMenuQuick;

        /// <summary>
        /// 按菜单收索
        /// </summary>
        private MenuProvide menuQuickProvide;


        public MenuProcess(FieldMenuProvide fieldMenuQuick,
            MenuProvide menuQuickProvide)
        {
            this.fieldMenuQuick = fieldMenuQuick;
            this.menuQuickProvide = menuQuickProvide;
        }


        /// <summary>
        /// Lists module ids whose query DTO type is not named {moduleId}QueryDTO. Keys here match
        /// case-sensitively, unlike the case-insensitive type probing below.
        /// </summary>
        private Dictionary<string, Type> ModuleType
        {
            get
            {
                if (moduleType == null)
                {
                    moduleType = new Dictionary<string, Type>
                    {
                        { "Allocation",typeof (ShippingOrderPickQueryDTO)},
                        { "ShippingDetailList",typeof (ShippingOrderDetailQueryDTO)}
                    };
                }
                return moduleType;
            }
        }


        /// <summary>
        /// 快速菜单查询-自动补齐
        /// </summary>
        public List<QuickSearchMenuDTO> Search(string text)
        {
            List<QuickSearchMenuDTO> menus = new List<QuickSearchMenuDTO>();
            var providers = new List<IMenuProvide> {
            menuQuickProvide,fieldMenuQuick
            };
            foreach (var provide in providers)
            {
                // The new provider's list is passed first, so after the loop field matches come
                // before menu-name matches; e.g. menu results [A,B] and field results [B,C] give
                // [B,C,A].
                menus = MerageMenu(provide.Search(text), menus);
            }
            return menus;
        }


        public QuickSearchMenuDTO Get(string menuName)
        {
            return menuQuickProvide.Get(menuName);
        }


        private List<QuickSearchMenuDTO> MerageMenu(List<QuickSearchMenuDTO> m1, List<QuickSearchMenuDTO> m2)
        {
            // When either side is empty the other list is returned as it is, with no duplicate
            // removal inside it; when both are empty, m2 is returned.
            if (m1.IsEmpty() || m2.IsEmpty())
            {
                return m1.IsEmpty() ? m2 : m1;
            }
            else
            {
                // Union yields m1 in its order, then the m2 entries whose MenuID is not already
                // present; duplicates within either list are dropped too.
                return m1.Union(m2, new QuickSearchMenuComparer()).ToList();
            }

        }



        /// <inheritdoc/>
        public Type GetDtoQueryModelType(string moduleId)
        {
            // Dictionary.TryGetValue throws ArgumentNullException on a null moduleId.
            if (ModuleType.TryGetValue(moduleId, out Type result))
            {
                return result;
            }
            //1.优先赋值WMS
            var type = Type.GetType(string.Format("SCM.WMS7.DTO.Query.{0}QueryDTO,SCM.Contract.WMS7", moduleId), false, true);
            // Type.GetType runs with throwOnError false and ignoreCase true, so a missing type or
            // assembly gives null and the next assembly is tried; e.g. "Foo" probes
            // SCM.WMS7.DTO.Query.FooQueryDTO in SCM.Contract.WMS7, then SCM.WMS7.DTO, then
            // SCM.Contract.Common.
            if (type == null)
            {
                //2.再从DTO程序集获取
                type = Type.GetType(string.Format("SCM.WMS7.DTO.Query.{0}QueryDTO,SCM.WMS7.DTO", moduleId), false, true);
            }
            //3.最后从Common程序集获取
            if (type == null)
            {
                type = Type.GetType(string.Format("SCM.WMS7.DTO.Query.{0}QueryDTO,SCM.Contract.Common", moduleId), false, true);

            }
            // Null when none of the three assemblies holds a matching type.
            return type;
        }

        public Type GetOrModelType(string moduleId)
        {
            Type type = GetDtoQueryModelType(moduleId);
            // An unknown module gives null here, not an exception.
            if (type == null)
            {
                return null;
            }
            return type.GetCustomAttributeEx<Quantum.FrameWorkCore.WebUI.AttributeTool.OraModelAttribute>().OraModel;
        }

        /// <summary>
        /// 去重 比较器
        /// </summary>
        class QuickSearchMenuComparer : IEqualityComparer<QuickSearchMenuDTO>
        {
            public bool Equals(QuickSearchMenuDTO x, QuickSearchMenuDTO y)
            {
                //判断是否为同一对象
                if (ReferenceEquals(x, y))
                {
                    return true;
                }
                //判断是否同时为空
                if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
                {
                    return false;
                }
                //比较MenuID是否相同
                return x.MenuID == y.MenuID;
            }

            /// <summary>
            /// Kept consistent with Equals: a null entry or a null MenuID hashes to 0, so two
            /// entries with null MenuIDs are equal and share a bucket.
            /// </summary>
            public int GetHashCode(QuickSearchMenuDTO person)
            {
                //判断对象是否为空
                if (ReferenceEquals(person, null))
                {
                    return 0;
                }
                //判断MenuID是否为null，如果为null则不调用其哈希函数，避免程序抛出异常
                return person.MenuID == null ? 0 : person.MenuID.GetHashCode();
            }
        }
    }
}
