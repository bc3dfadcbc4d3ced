/*
 * GetEmptyLocGroups takes a type and a quantity and returns a string list of location groups, the
 * same type that MarkLocGroup takes along with a workbench and UDF settings.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.PutawayWorkBenchs
{
    /// <summary>
    /// 用于操作上架台上架功能
    /// </summary>
    public interface IPutawayWorkBenchsService
    {
        List<string> GetEmptyLocGroups(string type,int qty);

        void MarkLocGroup(List<string> locGroups,string workbench,UDFSettingDTO udf);
    }
}
