namespace SCM.WMS7.DTO.Enum
{
    /// <summary>The business keys of the database-specific SQL snippets DBSql.GetSqlByDB(context, busType) returns.</summary>
    public static class SqlBusType
    {
        public const string ProduceDayWhere = "ProduceDayWhere";
        public const string AllocateWhere = "AllocateWhere";
        public const string OrderType = "OrderType";
        public const string PrintStatistic = "PrintStatistic";
    }
}
