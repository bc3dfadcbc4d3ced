namespace SCM.WMS7.DTO.Mapper
{
    public class KeepOrgValFlagDTO<T>
    {
    }
}
