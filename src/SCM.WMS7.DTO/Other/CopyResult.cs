/*
 * Reports a copy: target table name, copied row count, IS_OK flag string and error text.
 */
namespace SCM.WMS7.DTO.Other
{
    public class CopyResult
    {
        public int COPY_COUNT { get; set; }
        public string ERROR_MSG { get; set; }
        public string IS_OK { get; set; }
        public string TO_TABLE_NAME { get; set; }
    }
}
