/*
 * Saves the decimal property values of a set of objects so they can be written back later. Each
 * Snapshot call adds one entry holding the field name, its PropertyInfo and every object's current
 * value. Recovery goes through the entries in the order they were added and sets each value back,
 * so if a field was captured twice, the later snapshot wins. Reset with no names, as the
 * constructor calls it, clears everything; with names it drops only the entries for those fields.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.Common
{
    public class DataSnapshotService
    {
        List<Tuple<string, PropertyInfo, Dictionary<object, decimal>>> data;
        public DataSnapshotService()
        {
            Reset();
        }
        public void Reset(params string[] fields)
        {
            if (fields.Length == 0)
            {
                data = new List<Tuple<string, PropertyInfo, Dictionary<object, decimal>>>();
            }
            else
            {
                data.RemoveAll(n => fields.Contains(n.Item1));
            }
        }
        public void Snapshot<T>(IEnumerable<T> data, string field)
            where T : class
        {
            var prop = typeof(T).GetProperty(field);
            if (prop == null || !prop.PropertyType.IsDecimal())
            {
                throw new ArgumentException(typeof(T).Name + "字段" + field + "不存在或不是Decimal类型");
            }
            this.data.Add(new Tuple<string, PropertyInfo, Dictionary<object, decimal>>
                (field, prop, data.ToDictionary(n => (object)n, n =>
                {
                    var val = prop.GetValue(n);
                    if (val != null)
                        return Convert.ToDecimal(val);
                    return 0;
                })
            ));
        }
        public void Recovery()
        {
            foreach (var table in data)
            {
                var prop = table.Item2;
                foreach (var kv in table.Item3)
                {
                    prop.SetValue(kv.Key, kv.Value);
                }
            }
        }
    }
}
