/*
 * Persists device records and an error history as JSON strings in an ISettings store. The key
 * ListOfDevices holds the list of device IDs, and each DeviceRecord is stored under its own ID.
 * CheckRecord reloads that list before AddRecord and DelRecord change it and write it back. The
 * error history and its deduplication state are static, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Plugin.Settings.Abstractions;

namespace EBike.Model
{
    public class DeviceSettings
    {
        const string ListOfDevices = "ListOfDevices";
        const string History = "History";
        const string LastIDOfDevices = "LastIDOfDevices";

        private ISettings _settings = null;

        static List<HistoryRecord> lhr = null;
        static int lastError = 0;
        static string devicename = "";
        /// <summary>
        /// Cache of the stored ID list, valid right after GetListOfDevices, which each record
        /// method calls first through CheckRecord.
        /// </summary>
        List<String> deviceIds = null;

        public DeviceSettings(ISettings settings)
        {
            _settings = settings;
        }

        public List<String> GetListOfDevices()
        {
            string s = _settings.GetValueOrDefault(ListOfDevices, "", null);
            if (s != null)
            {
                deviceIds = JsonConvert.DeserializeObject<List<String>>(s);
            }

            // Covers a stored value that deserializes to null, so callers always get a list.
            if (deviceIds == null)
            {
                deviceIds = new List<String>();
            }
            return deviceIds;
        }

        public int CheckRecord(string id)
        {
            GetListOfDevices();
            return deviceIds.FindIndex(x => x == id);
        }

        public void AddRecord(DeviceRecord br)
        {
            int indx = this.CheckRecord(br.ID);
            // An existing ID is overwritten with itself, so a repeat add only refreshes the stored
            // record JSON.
            if (indx == -1) deviceIds.Add(br.ID);
            else deviceIds[indx] = br.ID;

            string sb = JsonConvert.SerializeObject(deviceIds);
            _settings.AddOrUpdateValue(ListOfDevices, sb);

            sb = JsonConvert.SerializeObject(br);
            _settings.AddOrUpdateValue(br.ID, sb);
        }

        public DeviceRecord GetRecord(DeviceRecord br)
        {
            if (CheckRecord(br.ID) == -1) return null;

            return JsonConvert.DeserializeObject<DeviceRecord>(_settings.GetValueOrDefault(br.ID,"",null));
        }
        public DeviceRecord GetRecord(string id)
        {
            if (CheckRecord(id) == -1) return null;

            return JsonConvert.DeserializeObject<DeviceRecord>(_settings.GetValueOrDefault(id, "", null));
        }

        public void DelRecord(DeviceRecord br)
        {
            int indx = this.CheckRecord(br.ID);
            if (indx == -1) return;
            deviceIds.RemoveAt(indx);

            string sb = JsonConvert.SerializeObject(deviceIds);
            _settings.AddOrUpdateValue(ListOfDevices, sb);
            _settings.Remove(br.ID);
        }

        public string LastID
        {
            get
            {
                return _settings.GetValueOrDefault(LastIDOfDevices, "0000", null);
            }
            set
            {
                _settings.AddOrUpdateValue(LastIDOfDevices, value);
            }
        }

        public List<HistoryRecord> GetHistory()
        {
            string s = _settings.GetValueOrDefault(History, "", null);
            if (s != null)
            {
                lhr = JsonConvert.DeserializeObject<List<HistoryRecord>>(s);
            }

            if (lhr == null)
            {
                lhr = new List<HistoryRecord>();
            }
            return lhr;
        }

        /// <summary>
        /// Records only changes: a call with the same error code and device name as the previous
        /// call is dropped. Only codes above 0 are stored, but a 0 still updates lastError. So the
        /// sequence 5, 0, 5 stores two entries and 5, 5 stores one. hr.DeviceName must not be null.
        /// </summary>
        public void AddRecordToHistory(HistoryRecord hr)
        {
            if ((hr.ErrorCode != lastError) || (!hr.DeviceName.Equals(devicename)))
            {
                lastError = hr.ErrorCode;
                devicename = hr.DeviceName;
            }
            else
            {
                return;
            }

            if (lastError > 0) //register error ...
            {
                // If GetHistory was not called first, a fresh list starts here and replaces the
                // stored history when saved.
                if (lhr == null)
                {
                    lhr = new List<HistoryRecord>();
                }
                // The oldest entry is dropped only when Count exceeds 20 before the add, so the
                // list settles at 21 entries.
                if (lhr.Count > 20) //20 rec max
                {
                    lhr.RemoveAt(0);
                }
                lhr.Add(hr);

                string sb = JsonConvert.SerializeObject(lhr);
                _settings.AddOrUpdateValue(History, sb);
            }
        }

        public void ClearHistory()
        {
            lastError = 0;
            devicename = "";

            lhr = new List<HistoryRecord>();
            string sb = JsonConvert.SerializeObject(lhr);
            _settings.AddOrUpdateValue(History, sb);
        }
    }
}
