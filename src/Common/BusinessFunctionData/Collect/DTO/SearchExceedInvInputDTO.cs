/*
 * Search input for exceed inventory, carrying the same rule id and rule details as
 * SearchInvInputDTO.
 */
namespace SCM.WMS7.Service.Common.BusinessFunctionData.Collect.DTO
{
    public class SearchExceedInvInputDTO : SearchInvInputDTO
    {

    }

}
