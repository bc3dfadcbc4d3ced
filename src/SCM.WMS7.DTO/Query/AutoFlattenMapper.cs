using System;
using System.Reflection;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// Reads one level out of a flattened row: each property P of <typeparamref name="T1"/> takes the
    /// value of the property P + <see cref="Suffix"/> of the <typeparamref name="T2"/> row (LENGTH1,
    /// LENGTH2, ... for LENGTH).
    /// </summary>
    public class AutoFlattenMapper<T1, T2>
    {
        public string Suffix { get; set; }

        /// <summary>The level under <see cref="Suffix"/>, or null when the row holds no value for it.</summary>
        public T1 Map(T2 source)
        {
            if (source == null)
            {
                return default(T1);
            }
            T1 target = Activator.CreateInstance<T1>();
            bool hasData = false;
            foreach (var targetProperty in typeof(T1).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!targetProperty.CanWrite)
                {
                    continue;
                }
                var sourceProperty = typeof(T2).GetProperty(targetProperty.Name + Suffix, BindingFlags.Public | BindingFlags.Instance);
                if (sourceProperty == null || !sourceProperty.CanRead)
                {
                    continue;
                }
                var value = sourceProperty.GetValue(source);
                if (value == null || (value is string text && string.IsNullOrWhiteSpace(text)))
                {
                    continue;
                }
                var targetType = Nullable.GetUnderlyingType(targetProperty.PropertyType) ?? targetProperty.PropertyType;
                targetProperty.SetValue(target, targetType.IsInstanceOfType(value) ? value : Convert.ChangeType(value, targetType));
                hasData = true;
            }
            return hasData ? target : default(T1);
        }
    }
}
