namespace SCM.WMS7.DTO.Enum
{
    public enum FunctionEnum
    {
        FunctionStatusMenu,
        YesOrNoEnum,
        BusinessExceptionEnum,
    }
}
