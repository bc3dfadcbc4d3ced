namespace SCM.WMS7.DTO.CustomsDeclaration.QUARETOR
{
    public static class QUARETORLockDesc
    {
    }
}
