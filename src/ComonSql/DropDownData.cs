namespace SCM.WMS7.Service.ComonSql
{
    public class DropDownData
    {
    }
}
