/*
 * Turns a list of constraints_detail rows into a JSON array of ConstraintSetValue objects. Each
 * table and field value is kept raw and also passed through C.R.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Common.Extensions
{
    public static class ConstraintsDetailExtensions
    {
        /// <summary>
        /// 将规则条件集合转为JSON格式描述
        /// </summary>
        /// <param name="constraintsDetails"></param>
        /// <returns></returns>
        public static string ToJsonDescription(this List<constraints_detail> constraintsDetails)
        {
            // When StringHelper.IsEmpty reports the list as empty, null is returned rather than a
            // JSON string, so callers must handle a null description.
            if (StringHelper.IsEmpty(constraintsDetails))
            {
                return null;
            }
            // CONDITIONS is written only in its C.R form as logic. The operator, value and group
            // are copied unchanged.
            return JsonConvert.SerializeObject(constraintsDetails.Select(x => new ConstraintSetValue()
            {
                logic = C.R(x.CONDITIONS),
                tableValueSC = x.TABLE_NAME_SC,
                tableNameSC = C.R(x.TABLE_NAME_SC),
                filedValue = x.TABLE_FIELD,
                filedName = C.R(x.TABLE_FIELD),
                op = x.OPERATOR,
                val = x.VALUE,
                group = x.GROUP
            }).ToList());
        } 
    }
}
