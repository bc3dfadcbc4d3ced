// Stand-in for the maker's framework (Quantum.Framework.WebApp.RestApi), which can't be had: declared from its uses in src/.
namespace Quantum.Framework.WebApp.RestApi
{
    public class LambdaExpContainer<T>
    {
    }
}
