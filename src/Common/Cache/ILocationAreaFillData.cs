/*
 * Fill takes area ids and, optionally, area rows that are already loaded.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ILocationAreaFillData
    {
        void Fill(List<string> areaIds, List<area> areas = null);
    }
}
