namespace SCM.WMS7.DTO.Inv.MoveSave
{
    public static class InterfaceCommitLogger
    {
    }
}
