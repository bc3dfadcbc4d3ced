/*
 * Declares the class GRID_PORT_RULE_ID, which has no members, in the Common.Rule namespace.
 */
namespace SCM.WMS7.Service.Common.Rule
{
    public class GRID_PORT_RULE_ID
    {
    }
}
