using System.Linq;

namespace SCM.WMS7.DTO.Api
{
    /// <summary>An injection from one source (ValueInjecter.FromUpdated).</summary>
    public class ValueInjection
    {
        private readonly object source;

        public ValueInjection(object source)
        {
            this.source = source;
        }

        /// <summary>
        /// Copies each readable source property whose value is not null onto the writable target
        /// property of the same name whose type can take it; gives back the target.
        /// </summary>
        public T ToTarget<T>(T target)
        {
            if (source == null || target == null || ReferenceEquals(source, target))
            {
                return target;
            }
            var targetProps = target.GetType().GetProperties().Where(p => p.CanWrite && p.GetIndexParameters().Length == 0)
                .ToDictionary(p => p.Name);
            foreach (var sp in source.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                if (!targetProps.TryGetValue(sp.Name, out var tp))
                {
                    continue;
                }
                var value = sp.GetValue(source);
                if (value != null && tp.PropertyType.IsInstanceOfType(value))
                {
                    tp.SetValue(target, value);
                }
            }
            return target;
        }
    }
}
