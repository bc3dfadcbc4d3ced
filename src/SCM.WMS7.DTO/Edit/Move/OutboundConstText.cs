namespace SCM.WMS7.DTO.Edit.Move
{
    public static class OutboundConstText
    {
    }
}
