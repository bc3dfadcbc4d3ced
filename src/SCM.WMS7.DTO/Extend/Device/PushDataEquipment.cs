namespace SCM.WMS7.DTO.Extend.Device
{
    public class PushDataEquipment
    {
    }
}
