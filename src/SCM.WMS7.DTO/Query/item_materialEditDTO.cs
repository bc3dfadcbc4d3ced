namespace SCM.WMS7.DTO.Query
{
    public class item_materialEditDTO
    {
    }
}
