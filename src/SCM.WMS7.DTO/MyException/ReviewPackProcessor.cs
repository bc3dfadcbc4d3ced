/*
 * Holds a single PackProcessor string.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.MyException
{
    public class ReviewPackProcessor
    {
        public string PackProcessor { get; set; }
    }
}
