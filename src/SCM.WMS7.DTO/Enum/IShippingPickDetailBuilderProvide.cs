namespace SCM.WMS7.DTO.Enum
{
    public interface IShippingPickDetailBuilderProvide
    {
        void SetProcessData(object processData);
    }
}
