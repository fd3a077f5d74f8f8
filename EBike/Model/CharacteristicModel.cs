/*
 * Holds one device characteristic, keyed by UUID, with its last read bytes and flags for pending
 * reads and writes. A new instance starts with Result false and NeedUpdate true.
 */
using System;

namespace EBike.Model
{
    public class CharacteristicModel
    {
        public Guid UUID { get; set; }
        public string Name { get; set; }
        public bool Result { get; set; }
        public byte[] Value { get; set; }

        public bool NeedUpdate { get; set; }
        public bool NeedWrite { get; set; }
        public int IndexRead { get; set; }

        public int SkipUpdate { get; set; }

        public DateTime time { get; set; }
        public Double DeltaTime { get; set; }

        public CharacteristicModel(string name, Guid uuid)
        {
            UUID = uuid;
            // -1 means no read index; the second constructor sets one explicitly.
            IndexRead = -1;
            Name = name;
            Result = false;
            NeedUpdate = true;
            NeedWrite = false;
        }

        public CharacteristicModel(string name, Guid uuid, int indexRead)
        {
            UUID = uuid;
            IndexRead = indexRead;
            Name = name;
            Result = false;
            NeedUpdate = true;
            NeedWrite = false;
        }

    }
}
