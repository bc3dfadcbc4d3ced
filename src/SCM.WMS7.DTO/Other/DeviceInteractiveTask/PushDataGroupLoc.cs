namespace SCM.WMS7.DTO.Other.DeviceInteractiveTask
{
    public class PushDataGroupLoc
    {
    }
}
