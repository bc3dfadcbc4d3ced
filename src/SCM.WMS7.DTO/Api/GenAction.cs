using System;
using Newtonsoft.Json;

namespace SCM.WMS7.DTO.Api
{
    public static class GenAction
    {
        /// <summary>Runs <paramref name="func"/> and hands back a detached copy of its result (changes to the copy leave the original, such as tracked rows, as it was).</summary>
        public static T CopyRun<T>(Func<T> func)
        {
            var value = func();
            if (value == null)
            {
                return value;
            }
            var settings = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value, settings), settings);
        }
    }
}
