/*
 * Decodes the raw bytes of a fixed set of characteristics into typed readings. The constructor
 * fills listBtoM with one CharacteristicModel per CharacteristicsBtoM member, and the getters
 * index that list by casting the member to int, so the order of the Add calls must match the
 * members' numeric values. Each getter returns a default while Result is false, and otherwise
 * decodes Value. Speed, ControllerStatus and DisplayStatus also update state that other properties
 * report, so they must be read first.
 */
using System;
using System.Collections.Generic;

namespace EBike.Model
{
    public class ServiceBtoMModel
    {
        /// <summary>
        /// Nothing in this class sets Result or Value. They must be filled on these entries before
        /// the getters return anything but defaults.
        /// </summary>
        public List<CharacteristicModel> listBtoM = new List<CharacteristicModel>();
        /// <summary>
        /// Decoders for the status bytes. Each holds the byte from the last ControllerStatus or
        /// DisplayStatus read.
        /// </summary>
        cControllerStatus controllerStatus = new cControllerStatus();
        cDisplayStatus displayStatus = new cDisplayStatus();

        public string GUID_ControllerStatus = "00010011-0000-1000-8000-AF83A6E0CF4D";
        public string GUID_BatterySOC = "00010016-0000-1000-8000-AF83A6E0CF4D";
        public string GUID_CurrentConsumption = "00010021-0000-1000-8000-AF83A6E0CF4D";
        public string GUID_Speed = "00010026-0000-1000-8000-AF83A6E0CF4D";
        public string GUID_AssistLevel = "00010031-0000-1000-8000-AF83A6E0CF4D";
        public string GUID_Throttle = "00010036-0000-1000-8000-AF83A6E0CF4D";
        public string GUID_DisplayStatus = "00010041-0000-1000-8000-AF83A6E0CF4D";
        public string GUID_WheelSize = "00010046-0000-1000-8000-AF83A6E0CF4D";

        public string GUID_RemainingBatteryCapacity = "00010081-0000-1000-8000-AF83A6E0CF4D";
        public string GUID_BatterySOH = "00010086-0000-1000-8000-AF83A6E0CF4D";
        public string GUID_Cadencevalue = "00010091-0000-1000-8000-AF83A6E0CF4D";
        public string GUID_Torquevalue = "00010101-0000-1000-8000-AF83A6E0CF4D";
        public string GUID_AssistLevelSpeed = "00010106-0000-1000-8000-AF83A6E0CF4D";
        public string GUID_AssistLevelCurrent = "00010111-0000-1000-8000-AF83A6E0CF4D";

