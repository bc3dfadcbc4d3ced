namespace SCM.WMS7.DTO.Edit
{
    public interface IWorkBenchConfigEditDTO
    {
    }
}
