using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EBike.Model;
using EBike.ViewModels;

namespace EBike.Singletons
{
    // The bike's BtoM characteristics as parameters (Settings.json), each with the bike's current bytes
    public static class Settings
    {
        /// <summary>
        /// Returns one entry per parameter in the embedded Settings.json. Each entry's bValue holds
        /// the bike's current bytes for that UUID, or an empty array when no bike is connected or
        /// the UUID is not among the BtoM characteristics.
        /// </summary>
        public static List<ServiceJson> AllSettings()
        {
            // The resource name is the namespace path plus the file name. If it does not resolve,
            // the stream is null and the StreamReader constructor throws.
            using (var stream = typeof(Settings).Assembly.GetManifestResourceStream("EBike.Singletons.Settings.json"))
            using (var reader = new StreamReader(stream))
            {
                var list = ServiceJson.FromJson(reader.ReadToEnd()).ToList();
                foreach (var item in list)
                {
                    var uuid = Guid.Parse(item.Uuid);
                    var characteristic = BaseViewModel.BikeServices?.serviceBtoMModel.listBtoM.FirstOrDefault(c => c.UUID == uuid);
                    var value = characteristic?.Value ?? new byte[0];
                    // the bike sends two-byte values low byte first, ServiceJson reads them high byte first
                    item.bValue = item.Length == 2 ? value.Reverse().ToArray() : value;
                }
                return list;
            }
        }
    }
}
