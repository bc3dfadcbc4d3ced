/*
 * Conversion step that ignores the field values and sets the record's IS_SYS_CREATED property to
 * "N".
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Copy.DataConversion
{
    public class IgnoreSysCreatedDataConversion: DataConversionBase
    {
        public override void DoConvert(object data, Dictionary<string, object> fieldVals)
        {
            data.GetType().GetProperty("IS_SYS_CREATED").SetValue(data, "N");
        }
    }
}
