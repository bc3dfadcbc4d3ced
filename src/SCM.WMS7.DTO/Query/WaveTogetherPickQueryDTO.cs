/*
 * Names one wave and a list of wave task IDs; the list is null until assigned.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class WaveTogetherPickQueryDTO
    {
        public string WAVE_ID { get; set; }
        public List<string> WAVE_TASK_ID_LIST { get; set; }
    }
}
