/*
 * Creates a data mapping over one given pick and sowing data source.
 */
using SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing.DataSource;

namespace SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing.DataMapping
{
    /// <summary>
    /// 数据映射器工厂
    /// </summary>
    public interface IDataMappingFactory
    {
        IDataMapping Create(IDataSource dataSource);
    }
}
