/*
 * Holds the settings for recording field changes. The constructor keeps the work context, and Init
 * stores the field names, key field names and operation log pair that the other members read. The
 * single-object RecordFieldModify wraps its argument in a one-item list and passes it to the list
 * overload. GetIdVal needs Init to have run first, because a foreach over a null keyFields throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCore.Json;
using SCM.Contract.Common.Entity;
using SCM.Contract.Log.DTO.Holder;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.Reflection;

namespace SCM.WMS7.Service.Common
{
    public partial class DataFieldModify
    {
        IWmsWorkContext unity;
        List<string> fields;
        List<string> keyFields;
        Tuple<string, string> operationLog;

        public DataFieldModify(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public void Init(List<string> fields,
             List<string> keyFields, Tuple<string, string> operationLog)
        {
            this.fields = fields;
            this.keyFields = keyFields;
            this.operationLog = operationLog;
        }

        public void RecordFieldModify<T>(T obj)
        {
            RecordFieldModify(new List<T>() { obj });
        }

        string GetIdVal<T>(T obj, Type type)
        {
            var list = new List<string>();
            foreach (var p in keyFields)
            {
                var prop = ReflectionTool.GetPropertyInfoFromCache(type, p);
                list.Add(Convert.ToString(prop.GetValue(obj)));
            }
            // Key values are joined in keyFields order, and Convert.ToString turns a null into an
            // empty string, so keys Id=5 and Code=null give "5|^|".
            return string.Join("|^|", list);
        }

    }
}
