namespace SCM.WMS7.DTO.Out
{
    public class REPLOTATTRIBUTE
    {
    }
}
