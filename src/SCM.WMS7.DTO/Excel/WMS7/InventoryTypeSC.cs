namespace SCM.WMS7.DTO.Excel.WMS7
{
    public static class InventoryTypeSC
    {
    }
}
