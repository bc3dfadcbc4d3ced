// Stand-in for the outside library Panda.DynamicWebApi.Attributes, which no registry serves: declared from its uses in src/.
namespace Panda.DynamicWebApi.Attributes
{
    public class ConvertValueItem
    {
    }
}
