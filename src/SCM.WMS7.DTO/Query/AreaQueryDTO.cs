using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class AreaQueryDTO
    {
        public List<AreaDetailQueryDTO> areadeail { get; set; }
    }
}
