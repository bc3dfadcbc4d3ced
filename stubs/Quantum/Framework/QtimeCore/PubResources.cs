// Stand-in for the maker's framework (Quantum.Framework.QtimeCore), which can't be had: declared from its uses in src/.
namespace Quantum.Framework.QtimeCore
{
    public static class PubResources
    {
    }
}