        public ServiceBtoMModel()
        {
            // Each entry starts with Result false, so every getter returns its default until that
            // entry is filled.
            listBtoM.Add(new CharacteristicModel(CharacteristicsBtoM.ControllerStatus.ToString(), Guid.Parse(GUID_ControllerStatus)));
            listBtoM.Add(new CharacteristicModel(CharacteristicsBtoM.BatterySOC.ToString(), Guid.Parse(GUID_BatterySOC)));
            listBtoM.Add(new CharacteristicModel(CharacteristicsBtoM.CurrentConsumption.ToString(), Guid.Parse(GUID_CurrentConsumption)));
            listBtoM.Add(new CharacteristicModel(CharacteristicsBtoM.Speed.ToString(), Guid.Parse(GUID_Speed)));
            // The BikeMode entry uses the GUID_AssistLevel UUID, and the BikeMode getter reads
            // this entry.
            listBtoM.Add(new CharacteristicModel(CharacteristicsBtoM.BikeMode.ToString(), Guid.Parse(GUID_AssistLevel)));
            listBtoM.Add(new CharacteristicModel(CharacteristicsBtoM.Throttle.ToString(), Guid.Parse(GUID_Throttle)));
            listBtoM.Add(new CharacteristicModel(CharacteristicsBtoM.DisplayStatus.ToString(), Guid.Parse(GUID_DisplayStatus)));
            listBtoM.Add(new CharacteristicModel(CharacteristicsBtoM.WheelSize.ToString(), Guid.Parse(GUID_WheelSize)));
            listBtoM.Add(new CharacteristicModel(CharacteristicsBtoM.RemainingBatteryCapacity.ToString(), Guid.Parse(GUID_RemainingBatteryCapacity)));
            listBtoM.Add(new CharacteristicModel(CharacteristicsBtoM.BatterySOH.ToString(), Guid.Parse(GUID_BatterySOH)));
            listBtoM.Add(new CharacteristicModel(CharacteristicsBtoM.Cadencevalue.ToString(), Guid.Parse(GUID_Cadencevalue)));
            listBtoM.Add(new CharacteristicModel(CharacteristicsBtoM.Torquevalue.ToString(), Guid.Parse(GUID_Torquevalue)));
            listBtoM.Add(new CharacteristicModel(CharacteristicsBtoM.AssistLevelSpeed.ToString(), Guid.Parse(GUID_AssistLevelSpeed)));
            listBtoM.Add(new CharacteristicModel(CharacteristicsBtoM.AssistLevelCurrent.ToString(), Guid.Parse(GUID_AssistLevelCurrent)));
            // The last five entries use inline UUIDs. Of these, only FWversion and Torque are read
            // by getters here.
            listBtoM.Add(new CharacteristicModel(CharacteristicsBtoM.FWversion.ToString(), Guid.Parse("00010116-0000-1000-8000-AF83A6E0CF4D")));
            listBtoM.Add(new CharacteristicModel(CharacteristicsBtoM.Partnumber.ToString(), Guid.Parse("00010121-0000-1000-8000-AF83A6E0CF4D")));
            listBtoM.Add(new CharacteristicModel(CharacteristicsBtoM.Reserv.ToString(), Guid.Parse("00010126-0000-1000-8000-AF83A6E0CF4D")));
            listBtoM.Add(new CharacteristicModel(CharacteristicsBtoM.FWversionReserv.ToString(), Guid.Parse("00010131-0000-1000-8000-AF83A6E0CF4D")));
            listBtoM.Add(new CharacteristicModel(CharacteristicsBtoM.Torque.ToString(), Guid.Parse("00010136-0000-1000-8000-AF83A6E0CF4D")));
        }

        #region //read char = controller status:

        //status controller  00010011-0000-1000-8000-AF83A6E0CF4D
        public int ControllerStatus
        {
            // Also stores the byte in controllerStatus, so ErrorCode and the four flag properties
            // reflect the last call of this getter. An unread entry resets them all to 0.
            get
            {
                if (listBtoM[(int)CharacteristicsBtoM.ControllerStatus].Result)
                {
                    controllerStatus.Value = listBtoM[(int)CharacteristicsBtoM.ControllerStatus].Value[0];
                    return listBtoM[(int)CharacteristicsBtoM.ControllerStatus].Value[0];
                }
                controllerStatus.Value = 0;
                return 0;
            }
        }
        /// <summary>
        /// Read ControllerStatus first, because these only decode the byte that getter stored.
        /// </summary>
        public int ErrorCode { get => controllerStatus.ErrorCode; }
        public byte RegenerationActive { get => controllerStatus.RegenerationActive; }
        public byte RegenerationEnabled { get => controllerStatus.RegenerationEnabled; }
        public byte RegenerationSupported { get => controllerStatus.RegenerationSupported; }
        public byte MotorEnabled { get => controllerStatus.MotorEnabled; }

        //Battery SOC  (00010016-0000-1000-8000-AF83A6E0CF4D)
        public int BatterySOC
        {
            get
            {
                // Every getter except Speed assumes a true Result comes with at least one byte in
                // Value, and the remaining-capacity getters assume two.
                if (listBtoM[(int)CharacteristicsBtoM.BatterySOC].Result)
                {
                    return listBtoM[(int)CharacteristicsBtoM.BatterySOC].Value[0];
                }
                return 0;
            }
        }

        //Battery current consumption  (00010021-0000-1000-8000-AF83A6E0CF4D)
        public float CurrentConsumption
        {
            get
            {
                if (listBtoM[(int)CharacteristicsBtoM.CurrentConsumption].Result)
                {
                    // One byte in tenths, so 125 gives 12.5. While unread this returns 255.0,
                    // which is above the largest decodable value of 25.5.
                    return listBtoM[(int)CharacteristicsBtoM.CurrentConsumption].Value[0] / 10.0f;
                }
                return 255.0f;
            }
        }

