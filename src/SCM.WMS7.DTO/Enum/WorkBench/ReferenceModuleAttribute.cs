namespace SCM.WMS7.DTO.Enum.WorkBench
{
    public class ReferenceModuleAttribute
    {
    }
}
