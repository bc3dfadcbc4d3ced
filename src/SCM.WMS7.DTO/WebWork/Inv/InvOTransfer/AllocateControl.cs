namespace SCM.WMS7.DTO.WebWork.Inv.InvOTransfer
{
    public static class AllocateControl
    {
    }
}
