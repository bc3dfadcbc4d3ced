/*
 * Y and N string constants whose values match their names.
 */
namespace SCM.WMS7.DTO.Other.WareHouse
{
    public static class ConstantParm
    {
        public const string N = "N";
        public const string Y = "Y";
    }
}
