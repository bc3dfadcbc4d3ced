/*
 * Holds one switch, IsSaveBomDetail, which is false unless set.
 */
namespace SCM.WMS7.DTO.Other
{
    public class AssemblyOrderParameter
    {
        public bool IsSaveBomDetail { get; set; }
    }
}
