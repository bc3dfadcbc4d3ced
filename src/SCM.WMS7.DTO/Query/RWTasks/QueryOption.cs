/*
 * Holds an assembly name and a parameter string, both as plain text.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.RWTasks
{
    public class QueryOption
    {
        public string ClientAssemblyName { get; set; }
        public string ClientParamters { get; set; }
    }
}
