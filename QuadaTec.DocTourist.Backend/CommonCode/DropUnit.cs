/*
 * Models one work period at a facility and derives its money totals from itemised entries: cases,
 * other payments, fines, payments received and break days. Each total getter sums its collection
 * when that collection has entries, and otherwise returns the value last given to its setter. Dues
 * are a fixed daily amount for each calendar day up to a cut-off date, less break days, plus case
 * shares and other payments. Cuts are fines plus paid amounts.
 */
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadaTec.DocTourist.Backend.CommonCode
{
    public class DropUnit
    {
        /// <summary>
        /// Used only while the matching dictionary is empty, so a stored total survives when no
        /// itemised entries exist. Totals stay out of the saved JSON: the entries are saved.
        /// </summary>
        private double _break_days;
        [JsonIgnore]
        public double TotalBreakDays
        {
            get => (BreakDays.Count == 0) ? _break_days : BreakDays.Sum(b => b.Value);
            set => _break_days = value;
        }

        private double _total_fines;
        [JsonIgnore]
        public double TotalFines
        {
            get => (CutOffs.Count == 0) ? _total_fines : CutOffs.Sum(co => co.Value);
            set => _total_fines = value;
        }

        private double _total_received;
        [JsonIgnore]
        public double TotalPaid
        {
            get => (Paid.Count == 0) ? _total_received : Paid.Sum(p => p.Value);
            set => _total_received = value;
        }

        private int _total_cases;
        [JsonIgnore]
        public int TotalCases
        {
            // Example: cases of 200 at 15% and 100 at 12.5% give 30 + 12.5 = 42.5, rounded up to
            // 43.
            get => (Cases.Count == 0) ? _total_cases : (int)Math.Ceiling(Cases.Sum(c => c.Payment * (double)c.Percent / 100));
            set => _total_cases = value;
        }

        private double _total_other_payments;
        [JsonIgnore]
        public double TotalOtherPayments { 
            get => (OtherPayments.Count == 0) ? _total_other_payments : OtherPayments.Sum(c => c.Value);
            set => _total_other_payments = value; 
        }
        
        public DateTime StartDate { get; set; } = DateTime.Now;
        public DateTime EndDate { get; set; } = new DateTime(1, 1, 1);
        public string Facility { get; set; }
        public List<float> Rates { get; set; } = new List<float>();
        public List<CaseReport> Cases { get; set; } = new List<CaseReport>();
        public int UserID { get; internal set; }
        public bool Active { get; set; } = true;
        public int ID { get; internal set; }
        public int Fixed { get; set; }

        [JsonIgnore]
        public double TotalDues => TotalDuesUntil(Active ? DateTime.Now : EndDate);
        [JsonIgnore]
        public double TotalCuts => TotalFines + TotalPaid;
        
        public Dictionary<string, double> OtherPayments { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, double> CutOffs { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, double> Paid { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, double> BreakDays { get; set; } = new Dictionary<string, double>();

        /// <summary>
        /// Dates are cut to their day and the +1 counts both ends. For example, Fixed 100 over ten
        /// days with 2 break days gives 1000 - 200 = 800 before case and other payments.
        /// </summary>
        private double TotalDuesUntil(DateTime endDate) => Fixed * (int)Math.Ceiling((endDate.Date - StartDate.Date).TotalDays + 1) + TotalCases + TotalOtherPayments - (TotalBreakDays * Fixed);
        public double TotalRemainingUntil(DateTime endDate) => TotalDuesUntil(endDate) - TotalCuts;
        /// <summary>
        /// Only fines are subtracted here. Paid amounts stay in, unlike TotalRemainingUntil.
        /// </summary>
        public double Profit => TotalDues - TotalFines;
    }
}
