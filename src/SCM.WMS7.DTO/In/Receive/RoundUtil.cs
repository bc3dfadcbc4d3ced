namespace SCM.WMS7.DTO.In.Receive
{
    public static class RoundUtil
    {
        /// <summary>The value, 0 for null (as CommonMethod.GetDecValue).</summary>
        public static decimal GetDecValue(decimal? value)
        {
            return global::SCM.WMS7.Service.Common.CommonMethod.GetDecValue(value);
        }
    }
}
