using SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing.DataSource;

namespace SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing.DataMapping
{
    public class DataMappingFactory : IDataMappingFactory
    {
        /// <summary>
        /// The mapper of the data source's orders.
        /// </summary>
        public IDataMapping Create(IDataSource dataSource)
        {
            return new DataMapping(dataSource);
        }
    }
}
