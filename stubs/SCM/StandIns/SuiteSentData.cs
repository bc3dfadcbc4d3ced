// Part of the stand-ins for the other systems of the suite: one piece of data handed to another system
// (transport, equipment automation), kept as it was given, with where it was meant to go.
using System;

namespace SCM.StandIns
{
    public class SuiteSentData
    {
        public string System { get; set; }
        public string Action { get; set; }
        public string Address { get; set; }
        public object Data { get; set; }
        public DateTime Time { get; set; }
    }
}
