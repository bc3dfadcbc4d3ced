using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.CustomsDeclaration.QUALADOR
{
    /// <summary>
    /// Holds no members; the count steps are created directly from their constructors.
    /// </summary>
    public class InvCountProcessFactory
    {
    }
}
