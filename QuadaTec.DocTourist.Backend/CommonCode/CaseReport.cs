/*
 * One visit record within a drop; its payment times percent over 100 feeds the drop's case total.
 */
using System;

using Newtonsoft.Json;

namespace QuadaTec.DocTourist.Backend.CommonCode
{
    public class CaseReport
    {
        public DateTime VisitDate { get; set; }
        public string Diagnosis { get; set; }
        public int Payment { get; set; }
        public string Management { get; set; }
        public float Percent { get; set; }
        public int DropId { get; internal set; }
        /// <summary>
        /// JsonProperty lets Newtonsoft.Json set ID despite its internal setter.
        /// </summary>
        [JsonProperty]
        public int ID { get; internal set; }
    }
}
