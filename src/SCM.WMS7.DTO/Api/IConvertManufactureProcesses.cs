namespace SCM.WMS7.DTO.Api
{
    public interface IConvertManufactureProcesses
    {
        bool HasType(string mANUFACTURE_REQUIRED_TYPE_SC);
        string GetConvertDictionary();
        void SetType(string mANUFACTURE_REQUIRED_TYPE_SC);
    }
}
