namespace SCM.WMS7.DTO.Query.MIVETRO
{
    public static class DBSqlConnectionFactoryEx
    {
        /// <summary>Which database server a new connection goes to.</summary>
        public enum SelectModes
        {
            SlaveOne,
        }
    }
}
