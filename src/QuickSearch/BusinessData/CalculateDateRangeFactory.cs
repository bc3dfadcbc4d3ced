/*
 * Keeps the work context given at construction in a private field.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.QuickSearch.BusinessData;

public class CalculateDateRangeFactory
{
    private IWmsWorkContext unity;

    public CalculateDateRangeFactory(IWmsWorkContext unity)
    {
        this.unity = unity;
    }
}
