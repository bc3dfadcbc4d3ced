using Quantum.Applications.Container;
using Quantum.Framework;
using System;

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
            // Stored lower-cased so lookups by name ignore case; Init(Type) uses the short class
            // name without its namespace.
            this.typeName = typeName.ToLower();
        }

        public void Init(Type type)
        {
            Init(type.Name);
        }
    }
}
