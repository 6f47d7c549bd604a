using System;
using System.IO;
using System.Linq;
using HidSharp;
using HidSharp.Reports;

namespace TormeRo
{
    /// <summary>
    /// The spectrum analyser on USB: 64-byte HID reports with report ID 0x01 going out and coming
    /// back. Its vendor and product ids are not known, so the device is the HID device whose
    /// descriptor has an input and an output report with ID 0x01 of 64 bytes, the ID included.
    /// Every call returns false when no device answers.
    /// </summary>
    public static class USB_device
    {
        private const byte REPORT_ID = 0x01;
        private const int REPORT_LENGTH = 64;

        private static HidStream Stream;

        /// <summary>
        /// Finds the analyser and opens it.
        /// </summary>
        /// <returns>true when the device is found and open</returns>
        public static bool Open()
        {
            Close();
            foreach (HidDevice Device in DeviceList.Local.GetHidDevices())
            {
                if (IsAnalyser(Device) && Device.TryOpen(out HidStream NewStream))
                {
                    Stream = NewStream;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends one output report; byte 0 of the buffer is the report ID.
        /// </summary>
        public static bool Write(byte[] Report)
        {
            if (Stream == null)
                return false;
            try
            {
                Stream.Write(Report, 0, REPORT_LENGTH);
                return true;
            }
            catch (Exception e) when (e is IOException || e is TimeoutException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads one input report into the buffer, report ID in byte 0.
        /// </summary>
        public static bool Read(byte[] Report)
        {
            if (Stream == null)
                return false;
            try
            {
                return Stream.Read(Report, 0, REPORT_LENGTH) > 0;
            }
            catch (Exception e) when (e is IOException || e is TimeoutException)
            {
                return false;
            }
        }

        /// <summary>
        /// Closes the device, if it is open.
        /// </summary>
        public static void Close()
        {
            Stream?.Dispose();
            Stream = null;
        }

        private static bool IsAnalyser(HidDevice Device)
        {
            try
            {
                ReportDescriptor Descriptor = Device.GetReportDescriptor();
                return Descriptor.InputReports.Any(r => r.ReportID == REPORT_ID && r.Length == REPORT_LENGTH)
                    && Descriptor.OutputReports.Any(r => r.ReportID == REPORT_ID && r.Length == REPORT_LENGTH);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is NotSupportedException)
            {
                // A device whose descriptor can't be read is not the analyser.
                return false;
            }
        }
    }
}
