using System.Collections.Generic;

namespace SCM.WMS7.DTO.SystemSetting.PDASetting
{
    /// <summary>
    /// Extra values to copy onto a record: the object they come from, whether its empty values are
    /// copied too, and the fields copied (all when none are named).
    /// </summary>
    public class ExtendInfoSetting<T>
    {
        public T Extend { get; set; }

        public bool IsNullExtend { get; set; }

        public List<string> Fields { get; set; }
    }
}
