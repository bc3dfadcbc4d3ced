namespace SCM.WMS7.DTO.SearchEntity
{
    public interface ICmOperationEventlogService_Org
    {
    }
}
