using System;
using System.Linq;

namespace SCM.WMS7.DTO.CommonEntity.SysDataEntity
{
    public static class UtilityService
    {
        /// <summary>The values of the named properties of the row, joined into one key.</summary>
        public static string ResolveKeywordFields(string[] fields, object row)
        {
            var type = row.GetType();
            return string.Join("|", fields.Select(f => Convert.ToString(type.GetProperty(f)?.GetValue(row))));
        }
    }
}
