namespace SCM.WMS7.DTO.Query.QueryDto.Master
{
    public interface IExpCondition<T>
    {
    }
}
