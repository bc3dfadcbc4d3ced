/*
 * Location id set for a putaway rule, started from a SQL string in Init or assigned through
 * SetLocIds.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface IPutawayConfigureRuleLocData
    {
        void Init(string sql);

        bool HasLocs();

        List<string> GetLocIds();

        void SetLocIds(List<string> locIds);
    }
}
