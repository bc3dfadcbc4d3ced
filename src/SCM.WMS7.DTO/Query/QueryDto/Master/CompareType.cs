namespace SCM.WMS7.DTO.Query.QueryDto.Master
{
    public enum CompareType
    {
        Equal,
        NotEqual,
    }
}
