namespace SCM.WMS7.Service
{
    public static class Constants
    {
        /// <summary>The row count of an update that changed exactly one row.</summary>
        public const int NumberOne = 1;

        /// <summary>The command of a notice task.</summary>
        public const string NOTIFY = "NOTIFY";

        public static class Character
        {
            public const string Y = "Y";
            public const string N = "N";
        }
    }
}
