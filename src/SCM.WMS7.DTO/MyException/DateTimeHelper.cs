namespace SCM.WMS7.DTO.MyException
{
    public static class DateTimeHelper
    {
        /// <summary>The current local time.</summary>
        public static System.DateTime Now => System.DateTime.Now;
    }
}
