namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of process steps (PROCESS_STATUS, STATUS and similar int/decimal columns; the
    /// code assigns the members to them, adds them, casts them with (int)/(decimal) and puts them
    /// in int arrays). Shown by the code: Complete 30 (a step is completed by
    /// "PROCESS_STATUS = 30" next to UpdateFlow(..., ProcessStatus.Complete)), New 10 and
    /// Processing 20 in between (CommonMethod.GetProcessStatus). NotStart, Executing and Finish
    /// are the same three states under other names. Lock, Fail, Unprocessed, Doing and
    /// AutoGeneratePutawayTask (added to PROCESS_STATUS as a marker) are not confirmed by the code.
    /// </summary>
    public static class ProcessStatus
    {
        public const int New = 10;
        public const int NotStart = 10;
        public const int Unprocessed = 10;
        public const int Lock = 15;
        public const int Processing = 20;
        public const int Executing = 20;
        public const int Doing = 20;
        public const int Complete = 30;
        public const int Finish = 30;
        public const int Fail = 40;
        public const int AutoGeneratePutawayTask = 100;
    }
}
