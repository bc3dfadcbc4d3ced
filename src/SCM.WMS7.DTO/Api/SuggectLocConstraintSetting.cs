using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class SuggectLocConstraintSetting
    {
        public string IS_EMPTY_LOC { get; set; }
        public string IS_FORBID_MIXLOT { get; set; }
        public string IS_FORBID_MIXSKU { get; set; }
        public string IS_SAME_LOT { get; set; }
        public string IS_SAME_SKU { get; set; }

        /// <summary>
        /// Resets the named properties of this setting to their default (null for strings), so
        /// those constraints no longer apply; names it does not have are skipped.
        /// </summary>
        public void Clear(params string[] propertyNames)
        {
            foreach (var name in propertyNames ?? new string[0])
            {
                var prop = GetType().GetProperty(name);
                if (prop == null || !prop.CanWrite) continue;
                prop.SetValue(this, prop.PropertyType.IsValueType ? Activator.CreateInstance(prop.PropertyType) : null);
            }
        }
    }
}
