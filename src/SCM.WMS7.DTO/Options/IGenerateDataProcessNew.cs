/*
 * Contract for a producer of T: GetProcessData takes no arguments and returns one T.
 */
namespace SCM.WMS7.DTO.Options
{
    public interface IGenerateDataProcessNew<T>
    {
        T GetProcessData();
    }
}
