/*
 * Groups one device_interactive_task entity with its detail rows and a request string.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.DeviceTask
{
    public class DeviceTaskRequest
    {
        public List<device_interactive_task_detail> Details { get; set; }
        public string Request { get; set; }
        public device_interactive_task Task { get; set; }
    }
}
