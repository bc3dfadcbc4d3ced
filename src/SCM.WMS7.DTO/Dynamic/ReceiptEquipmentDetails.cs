namespace SCM.WMS7.DTO.Dynamic
{
    public static class ReceiptEquipmentDetails
    {
    }
}
