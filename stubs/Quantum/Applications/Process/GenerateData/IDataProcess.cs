// Stand-in for the maker's framework (Quantum.Applications.Process.GenerateData), which can't be had: one step
// of a data pipeline; it takes the data and gives it on (changed, filtered or replaced).
namespace Quantum.Applications.Process.GenerateData
{
    public interface IDataProcess<T>
    {
        T Process(T data);
    }
}