        //Speed  (00010026-0000-1000-8000-AF83A6E0CF4D)
        public uint Speed
        {
            get
            {
                if (listBtoM[(int)CharacteristicsBtoM.Speed].Result)
                {
                    // Fewer than two bytes, 0xFFFF and 0x0000 all return 0 and pass 0 to
                    // AverageSpeed, which halves the running average.
                    if (listBtoM[(int)CharacteristicsBtoM.Speed].Value.Length < 2)
                    {
                        AverageSpeed = 0;
                        return 0;
                    }

                    if ((listBtoM[(int)CharacteristicsBtoM.Speed].Value[0] == 0xFF) && (listBtoM[(int)CharacteristicsBtoM.Speed].Value[1] == 0xFF))
                    {
                        AverageSpeed = 0;
                        return 0;
                    }

                    if ((listBtoM[(int)CharacteristicsBtoM.Speed].Value[0] == 0x00) && (listBtoM[(int)CharacteristicsBtoM.Speed].Value[1] == 0x00))
                    {
                        AverageSpeed = 0;
                        return 0;
                    }

                    // Little-endian: [0x2C, 0x01] gives 0x012C = 300. That raw 300 is returned,
                    // while 30.0 goes to MaxSpeed and AverageSpeed.
                    uint sp = (uint)((listBtoM[(int)CharacteristicsBtoM.Speed].Value[1] << 8) + listBtoM[(int)CharacteristicsBtoM.Speed].Value[0]);

                    // Raw values above 49999 return 0 and leave both MaxSpeed and AverageSpeed
                    // untouched.
                    if (sp > 49999) sp = 0;
                    if (sp > 0) MaxSpeed = sp / 10.0f;
                    
                    if (sp > 0)
                    {
                        AverageSpeed = (sp / 10.0f);
                    }


                    return sp;
                }
                return 0;
            }
        }

        float _AverageSpeed = 0;
        /// <summary>
        /// Zeroes the field first, so the setter's (0 + 0) / 2 leaves exactly 0.
        /// </summary>
        public void ResetAverageSpeed()
        {
            _AverageSpeed = 0;
            AverageSpeed = 0;
        }
        public float AverageSpeed
        {
            get
            {
                return _AverageSpeed;
            }
            set
            {
                // Not a plain store: each assignment averages the new value with the previous
                // result, so older samples count half as much each time. Starting from 0,
                // assigning 30 gives 15, then assigning 30 again gives 22.5.
                _AverageSpeed = (_AverageSpeed + value) / 2;
            }
        }

        public float AverageSpeedkmh
        {
            get
            {
                // Treats AverageSpeed as metres per second: 3.6 converts to km/h and 2.23693629
                // converts to mph.
                return AverageSpeed * 3.6f;
            }
        }
        public float AverageSpeedmph
        {
            get
            {
                return AverageSpeed * 2.23693629f;
            }
        }

        float _MaxSpeed = 0;
        public float MaxSpeed
        {
            get
            {
                return _MaxSpeed;
            }
            set
            {
                // Keeps the highest value ever assigned. This class has no reset for it, so it
                // only grows for the life of the object.
                if (value > _MaxSpeed)
                {
                    _MaxSpeed = value;
                }
            }
        }

        public float MaxSpeedkmh
        {
            get
            {
                return MaxSpeed * 3.6f;
            }
        }
        public float MaxSpeedmph
        {
            get
            {
                return MaxSpeed * 2.23693629f;
            }
        }

        //Bike mode  (00010031-0000-1000-8000-AF83A6E0CF4D)
        public int BikeMode
        {
            get
            {
                if (listBtoM[(int)CharacteristicsBtoM.BikeMode].Result)
                {
                    return listBtoM[(int)CharacteristicsBtoM.BikeMode].Value[0];
                }
                return 20;
            }
        }
        public int IsTorgue
        {
            get
            {
                if (listBtoM[(int)CharacteristicsBtoM.Torque].Result)
                {
                    // Reads the Torque entry, not Torquevalue. An unread entry gives 0.
                    return listBtoM[(int)CharacteristicsBtoM.Torque].Value[0];
                }
                return 0;
            }
        }

        //Throttle value  (00010036-0000-1000-8000-AF83A6E0CF4D)
        public int Throttle
        {
            get
            {
                if (listBtoM[(int)CharacteristicsBtoM.Throttle].Result)
                {
                    return listBtoM[(int)CharacteristicsBtoM.Throttle].Value[0];
                }
                return 0;
            }
        }

