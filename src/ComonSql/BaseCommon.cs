namespace SCM.WMS7.Service.ComonSql
{
    public static class BaseCommon
    {
        /// <summary>The common constants, reached as BaseCommon.Constants.X (same values as SCM.WMS7.Service.Constants).</summary>
        public static class Constants
        {
            public static class Character
            {
                public const string Y = global::SCM.WMS7.Service.Constants.Character.Y;
                public const string N = global::SCM.WMS7.Service.Constants.Character.N;
            }
        }
    }
}
