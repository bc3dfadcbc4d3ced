// Stand-in for the maker's framework (Quantum.Framework.Core), which can't be had: time spans in milliseconds.
namespace Quantum.Framework.Core
{
    public static class DateTimeEx
    {
        public static class DateTimeConstants
        {
            public const int SecondToMillisecond = 1000;
            public const int MinuteToMillisecond = 60 * SecondToMillisecond;
            public const int Total5MinutesToMillisecond = 5 * MinuteToMillisecond;
        }
    }
}
