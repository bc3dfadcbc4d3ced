namespace SCM.WMS7.DTO.EnumConstant
{
    public class CommandResponse
    {
        public int ReturnCode { get; set; }

        /// <summary>The error code of a failed command (0 when none was set).</summary>
        public int ErrorCode { get; private set; }

        public void SetError(int errorCode)
        {
            ErrorCode = errorCode;
        }
    }
}
