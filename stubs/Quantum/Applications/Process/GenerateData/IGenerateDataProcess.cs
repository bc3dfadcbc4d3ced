// Stand-in for the maker's framework (Quantum.Applications.Process.GenerateData), which can't be had: declared from its uses in src/.
namespace Quantum.Applications.Process.GenerateData
{
    public interface IGenerateDataProcess<T>
    {
    }
}
