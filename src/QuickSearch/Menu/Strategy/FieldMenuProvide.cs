/*
 * Finds menus whose configured field names contain a keyword, using a menu-id-to-field-names
 * mapping read from the shared cache under a key built from the login user's TTID. GetMenus reads
 * that mapping and passes it to MatchMenuIds, which splits it into batches and matches them on
 * parallel tasks. The matched ids then filter the inherited MenuRoles. The cache and the login
 * user are fetched on first use and kept for the instance's lifetime.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Cache.Interface;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.QuickSearch.Menu.Strategy
{
    /// <summary>
    /// 按类型搜索
    /// </summary>
    public class FieldMenuProvide : MenuProvide
    {
        private ICache cache;

        private DTO_LOGIN_USER_INFO user;

        private ICache Cache
        {
            get
            {
                if (cache == null)
                {
                    cache = CacheManager.GetCache();
                }
                return cache;
            }
        }

        private DTO_LOGIN_USER_INFO User
        {
            get
            {
                if (user == null)
                {
                    user = UserContext.GetLoginUser();
                }
                return user;
            }
        }

        private string CacheKey
        {
            get
            {
                // e.g. a TTID of 12 gives the key "12SearchFieldMapping".
                return User.TTID + "SearchFieldMapping";
            }
        }

        protected override List<MenuRole> GetMenus(string fieldNameKeyWord)
        {
            var searchMapping = Cache.GetHash<List<string>>(CacheKey);
            // No mapping in the cache means no field search results.
            if (searchMapping.IsEmpty())
            {
                return new List<MenuRole>();
            }
            var menuIds = MatchMenuIds(fieldNameKeyWord, searchMapping.Select(s => new MenuFieldName
            {
                FieldNames = s.Value,
                MenuId = s.Key
            }).ToList());
            // The result keeps MenuRoles order, not match order, and drops any matching menu that
            // has no DefaultUrl.
            return MenuRoles.Where(w => menuIds.Contains(w.MenuID) && !string.IsNullOrEmpty(w.DefaultUrl)).ToList();
        }

        private List<string> MatchMenuIds(string fieldNameKeyWord, List<MenuFieldName> datas)
        {
            // Each batch returned by DivideEquallyNew(10) is matched on its own task. Task.WaitAll
            // blocks until all tasks finish and rethrows any failure as an AggregateException.
            int taskNum = 10;
            var process = new BatchProcess<MenuFieldName>(datas, taskNum);
            var taskLst = new List<System.Threading.Tasks.Task<List<string>>>();
            foreach (var items in process.DivideEquallyNew(taskNum))
            {
                var task = new System.Threading.Tasks.Task<List<string>>((item) =>
                {
                    // The batch arrives as the task's state object.
                    var data = item as List<MenuFieldName>;
                    if (data.IsEmpty())
                    {
                        return new List<string>();
                    }
                    return GetMenuIds(fieldNameKeyWord, data);
                }, items);
                task.Start();
                taskLst.Add(task);
            }
            var tasks = taskLst.ToArray();
            System.Threading.Tasks.Task.WaitAll(tasks);
            // Ids are concatenated in batch order.
            return taskLst.SelectMany(s => s.Result).ToList();
        }

        private List<string> GetMenuIds(string fieldNameKeyWord, List<MenuFieldName> menuFieldNames)
        {
            // The match is an ordinal, case-sensitive substring test on each field name; e.g.
            // keyword "SKU" matches field "SKU_CODE" but not "sku_code".
            return menuFieldNames.Where(w => w.FieldNames.Any(a => a.Contains(fieldNameKeyWord))).Select(s => s.MenuId).ToList();

        }

        private class MenuFieldName
        {
            public string MenuId { get; set; }

            public List<string> FieldNames { get; set; }
        }
    }
}
