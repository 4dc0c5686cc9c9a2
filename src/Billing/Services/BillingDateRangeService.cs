/*
 * Keeps a pair of from/to date pickers in step with BillingScreenService and shifts the range by
 * whole or half months. Every picker change copies both dates, without time, into the screen
 * service, calls the starting callback at once and restarts an 800 ms timer. The range-changed
 * callback therefore fires only after the dates have stayed unchanged for that long. The Move
 * methods only assign picker values, so they go through the same change handling.
 */
using System;
using System.Windows.Forms;
using TELBELIA.DomainModel.Billing;


namespace Billing.Services
{
    public class BillingDateRangeService
    {
        readonly BillingScreenService _screenService;
        readonly DateTimePicker _fromPicker;
        readonly DateTimePicker _toPicker;
        readonly Action _dateRangeChanged;
        readonly Action _dateChangeStarting;
        readonly Timer _dateChangeTimer;

        public BillingDateRangeService(BillingScreenService screenService,
            DateTimePicker fromPicker,
            DateTimePicker toPicker,
            Action dateChangeStarting,
            Action dateRangeChanged)
        {
            _screenService = screenService;
            _fromPicker = fromPicker;
            _toPicker = toPicker;
            _dateChangeStarting = dateChangeStarting;
            _dateRangeChanged = dateRangeChanged;

            _dateChangeTimer = new Timer();
            _dateChangeTimer.Interval = 800;
            _dateChangeTimer.Tick += DateChangeTimer_Tick;

            // Initial values are set before the handlers are attached, so construction fires
            // neither callback.
            _fromPicker.Value = _screenService.From;
            _toPicker.Value = _screenService.To;
            _fromPicker.ValueChanged += Date_ValueChanged;
            _toPicker.ValueChanged += Date_ValueChanged;
        }

        private void Date_ValueChanged(object sender, EventArgs e)
        {
            _screenService.From = _fromPicker.Value.Date;
            _screenService.To = _toPicker.Value.Date;
            _dateChangeStarting();
            // Stopping and then starting resets the countdown, so a burst of changes leads to one
            // tick.
            _dateChangeTimer.Stop();
            _dateChangeTimer.Start();
        }

        private void DateChangeTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes the callback run once per burst instead of every 800 ms.
            _dateChangeTimer.Stop();
            _dateRangeChanged();
        }

        public void MoveMonthLeft(bool both)
        {
            var fromDate = _fromPicker.Value.Date;
            var toDate = _toPicker.Value.Date;
            // monthStart is day 1 of the from-date's month. A from-date on day 10 snaps back to
            // day 1. A from-date already on day 1 moves a whole month back, and with both set, the
            // to-date becomes the last day of that earlier month.
            var monthStart = fromDate.AddDays(1 - fromDate.Day);
            if (fromDate > monthStart)
            {
                fromDate = monthStart;
            }
            else
            {
                fromDate = fromDate.AddMonths(-1);
                if (both)
                {
                    toDate = fromDate.AddMonths(1).AddDays(-1);
                }
            }
            _fromPicker.Value = fromDate;
            _toPicker.Value = toDate;
        }
        public void MoveHalfMonthLeft(bool both)
        {
            var fromDate = _fromPicker.Value.Date;
            var toDate = _toPicker.Value.Date;
            var monthStart = fromDate.AddDays(1 - fromDate.Day);
            // halfmonthEnd is actually the first day of the second half: day 16, or day 15 in a
            // 29-day February. A from-date after it goes to it. A from-date on it goes to day 1,
            // with the to-date set to the day before when both is set. A from-date between day 2
            // and the split goes to day 1. Day 1 moves to the second-half start of the previous
            // month, with the to-date on that month's last day.
            var halfmonthEnd = HalfEnd(fromDate).AddDays(1);
            if (fromDate > halfmonthEnd)
            {
                fromDate = halfmonthEnd;
            }
            else if (fromDate == halfmonthEnd)
            {
                fromDate = monthStart;
                if (both)
                    toDate = halfmonthEnd.AddDays(-1);
            }
            else if (fromDate > monthStart)
            {
                fromDate = monthStart;
            }
            else
            {
                fromDate = HalfEnd(fromDate.AddMonths(-1)).AddDays(1);
                if (both)
                    toDate = monthStart.AddDays(-1);
            }
            _fromPicker.Value = fromDate;
            _toPicker.Value = toDate;
        }
        public void MoveMonthRight(bool both)
        {
            var fromDate = _fromPicker.Value.Date;
            var toDate = _toPicker.Value.Date;
            // monthStart is the first day of the month after the to-date, so monthEnd is the last
            // day of the to-date's own month.
            var monthStart = toDate.AddDays(1 - toDate.Day).AddMonths(1);
            var monthEnd = monthStart.AddDays(-1);

            if (toDate < monthEnd)
            {
                toDate = monthEnd;
            }
            else
            {
                // Day after monthEnd plus one month is the first day of the month after next, so
                // the to-date lands on the last day of the next month. With both set, the
                // from-date becomes that month's day 1.
                monthEnd = monthEnd.AddDays(1).AddMonths(1);
                toDate = monthEnd.AddDays(-1);
                if (both)
                    fromDate = toDate.AddDays(1 - toDate.Day);
            }

            _fromPicker.Value = fromDate;
            _toPicker.Value = toDate;
        }
        public void MoveHalfMonthRight(bool both)
        {
            var fromDate = _fromPicker.Value.Date;
            var toDate = _toPicker.Value.Date;
            var monthStart = toDate.AddDays(1 - toDate.Day).AddMonths(1);
            var monthEnd = monthStart.AddDays(-1);
            // A to-date before the first-half end moves to it. A to-date on it moves to month end,
            // with the from-date on the next day when both is set. A later to-date moves to month
            // end. A month-end to-date moves to the next month's first-half end, with the
            // from-date on that month's day 1.
            var halfmonthEnd = HalfEnd(toDate);

            if (toDate < halfmonthEnd)
            {
                toDate = halfmonthEnd;
            }
            else if (toDate == halfmonthEnd)
            {
                toDate = monthEnd;
                if (both)
                    fromDate = halfmonthEnd.AddDays(1);
            }
            else if (toDate < monthEnd)
            {
                toDate = monthEnd;
            }
            else
            {
                toDate = HalfEnd(toDate.AddMonths(1));
                if (both)
                    fromDate = monthEnd.AddDays(1);
            }
            _fromPicker.Value = fromDate;
            _toPicker.Value = toDate;
        }
        /// <summary>
        /// Returns the first half's last day, which is day 15, or day 14 when last day minus first
        /// day is 28, meaning a 29-day February.
        /// </summary>
        private DateTime HalfEnd(DateTime dt)
        {
            var monthStart = dt.AddDays(1 - dt.Day);
            var isLeapFebruary = (monthStart.AddMonths(1).AddDays(-1) - monthStart).Days == 28;
            return monthStart.AddDays((isLeapFebruary ? 14 : 15) - 1);
        }
    }
}
