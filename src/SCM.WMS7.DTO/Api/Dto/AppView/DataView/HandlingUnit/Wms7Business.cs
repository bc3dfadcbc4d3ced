namespace SCM.WMS7.DTO.Api.Dto.AppView.DataView.HandlingUnit
{
    public static class Wms7Business
    {
    }
}