        //Display Status  (00010041-0000-1000-8000-AF83A6E0CF4D)
        public int DisplayStatus
        {
            get
            {
                if (listBtoM[(int)CharacteristicsBtoM.DisplayStatus].Result)
                {
                    // Like ControllerStatus, stores the byte in displayStatus so LastErrorCode and
                    // the four flags describe the last call of this getter.
                    displayStatus.Value = listBtoM[(int)CharacteristicsBtoM.DisplayStatus].Value[0];
                    return listBtoM[(int)CharacteristicsBtoM.DisplayStatus].Value[0];
                }
                displayStatus.Value = 0;
                return 0;
            }
        }
        public int LastErrorCode { get => displayStatus.ErrorCode; }
        public byte RESERVED { get => displayStatus.RESERVED; }
        public byte BrakeStatus { get => displayStatus.BrakeStatus; }
        public byte WalkAssist { get => displayStatus.WalkAssist; }
        public byte LigthStatus { get => displayStatus.LigthStatus; }

        //Wheel size in Cm (00010046-0000-1000-8000-AF83A6E0CF4D)
        public int WheelSizeCm
        {
            get
            {
                if (listBtoM[(int)CharacteristicsBtoM.WheelSize].Result)
                {
                    // Both 0 and 255 fall back to 218, the same value returned while unread.
                    if ((listBtoM[(int)CharacteristicsBtoM.WheelSize].Value[0] == 0) || (listBtoM[(int)CharacteristicsBtoM.WheelSize].Value[0] == 255)) return 218;
                    return listBtoM[(int)CharacteristicsBtoM.WheelSize].Value[0];
                }
                return 218;
            }
        }
        /// <summary>
        /// Centimetres to metres, so 218 gives 2.18.
        /// </summary>
        public float WheelSizeM { get => WheelSizeCm / 100.0f; }
        //Remaining battery capacity (00010081-0000-1000-8000-AF83A6E0CF4D)
        public float RemainingBatteryCapacity
        {
            get
            {
                if (listBtoM[(int)CharacteristicsBtoM.RemainingBatteryCapacity].Result)
                {
                    // Little-endian thousandths rounded to three places: [0xE8, 0x03] is 1000,
                    // giving 1.0. Both 0xFFFF and an unread entry yield the sentinel 65535, and
                    // 0x0000 yields 0.
                    if ((listBtoM[(int)CharacteristicsBtoM.RemainingBatteryCapacity].Value[0] == 255) && (listBtoM[(int)CharacteristicsBtoM.RemainingBatteryCapacity].Value[1] == 255)) return 65535;
                    if ((listBtoM[(int)CharacteristicsBtoM.RemainingBatteryCapacity].Value[0] == 0) && (listBtoM[(int)CharacteristicsBtoM.RemainingBatteryCapacity].Value[1] == 0)) return 0;

                    return (float)Math.Round(((listBtoM[(int)CharacteristicsBtoM.RemainingBatteryCapacity].Value[1] << 8) + listBtoM[(int)CharacteristicsBtoM.RemainingBatteryCapacity].Value[0]) / 1000.0f, 3);
                }
                return 65535;
            }
        }

        public ushort RemainingBatteryCapacityRaw
        {
            get
            {
                if (listBtoM[(int)CharacteristicsBtoM.RemainingBatteryCapacity].Result)
                {
                    // Returns the same bytes undivided. Only 0xFFFF and the unread case map to
                    // 65535, and 0x0000 gives 0 by the normal path.
                    if ((listBtoM[(int)CharacteristicsBtoM.RemainingBatteryCapacity].Value[0] == 255) && (listBtoM[(int)CharacteristicsBtoM.RemainingBatteryCapacity].Value[1] == 255)) return 65535;

                    return (ushort)((listBtoM[(int)CharacteristicsBtoM.RemainingBatteryCapacity].Value[1] << 8) + listBtoM[(int)CharacteristicsBtoM.RemainingBatteryCapacity].Value[0]);
                }
                return 65535;
            }
        }

