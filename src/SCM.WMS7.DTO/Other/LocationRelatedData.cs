namespace SCM.WMS7.DTO.Other
{
    public abstract class LocationRelatedData
    {
    }
}
