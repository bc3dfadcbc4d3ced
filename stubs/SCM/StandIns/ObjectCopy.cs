// Part of the stand-ins for the other systems of the suite: copies the public properties of one object onto
// a new object of another type by name, as the suite's services map their records onto the shapes their
// callers ask for.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace SCM.StandIns
{
    public static class ObjectCopy
    {
        public static TDest To<TDest>(object source) where TDest : new()
        {
            var dest = new TDest();
            Into(source, dest);
            return dest;
        }

        public static List<TDest> ToList<TDest>(IEnumerable<object> sources) where TDest : new()
        {
            var list = new List<TDest>();
            if (sources != null)
                foreach (var s in sources)
                    list.Add(To<TDest>(s));
            return list;
        }

        /// <summary>Copies every readable property of source onto the writable property of dest with that name.</summary>
        public static void Into(object source, object dest)
        {
            if (source == null || dest == null)
                return;
            var destType = dest.GetType();
            foreach (var sp in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!sp.CanRead || sp.GetIndexParameters().Length > 0)
                    continue;
                // The exact name first: a type may carry aliases that differ only in case (UserID, UserId).
                var dp = destType.GetProperty(sp.Name, BindingFlags.Public | BindingFlags.Instance)
                         ?? destType.GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(p => string.Equals(p.Name, sp.Name, StringComparison.OrdinalIgnoreCase));
                if (dp == null || !dp.CanWrite)
                    continue;
                var value = sp.GetValue(source);
                if (value == null)
                    continue;
                try
                {
                    dp.SetValue(dest, ConvertTo(value, dp.PropertyType));
                }
                catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException || ex is ArgumentException)
                {
                    // A property of the same name but another shape (a list against a string) is left unset.
                }
            }
        }

        public static object ConvertTo(object value, Type type)
        {
            if (value == null)
                return null;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(value))
                return value;
            if (target == typeof(string))
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (target.IsEnum)
                return Enum.Parse(target, value.ToString(), true);
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }
}
