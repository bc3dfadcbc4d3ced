namespace SCM.WMS7.DTO.ViewModel
{
    public static class InvHoldOperation
    {
    }
}
