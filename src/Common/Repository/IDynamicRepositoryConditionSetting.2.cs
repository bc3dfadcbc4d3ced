/*
 * Exposes a get-only list of table names for dynamic repository conditions.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Repository
{
    public interface IDynamicRepositoryConditionSetting
    {
        List<string> Tables { get; }
    }
}
