/*
 * One carton result: customer id and name, a nullable theoretical weight, and a list of SkuDetail
 * lines that stays null unless assigned.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomerAdded.Result
{
    public class Datas
    {
        public string Carton_No { get; set; }
        public string Customer_Id { get; set; }
        public string Customer_Name { get; set; }
        public List<SkuDetail> Detail { get; set; }
        public decimal? Theory_Weight { get; set; }
    }
}
