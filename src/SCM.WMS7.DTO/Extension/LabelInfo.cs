namespace SCM.WMS7.DTO.Extension
{
    public class LabelInfo
    {
    }
}
