// Stand-in for the maker's framework (Quantum.Applications.Infrastructure.DataSourceProvide), which can't be had: declared from its uses in src/.
namespace Quantum.Applications.Infrastructure.DataSourceProvide
{
    public interface IDataSourceProvide
    {
    }
}
