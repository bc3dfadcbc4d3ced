/*
 * Builds a web-work result. Both success and error set STATUS to the matching BusinessStatus code
 * and append any non-null message, so messages pile up across calls while the last call decides
 * the status.
 */
using System.Collections.Generic;

namespace SCM.WMS7.DTO.Enum.WebWork
{
    /// <summary>
    /// Result of a web-work call: a status (BusinessStatus), the messages and the data.
    /// </summary>
    public class OutPut<T>
    {
        public string STATUS { get; set; }
        /// <summary>
        /// Starts as an empty list, so the first Add never meets null; after error("a") then
        /// success("b"), STATUS is SUCCESS and MESSAGE holds a and b.
        /// </summary>
        public List<string> MESSAGE { get; set; } = new List<string>();
        public T DATA { get; set; }

        public void success(string message)
        {
            STATUS = global::SCM.WMS7.DTO.Other.BusinessStatus.SUCCESS;
            if (message != null) MESSAGE.Add(message);
        }

        public void success(string message, T data)
        {
            success(message);
            DATA = data;
        }

        public void error(string message)
        {
            STATUS = global::SCM.WMS7.DTO.Other.BusinessStatus.ERROR;
            if (message != null) MESSAGE.Add(message);
        }

        public void error(List<string> messages)
        {
            STATUS = global::SCM.WMS7.DTO.Other.BusinessStatus.ERROR;
            if (messages != null) MESSAGE.AddRange(messages);
        }
    }
}
