namespace SCM.WMS7.DTO.Common.HandleModel
{
    public class ModelWebResult
    {
    }
}
