namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// A user's licence (user_lisense, as RegisterOraModel pairs them) and one of its rule lines (user_lisense_detail, which
    /// UserLisenseService.SaveUserLisenseDetail saves it as), with both tables' columns.
    /// </summary>
    public class UserLisenseDetailEditDTO
    {
        public string IS_ACTIVE { get; set; }
        public string TASK_GAIN_SEQ_TYPE { get; set; }
        public string TASK_LOAD_MODE { get; set; }
        public string USER_ID { get; set; }
        public string GUID { get; set; }
        public string TASK_ASSIGN_RULE_ID { get; set; }
        public decimal? TASK_ASSIGN_RULE_LINE_ID { get; set; }
        public decimal? TASK_ASSIGN_SEQUENCE { get; set; }
        public System.DateTime? EXECUTE_COMPLETE_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
