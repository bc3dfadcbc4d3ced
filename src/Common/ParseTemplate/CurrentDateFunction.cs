/*
 * Gives the current date as text. It uses the format stored by Init when one is set, and
 * CommonMethod.GetCurrentDate when the format is null or empty.
 */
using System;

namespace SCM.WMS7.Service.Common.ParseTemplate
{
    public class CurrentDateFunction : ISystemFunction
    {
        private string format;
        public void Init(string format)
        {
            this.format = format;
        }
        public String GetData()
        {
            if (String.IsNullOrEmpty(format))
            {
                return CommonMethod.GetCurrentDate();
            }
            return DateTime.Now.ToString(format);
        }
    }
}
