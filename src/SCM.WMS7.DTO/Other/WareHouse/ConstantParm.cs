namespace SCM.WMS7.DTO.Other.WareHouse
{
    public static class ConstantParm
    {
    }
}
