namespace SCM.WMS7.Service.Common.Processor.Serial.Dto
{
    public static class AppConst
    {
        /// <summary>The wave flag of an order that is not in a wave.</summary>
        public const string WAVE_FLAG_0 = "0";
    }
}
