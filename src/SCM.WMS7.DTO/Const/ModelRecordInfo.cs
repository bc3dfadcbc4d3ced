namespace SCM.WMS7.DTO.Const
{
    /// <summary>The record (audit) fields of an entity.</summary>
    public static class ModelRecordInfo
    {
        public static readonly string[] RecordFields = { "CREATED_BY", "CREATED_DATE", "UPDATED_BY", "UPDATED_DATE" };
    }
}
