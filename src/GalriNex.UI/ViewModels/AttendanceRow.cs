/*
 * Holds one employee's editable attendance entry for a pay period, as a row bound to a grid. Days,
 * hours and notes raise change notifications through the toolkit's ObservableObject, so edits
 * reach the view; the identity and rate properties do not.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalriNex.Domain.Enums;

namespace GalriNex.UI.ViewModels
{
    // ── Attendance Row ────────────────────────────────────────
    public class AttendanceRow : ObservableObject
    {
        private decimal _daysWorked;
        private decimal _hoursWorked;
        private string  _notes = string.Empty;

        public int       EmployeeId     { get; set; }
        public string    EmployeeNumber { get; set; } = string.Empty;
        public string    EmployeeName   { get; set; } = string.Empty;
        public PayRateType PayRateType  { get; set; }
        public decimal   DailyRate      { get; set; }
        public decimal   HourlyRate     { get; set; }
        /// <summary>
        /// True when the period already holds an attendance record for this employee.
        /// </summary>
        public bool      HasSavedRecord { get; set; }

        public decimal DaysWorked
        {
            get => _daysWorked;
            // SetProperty stores the value and raises PropertyChanged only when it differs from
            // the current one.
            set => SetProperty(ref _daysWorked, value);
        }

        public decimal HoursWorked
        {
            get => _hoursWorked;
            set => SetProperty(ref _hoursWorked, value);
        }

        public string Notes
        {
            get => _notes;
            set => SetProperty(ref _notes, value);
        }

        /// <summary>
        /// Any rate type other than Hourly shows the daily rate, and N0 drops decimals, so a daily
        /// rate of 1250 shows as "KES 1,250/day".
        /// </summary>
        public string RateDisplay =>
            PayRateType == PayRateType.Hourly
                ? $"KES {HourlyRate:N0}/hr"
                : $"KES {DailyRate:N0}/day";
    }
}
