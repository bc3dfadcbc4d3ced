/*
 * Declares a factory that selects an IDetailBuilder by a mode string.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.LoadOrder.DetailBuilder
{
    public interface IDetailBuilderFactory
    {
        IDetailBuilder Create(string mode);
    }
}
