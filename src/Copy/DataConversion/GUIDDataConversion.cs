/*
 * Conversion step that ignores the field values and gives the record's GUID property a newly
 * generated value.
 */
using SCM.WMS7.Service.Common;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Copy.DataConversion
{
    public class GUIDDataConversion : DataConversionBase
    {
        public GUIDDataConversion() : base()
        {
            
        }

        public override void DoConvert(object data, Dictionary<string, object> fieldVals)
        {
            data.GetType().GetProperty("GUID").SetValue(data, CommonMethod.GenerateGUID());
        }
    }
}
