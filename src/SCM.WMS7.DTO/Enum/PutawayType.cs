namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Kinds of putaway, passed and compared as strings (GeneratePutawayLoc(..., string putawayType, ...),
    /// putawayType == PutawayType.RepPutaway, PutawayType.ByAll.ToString() compared with PUTAWAY_TYPE_SC): each
    /// value is its name.
    /// </summary>
    public static class PutawayType
    {
        public const string ByAll = "ByAll";
        public const string RepPutaway = "RepPutaway";
        public const string MovePutaway = "MovePutaway";
    }
}