        //Battery SOH (00010086-0000-1000-8000-AF83A6E0CF4D)
        public int BatterySOH
        {
            get
            {
                if (listBtoM[(int)CharacteristicsBtoM.BatterySOH].Result)
                {
                    return listBtoM[(int)CharacteristicsBtoM.BatterySOH].Value[0];
                }
                return 0;
            }
        }

        //CadenceValue  (00010091-0000-1000-8000-AF83A6E0CF4D)
        public int Cadencevalue
        {
            get
            {
                if (listBtoM[(int)CharacteristicsBtoM.Cadencevalue].Result)
                {
                    return listBtoM[(int)CharacteristicsBtoM.Cadencevalue].Value[0];
                }
                // Cadence and torque return 255 while unread, and a raw byte of 255 passes through
                // unchanged.
                return 255;
            }
        }

        //Torque Value  (00010101-0000-1000-8000-AF83A6E0CF4D)
        public int Torquevalue
        {
            get
            {
                if (listBtoM[(int)CharacteristicsBtoM.Torquevalue].Result)
                {
                    return listBtoM[(int)CharacteristicsBtoM.Torquevalue].Value[0];
                }
                return 255;
            }
        }

        //Assist level speed  (00010106-0000-1000-8000-AF83A6E0CF4D)
        public int AssistLevelSpeed
        {
            get
            {
                if (listBtoM[(int)CharacteristicsBtoM.AssistLevelSpeed].Result)
                {
                    // Here and in AssistLevelCurrent, a raw 255 is reported as 0, the same as an
                    // unread entry.
                    if (listBtoM[(int)CharacteristicsBtoM.AssistLevelSpeed].Value[0] == 255) return 0;
                    return listBtoM[(int)CharacteristicsBtoM.AssistLevelSpeed].Value[0];
                }
                return 0;
            }
        }

        //Assist level current (00010111-0000-1000-8000-AF83A6E0CF4D)
        public int AssistLevelCurrent
        {
            get
            {
                if (listBtoM[(int)CharacteristicsBtoM.AssistLevelCurrent].Result)
                {
                    if (listBtoM[(int)CharacteristicsBtoM.AssistLevelCurrent].Value[0] == 255) return 0;
                    return listBtoM[(int)CharacteristicsBtoM.AssistLevelCurrent].Value[0];
                }
                return 0;
            }
        }

        //FW version
        public string FWversion
        {
            get
            {
                if (listBtoM[(int)CharacteristicsBtoM.FWversion].Result)
                {
                    // Shows only the first byte, as plain decimal text. Both 255 and an unread
                    // entry give N/A.
                    if (listBtoM[(int)CharacteristicsBtoM.FWversion].Value[0] == 255) return "N/A";
                    return String.Format("{0}", listBtoM[(int)CharacteristicsBtoM.FWversion].Value[0]);
                }
                return "N/A";
            }
        }

        #endregion
    }

    /// <summary>
    /// Splits one status byte: bits 7 to 4 form ErrorCode, and bits 3 to 0 are the four flags from
    /// RegenerationActive down to MotorEnabled. For 0x35 (0011 0101), ErrorCode is 3,
    /// RegenerationEnabled and MotorEnabled are 1, and the other two flags are 0.
    /// </summary>
    public class cControllerStatus
    {
        public int Value { get; set; }

        public int ErrorCode { get => Value >> 4; }

        public byte RegenerationActive { get => (byte)((Value >> 3) & 1); }
        public byte RegenerationEnabled { get => (byte)((Value >> 2) & 1); }
        public byte RegenerationSupported { get => (byte)((Value >> 1) & 1); }
        public byte MotorEnabled { get => (byte)((Value >> 0) & 1); }

    }

    /// <summary>
    /// Same layout as cControllerStatus: 0x35 gives ErrorCode 3, BrakeStatus 1 and LigthStatus 1,
    /// with RESERVED and WalkAssist 0.
    /// </summary>
    public class cDisplayStatus
    {
        public int Value { get; set; }

        public int ErrorCode { get => Value >> 4; }

        public byte RESERVED { get => (byte)((Value >> 3) & 1); }
        public byte BrakeStatus { get => (byte)((Value >> 2) & 1); }
        public byte WalkAssist { get => (byte)((Value >> 1) & 1); }
        public byte LigthStatus { get => (byte)((Value >> 0) & 1); }
    }
}
