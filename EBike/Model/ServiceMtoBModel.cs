/*
 * Builds, on construction, the ordered list of writable MtoB characteristics, each a name paired
 * with its UUID; callers pick entries by index, so the list order is the contract.
 */
using System;
using System.Collections.Generic;

namespace EBike.Model
{
    // Characteristics of the MtoB service (00010002-0000-1000-8000-AF83A6E0CF4D), in the controller's order:
    // the app writes them by position
    public class ServiceMtoBModel
    {
        /// <summary>
        /// Positions follow BTOM_KEYS_DATA, e.g. index 6 is Light, 8 AssistLevelSpeed and 9
        /// AssistLevelCurrent, so inserting or reordering entries would send writes to the wrong
        /// characteristic.
        /// </summary>
        public List<CharacteristicModel> listMtoB = new List<CharacteristicModel>();

        public ServiceMtoBModel()
        {
            listMtoB.Add(new CharacteristicModel("BikeMode", Guid.Parse("00020011-0000-1000-8000-AF83A6E0CF4D")));
            listMtoB.Add(new CharacteristicModel("Reserv1", Guid.Parse("00020016-0000-1000-8000-AF83A6E0CF4D")));
            listMtoB.Add(new CharacteristicModel("Reserv2", Guid.Parse("00020021-0000-1000-8000-AF83A6E0CF4D")));
            listMtoB.Add(new CharacteristicModel("Reserv3", Guid.Parse("00020026-0000-1000-8000-AF83A6E0CF4D")));
            listMtoB.Add(new CharacteristicModel("Reserv4", Guid.Parse("00020031-0000-1000-8000-AF83A6E0CF4D")));
            listMtoB.Add(new CharacteristicModel("Reserv5", Guid.Parse("00020036-0000-1000-8000-AF83A6E0CF4D")));
            listMtoB.Add(new CharacteristicModel("Light", Guid.Parse("00020041-0000-1000-8000-AF83A6E0CF4D")));
            listMtoB.Add(new CharacteristicModel("WheelSize", Guid.Parse("00020046-0000-1000-8000-AF83A6E0CF4D")));
            listMtoB.Add(new CharacteristicModel("AssistLevelSpeed", Guid.Parse("00020051-0000-1000-8000-AF83A6E0CF4D")));
            listMtoB.Add(new CharacteristicModel("AssistLevelCurrent", Guid.Parse("00020056-0000-1000-8000-AF83A6E0CF4D")));
        }
    }
}
