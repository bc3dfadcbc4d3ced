namespace SCM.WMS7.DTO.Interface
{
    /// <summary>
    /// The answer of an interface call: whether it succeeded, its message and the data it gives back.
    /// </summary>
    public class ResultMsg
    {
        public bool Success { get; set; }
        public string Msg { get; set; }
        public object Data { get; set; }

        /// <summary>A successful answer with the message and, when given, the data.</summary>
        public static ResultMsg SuccessMsg(string msg, object data = null)
        {
            return new ResultMsg { Success = true, Msg = msg, Data = data };
        }
    }
}
