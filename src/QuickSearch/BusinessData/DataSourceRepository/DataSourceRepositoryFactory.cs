/*
 * Stores the work context passed to its constructor in a private field.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.QuickSearch.BusinessData.DataSourceRepository;

public class DataSourceRepositoryFactory
{
    private IWmsWorkContext context;

    public DataSourceRepositoryFactory(IWmsWorkContext context)
    {
        this.context = context;
    }
}
