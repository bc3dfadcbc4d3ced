/*
 * An area with its name, type, active flag and one user field; areadeail carries its
 * AreaDetailQueryDTO lines and stays null until assigned.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class AreaQueryDTO
    {
        public List<AreaDetailQueryDTO> areadeail { get; set; }
        public string AREA_ID { get; set; }
        public string AREA_NAME { get; set; }
        public string AREA_TYPE { get; set; }
        public string A_UDF1 { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
