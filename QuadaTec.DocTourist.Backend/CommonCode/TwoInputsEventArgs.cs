/*
 * Event data that carries a text detail and a numeric amount.
 */
using System;

namespace QuadaTec.DocTourist.Backend.CommonCode
{
    public class TwoInputsEventArgs : EventArgs
    {
        public string Details { get; set; }
        public double Amount { get; set; }
    }
}
