// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx.Udf), which can't be had: declared from its uses in src/.

namespace Quantum.FrameWorkCore.EFEx.Udf
{
    using global::System;
    using global::System.Linq;
    using global::Microsoft.EntityFrameworkCore;

    /// <summary>Reads the primary key values of an entity from the context's model.</summary>
    public sealed class EntityKeyHelper
    {
        public static EntityKeyHelper Instance { get; } = new EntityKeyHelper();

        private EntityKeyHelper()
        {
        }

        /// <summary>The key values of the entity, in key order (empty when its type has no key).</summary>
        public object[] GetKeys<T>(T entity, DbContext context) where T : class
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            if (context == null) throw new ArgumentNullException(nameof(context));
            var key = context.Model.FindEntityType(entity.GetType())?.FindPrimaryKey();
            if (key == null)
            {
                return new object[0];
            }
            return key.Properties.Select(p => p.PropertyInfo?.GetValue(entity) ?? p.FieldInfo?.GetValue(entity)).ToArray();
        }
    }
}
