/*
 * Describes a container by id, type, place, load and use status, size and limits, all as get/set
 * properties.
 */
namespace SCM.WMS7.DTO.Query
{
    public class ContainerQueryDTO
    {
        public decimal? CONTAINER_HEIGHT { get; set; }
        public string CONTAINER_ID { get; set; }
        /// <summary>
        /// CONTAINER_LENGTH and CONTAINER_WIDTH are non-nullable and read 0 when unset, while
        /// height, volume and both limits may be null.
        /// </summary>
        public decimal CONTAINER_LENGTH { get; set; }
        public string CONTAINER_LOAD_STATUS_SC { get; set; }
        public string CONTAINER_LOCATION { get; set; }
        /// <summary>
        /// The ConvertValue attribute links CONTAINER_TYPE to IConvertSysCode under the
        /// ContainersType key.
        /// </summary>
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "ContainersType")]
        public string CONTAINER_TYPE { get; set; }
        public string CONTAINER_UDF1 { get; set; }
        public string CONTAINER_UDF3 { get; set; }
        public string CONTAINER_UDF5 { get; set; }
        public string CONTAINER_UDF7 { get; set; }
        public string CONTAINER_UDF9 { get; set; }
        public string CONTAINER_USE_STATUS_SC { get; set; }
        public decimal? CONTAINER_VOLUME { get; set; }
        public decimal? CONTAINER_VOLUME_LIMIT { get; set; }
        public decimal? CONTAINER_WEIGHT_LIMIT { get; set; }
        public decimal CONTAINER_WIDTH { get; set; }
    }
}
