namespace SCM.WMS7.DTO.Common
{
    public class DanNiaoResponse
    {
        public string mailNo { get; set; }
        public string sortingDataResponseDTO { get; set; }
        public bool success { get; set; }
    }
}
