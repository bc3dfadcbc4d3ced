namespace SCM.WMS7.DTO.Models
{
    public static class PutawayWorkbenchOperationDesc
    {
    }
}
