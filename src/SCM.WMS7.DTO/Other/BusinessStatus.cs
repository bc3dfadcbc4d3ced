namespace SCM.WMS7.DTO.Other
{
    public enum BusinessStatus
    {
        ERROR,
        SUCCESS,
    }
}
