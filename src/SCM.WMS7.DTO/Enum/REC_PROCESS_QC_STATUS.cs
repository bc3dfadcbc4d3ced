/*
 * A one-member enum; N is 0 and the default value.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum REC_PROCESS_QC_STATUS
    {
        N,
    }
}
