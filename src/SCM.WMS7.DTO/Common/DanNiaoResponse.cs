/*
 * Holds a success flag, a mailNo string and a DanNiaoSortingDataResponseDTO.
 */
namespace SCM.WMS7.DTO.Common
{
    public class DanNiaoResponse
    {
        public string mailNo { get; set; }
        public DanNiaoSortingDataResponseDTO sortingDataResponseDTO { get; set; }
        public bool success { get; set; }
    }
}
