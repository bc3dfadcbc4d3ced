namespace SCM.WMS7.DTO.Enum.WebWork
{
    public static class TemplateData
    {
        /// <summary>
        /// Row state of a template row sent back by the grid (ROW_STATUS): added, edited, deleted
        /// or unchanged. The codes are the names.
        /// </summary>
        public static class STATUS
        {
            public const string ADD = "ADD";
            public const string EDIT = "EDIT";
            public const string DELETE = "DELETE";
            public const string NONE = "NONE";
        }
    }
}
