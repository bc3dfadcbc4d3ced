/*
 * Declares the class LINE_ID, which has no members, in the Common.Rule namespace.
 */
namespace SCM.WMS7.Service.Common.Rule
{
    public class LINE_ID
    {
    }
}
