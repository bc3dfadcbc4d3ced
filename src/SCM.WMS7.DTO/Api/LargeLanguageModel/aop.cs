namespace SCM.WMS7.DTO.Api.LargeLanguageModel
{
    public class aop<T1, T2>
    {
    }
}
