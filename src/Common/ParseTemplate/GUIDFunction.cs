/*
 * Returns a new GUID string from CommonMethod.GenerateGUID on each call.
 */
using System;

namespace SCM.WMS7.Service.Common.ParseTemplate
{
    public class GUIDFunction : ISystemFunction
    {
        public String GetData()
        {
            return CommonMethod.GenerateGUID();
        }
    }
}
