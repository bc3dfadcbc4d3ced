/*
 * Register takes a location group id; GetLocIds returns its location ids.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ILocGroupRelatedData
    {
        void Register(string locGroupId);

        List<string> GetLocIds();
    }
}
