namespace SCM.WMS7.DTO.Edit.Inbound
{
    public static class ResouseKeyConstant
    {
    }
}
