using System.Linq;

namespace SCM.WMS7.DTO.OutInterface.Logger
{
    public static class DtoUtility
    {
        /// <summary>
        /// Copies onto <paramref name="destination"/> the values that <paramref name="source"/>
        /// carries (properties of the same name whose value fits the destination's type; null values are skipped, so the
        /// destination keeps what the source leaves empty). The first argument is the one written.
        /// </summary>
        public static void AutoMapper<TDestination, TSource>(TDestination destination, TSource source)
        {
            if (destination == null || source == null) return;
            var targets = destination.GetType().GetProperties().Where(p => p.CanWrite && p.GetIndexParameters().Length == 0)
                .ToDictionary(p => p.Name);
            foreach (var from in source.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                if (!targets.TryGetValue(from.Name, out var to)) continue;
                var value = from.GetValue(source);
                if (value == null) continue;
                var toType = System.Nullable.GetUnderlyingType(to.PropertyType) ?? to.PropertyType;
                if (toType.IsInstanceOfType(value))
                    to.SetValue(destination, value);
            }
        }
    }
}
