/*
 * Repository interface for grid_port_rule_detail rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.EFEx
{
    public interface IGridPortRuleDetailRepository : global::SCM.WMS7.Service.Common.Repository.IRepository<grid_port_rule_detail>
    {
    }
}
