namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of a load order and its lines (LOAD_STATUS, text written as X.ToString(); the load_status
    /// rows' STATUS), stored as numbers: a new load line is "10", the loaded lines an order's loading status
    /// counts are LOAD_STATUS "30" (Load), a load's dispatch (发车) row is 50 and a load with only some lines at
    /// "50" is 40 (PartShipped, Shipped). PartLoad has no code shown and takes 25, a part state five below its
    /// whole state. Open, Send and Finish (the status of another record, read only by code that is not built)
    /// take values of their own.
    /// </summary>
    public static class LoadOrderStatus
    {
        public const int New = 10;
        public const int Open = 20;
        public const int PartLoad = 25;
        public const int Load = 30;
        public const int Send = 35;
        public const int PartShipped = 40;
        public const int Finish = 45;
        public const int Shipped = 50;
        public const int Closed = 150;
    }
}
