namespace SCM.WMS7.DTO.Other
{
    /// <summary>
    /// A candidate setting while choosing the best match: how many fields it matched (MaxInt),
    /// its execution sequence and the setting itself.
    /// </summary>
    public class TempSettingFilter<T>
    {
        public decimal ExecSeqNO { get; set; }
        public int MaxInt { get; set; }
        public T SettingModel { get; set; }
    }
}
