/*
 * Loads stored error records through DeviceSettings and turns each into a display line. When
 * IsFull is set, every record is kept; otherwise only records whose name equals DeviceName are
 * kept. The loaded list is held in a field shared with ClearHistory. ClearHistory wipes storage,
 * writes back the other devices' records when filtering, and empties the display.
 */
using System;
using System.Collections.Generic;
using EBike.Model;
using Plugin.Settings.Abstractions;

namespace EBike.ViewModels
{
    /// <summary>
    ///   Device History list View
    /// </summary>
    public class HistoryViewModel : BaseViewModel
    {
        private DeviceSettings devicettings;
        private List<HistoryRecord> list;

        public HistoryViewModel(ISettings settings)
        {
            History = new List<string>();

            // Load history
            devicettings = new DeviceSettings(settings);
            // The list is kept so that ClearHistory can rebuild storage from it.
            list = devicettings.GetHistory();
            if (list != null && list.Count > 0)
            {
                foreach (var record in list)
                {
                    if (!IsFull)
                    {
                        if (DeviceName.Equals(record.DeviceName))
                        {
                            // X2 gives at least two uppercase hex digits, so 10 becomes 0x0A. The
                            // date has no leading zeros on day or month and uses a 24-hour time.
                            History.Add($"{record.DeviceName} Error 0x{record.ErrorCode:X2} {record.TimeStamp:d/M/yyyy HH:mm:ss}");
                        }
                    }
                    else
                    {
                        History.Add($"{record.DeviceName} Error 0x{record.ErrorCode:X2} {record.TimeStamp:d/M/yyyy HH:mm:ss}");
                    }
                }
                // Raised only when at least one record was loaded.
                RaiseProperty("History");
            }

        }

        /// <summary>
        ///   Device error history
        /// </summary>
        public List<string> History { get; set; }

        /// <summary>
        ///   Delete error history
        /// </summary>
        public void ClearHistory()
        {
            devicettings.ClearHistory();

            // If only current device error
            if (!IsFull)
            {
                // The current device's records are removed in memory, and the remaining records
                // are re-added in their original order.
                list.RemoveAll(x => x.DeviceName.Equals(DeviceName));

                foreach (var item in list)
                {
                    devicettings.AddRecordToHistory(item);
                }

            }


            // A new instance replaces the old one, and raising the property makes the binding pick
            // it up.
            History = new List<string>();
            RaiseProperty("History");
        }
    }
}
