/*
 * Finds a concrete data source class by name and builds it through the work context. Init records
 * the lowercased class name, taken from a string or from a Type's short name. Create then scans
 * the assembly that defines IDataSource for a matching non-abstract class and resolves it. Init
 * must run first; otherwise the stored name is null, nothing matches and Create throws
 * InvalidOperationException.
 */
using Quantum.Applications.Container;
using Quantum.Framework;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing.DataSource
{
    public class DataSourceFactory : IDataSourceFactory
    {
        private string typeName;
        private IWmsWorkContext workContext;

        public DataSourceFactory(IWmsWorkContext workContext)
        {
            this.workContext = workContext;
        }

        public void Init(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                throw new ArgumentNullException(nameof(typeName));
            }
            // Stored lowercased so Create's comparison ignores case, e.g.
            // "ShippingOrderDataSource" becomes "shippingorderdatasource".
            this.typeName = typeName.ToLower();
        }

        public void Init(Type type)
        {
            // Only the short Name is used, so the namespace plays no part in the match.
            Init(type.Name);
        }

        /// <summary>
        /// The IDataSource class whose short name matches the Init name (case ignored), resolved
        /// from the work context.
        /// </summary>
        public IDataSource Create()
        {
            // If two classes share a name in different namespaces, the first one GetTypes yields
            // wins.
            var type = typeof(IDataSource).Assembly.GetTypes()
                .FirstOrDefault(t => typeof(IDataSource).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && t.Name.ToLower() == typeName)
                ?? throw new InvalidOperationException($"No data source named {typeName}");
            // The type is known only at run time, so the parameterless generic Resolve is bound by
            // reflection.
            return (IDataSource)typeof(IWorkContext).GetMethod(nameof(IWorkContext.Resolve), Type.EmptyTypes).MakeGenericMethod(type).Invoke(workContext, null);
        }
    }
}
