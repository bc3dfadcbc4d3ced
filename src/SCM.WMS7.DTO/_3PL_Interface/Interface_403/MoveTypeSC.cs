namespace SCM.WMS7.DTO._3PL_Interface.Interface_403
{
    public static class MoveTypeSC
    {
    }
}
