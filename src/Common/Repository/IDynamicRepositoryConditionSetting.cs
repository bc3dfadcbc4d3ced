/*
 * Exposes a read-only list of table names; only a getter is declared.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Repository
{
    /// <summary>
    /// 放在库存数据库中，都是这个查询条件，重复
    /// 那样写有什么不方便的意义
    /// </summary>
    public interface IDynamicRepositoryConditionSetting
    {
        List<string> Tables { get;  }
    }
}
