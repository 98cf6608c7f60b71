/*
 * Computes week, month, quarter and year boundaries for a date; the month and year ends go through
 * DateSerial, which turns out-of-range month and day values into valid dates.
 */
using System;
using Microsoft.Data.SqlClient;
using System.Runtime.CompilerServices;
using System.Drawing.Imaging;
using System.Data.Common;
using System.Timers;
using System.Net.Mail;
using Newtonsoft.Json;
using System.IO.Compression;

namespace evreLor
{
    public class DateFunctions
    {
        /// <summary>
        /// Steps back one day at a time, at most six steps, so a Monday is returned unchanged with
        /// its time of day.
        /// </summary>
        public static DateTime FirstDayofWeekMON(DateTime d)
        {
            DateTime result;
            result = d;

            while (result.DayOfWeek != DayOfWeek.Monday)
                result = result.AddDays(-1);
            return result;
        }
        public static DateTime FirstDayOfMonth(DateTime dt)
        {
            return DateSerial(dt.Year, dt.Month, 1);
        }
        public static DateTime LastDayOfMonth(DateTime dt)
        {
            // Day 0 is the day before the 1st: for February 2024, DateSerial(2024, 3, 0) gives Feb
            // 29.
            return DateSerial(dt.Year, dt.Month + 1, 0);
        }
        public static DateTime FirstDayOfYear(DateTime dt)
        {
            return DateSerial(dt.Year, 1, 1);
        }
        public static DateTime LastDayOfYear(DateTime dt)
        {
            return DateSerial(dt.Year + 1, 1, 0);
        }
        public static DateTime FirstDayOfQtr(DateTime dt)
        {
            DateTime m_FDoQ;
            m_FDoQ = FirstDayOfMonth(dt);
            // Walks back to the quarter's first month, at most two steps.
            while (m_FDoQ.Month != 1 && m_FDoQ.Month != 4 && m_FDoQ.Month != 7 && m_FDoQ.Month != 10)
                m_FDoQ = m_FDoQ.AddMonths(-1);
            return m_FDoQ;
        }
        public static DateTime LastDayOfQtr(DateTime dt)
        {
            DateTime m_LDoQ;
            m_LDoQ = FirstDayOfMonth(dt);
            while (m_LDoQ.Month != 3 && m_LDoQ.Month != 6 && m_LDoQ.Month != 9 && m_LDoQ.Month != 12)
                m_LDoQ = m_LDoQ.AddMonths(1);
            return LastDayOfMonth(m_LDoQ);
        }
        public static DateTime DateSerial(int year, int month, int day)
        {
            // Negative years count back from the current year; 0 to 99 become 1930 to 2029.
            if (year < 0)
            {
                year = DateTime.Now.Year + year;
            }
            else if (year < 100)
            {
                year = 1930 + year;
            }

            // Adding offsets to 1 January lets month 13 roll into the next year.
            return new DateTime(year, 1, 1).AddMonths(month - 1).AddDays(day - 1);
        }
    }
}
