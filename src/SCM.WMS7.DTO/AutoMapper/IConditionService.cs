namespace SCM.WMS7.DTO.AutoMapper
{
    public interface IConditionService
    {
    }
}
