namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen.SolnoRenExpandTask
{
    public static class LogType
    {
    }
}
