/*
 * Switch receives a wh_config row and returns no value.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DbContextFactory
{
    public interface IPublicSwitchDbContextFactory
    {
        void Switch(wh_config whModel);
    }
}
