// Stand-in for the maker's framework (Quantum.Framework), which can't be had: filling a row's audit fields
// from a work context before it is saved (row.AutoFillModelData(unity, createFieldData, modifyFieldData)).
namespace Quantum.Framework
{
    using global::System;
    using global::Quantum.FrameWorkCore.Reflection;

    public static class WmsWorkContextModelExtensions
    {
        /// <summary>
        /// Fills the row from the work context: CREATED_BY / CREATED_DATE with <paramref name="createFieldData"/>,
        /// UPDATED_BY / UPDATED_DATE with <paramref name="modifyFieldData"/>, and WH_ID (the context's warehouse)
        /// and TTID (the user's tenant) when they are empty. <paramref name="userId"/> names who did it (default:
        /// the context's user). Fields the row does not have are skipped. Returns the row.
        /// </summary>
        public static T AutoFillModelData<T>(this T model, IWmsWorkContext unity, bool createFieldData = true, bool modifyFieldData = true, string userId = null)
        {
            if (model == null)
                return model;
            var type = model.GetType();
            var now = DateTime.Now;
            var who = userId ?? unity?.UserId;
            if (createFieldData)
            {
                Set(type, model, "CREATED_DATE", now, false);
                if (who != null)
                    Set(type, model, "CREATED_BY", who, false);
            }
            if (modifyFieldData)
            {
                Set(type, model, "UPDATED_DATE", now, false);
                if (who != null)
                    Set(type, model, "UPDATED_BY", who, false);
            }
            var wh = unity?.GetWhGid();
            if (wh != null)
                Set(type, model, "WH_ID", wh, true);
            var ttid = unity?.User?.TTID;
            if (ttid != null)
                Set(type, model, "TTID", ttid, true);
            return model;
        }

        private static void Set(Type type, object obj, string name, object value, bool onlyWhenEmpty)
        {
            var prop = type.GetPropertyInfoFromCache(name);
            if (prop == null || !prop.CanWrite)
                return;
            var target = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            if (!target.IsInstanceOfType(value))
                return;
            if (onlyWhenEmpty && prop.CanRead)
            {
                var current = prop.GetValue(obj);
                if (current != null && !(current is string s && s.Length == 0))
                    return;
            }
            prop.SetValue(obj, value);
        }
    }
}
