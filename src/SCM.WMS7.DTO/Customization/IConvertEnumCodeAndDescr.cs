namespace SCM.WMS7.DTO.Customization
{
    public interface IConvertEnumCodeAndDescr
    {
        string GetConvertDictionary(string futuresStandardType);
    }
}
