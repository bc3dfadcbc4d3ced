namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 业务配置类
    /// </summary>
    public class Config
    {
        /// <summary>
        /// 公共字段
        /// </summary>
        public static readonly string[] CommonFeildNames = { "TT_ID", "WH_ID", "CREATED_BY", "CREATED_DATE", "UPDATED_BY", "UPDATED_DATE","DOMAIN_NAME" };
    }
}
