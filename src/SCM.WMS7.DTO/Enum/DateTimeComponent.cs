namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// How much of a time DateTime.Round keeps: the date only, down to the hour, or down to the
    /// minute (the ordinal is the number of components kept after the date).
    /// </summary>
    public enum DateTimeComponent
    {
        Day = 0,
        Hour = 1,
        Minute = 2,
    }
}
