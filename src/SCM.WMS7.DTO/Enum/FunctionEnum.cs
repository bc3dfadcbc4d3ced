namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Groups of function codes; the code names them as FunctionEnum.Group.Member.
    /// </summary>
    public static class FunctionEnum
    {
        public enum FunctionStatusMenu
        {
            Pick,
        }

        public enum YesOrNoEnum
        {
            Y,
            N,
        }

        public enum BusinessExceptionEnum
        {
            YES_OR_NO,
        }
    }
}
