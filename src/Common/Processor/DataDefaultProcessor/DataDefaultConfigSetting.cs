using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    /// <summary>
    /// 数据默认设置-配置
    /// </summary>
    public class DataDefaultConfigSetting
    {
        /// <summary>
        /// 目标表
        /// </summary>
        public string TABLE { get; set; }
        /// <summary>
        /// 目标字段
        /// </summary>
        public string FIELD { get; set; }
        /// <summary>
        /// 来源表
        /// </summary>
        public string FROM_TABLE { get; set; }
        /// <summary>
        /// 来源字段
        /// </summary>
        public string FROM_FIELD { get; set; }
        /// <summary>
        /// Value used when no source field supplies one.
        /// </summary>
        public string DEFAULT_VALUE { get; set; }
        /// <summary>
        /// 条件id
        /// </summary>
        public string CONSTRAINTS_ID { get; set; }
        /// <summary>
        /// 是否必填,以来源的字段值为准,Y表示为是,N表示为否
        /// </summary>
        public string IS_MUST_EVALUATION { get; set; }
        /// <summary>
        /// 是否设置了默认值, Y表示是, N表示否
        /// </summary>
        public string IS_SET_DEFAULT_VALUE { get; set; }


        public string PROC_NAME { get; set; }
        public string API_ADDRESS { get; set; }

        /// <summary>
        /// Null when no assignment method is configured.
        /// </summary>
        public AssignmentMethod? Method { get; set; }
    }
}
