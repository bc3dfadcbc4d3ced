/*
 * Keeps the record of already-logged id and type pairs in a dictionary owned by this instance, so
 * the record lasts exactly as long as the object.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.LogIdCount
{
    public class DefaultLogIdCount: LogIdCountAbstrator
    {
        Dictionary<string, List<string>> logedIds;

        public DefaultLogIdCount()
        {
            logedIds = new Dictionary<string, List<string>>();
        }

        protected override Dictionary<string, List<string>> GetLogedIds()
        {
            return logedIds;
        }
    }
}
