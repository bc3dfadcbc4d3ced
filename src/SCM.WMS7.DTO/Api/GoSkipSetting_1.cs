namespace SCM.WMS7.DTO.Api
{
    /// <summary>
    /// A paging jump setting typed by the key of the list it pages through (the code casts the
    /// plain setting to it: (GoSkipSetting&lt;string&gt;)skipSetting); Position, Direction and the
    /// other fields are the plain setting's.
    /// </summary>
    public class GoSkipSetting<T> : GoSkipSetting
    {
    }
}
