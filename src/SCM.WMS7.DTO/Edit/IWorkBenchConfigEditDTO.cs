/*
 * Requires every implementer to expose a readable and writable string EXECUTE_STATUS_TAG.
 */
namespace SCM.WMS7.DTO.Edit
{
    public interface IWorkBenchConfigEditDTO
    {
        string EXECUTE_STATUS_TAG { get; set; }
    }
}
