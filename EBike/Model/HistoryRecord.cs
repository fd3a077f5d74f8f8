/*
 * Holds one logged error: its code, the device name and the local time the record was created.
 */
using System;

namespace EBike.Model
{
    public class HistoryRecord
    {
        public HistoryRecord(int Code, string devicename)
        {
            ErrorCode = Code;
            TimeStamp = DateTime.Now;
            DeviceName = devicename;
        }

        public int ErrorCode{get;set;}
        public DateTime TimeStamp { get; set; }
        public string DeviceName { get; set; }
    }
}
