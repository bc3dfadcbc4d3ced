namespace SCM.WMS7.DTO.Use
{
    public interface IFunctionStatusService
    {
    }
}
