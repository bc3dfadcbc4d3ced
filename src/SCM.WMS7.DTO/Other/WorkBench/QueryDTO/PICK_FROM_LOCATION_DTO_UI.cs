/*
 * Declares the class PICK_FROM_LOCATION_DTO_UI, which has no members.
 */
namespace SCM.WMS7.DTO.Other.WorkBench.QueryDTO
{
    public class PICK_FROM_LOCATION_DTO_UI
    {
    }
}
