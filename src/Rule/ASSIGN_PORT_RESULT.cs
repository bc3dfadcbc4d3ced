/*
 * Class with no members, so an instance carries no data.
 */
namespace SCM.WMS7.Service.Rule
{
    public class ASSIGN_PORT_RESULT
    {
    }
}
