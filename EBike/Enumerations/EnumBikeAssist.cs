/*
 * Names the bike modes by the Constants.BikeMode numbers, so each member equals its mode value: 1
 * to 4 for the plain modes and 16 to 19 for the set-distance ones.
 */
using EBike.Helpers;

namespace EBike.Enumerations
{
    public static class EnumBikeAssist
    {
        // Values of BaseViewModel.BikeModeType: the same modes as EBike.Helpers.Constants.BikeMode
        public enum EnumBikeMode
        {
            BikeModeSpeed = Constants.BikeMode.SPEED,
            BikeModeECO = Constants.BikeMode.POWER,
            BikeModeLight = Constants.BikeMode.NORMAL,
            BikeModeTorque = Constants.BikeMode.TORQUE,
            BikeModeAntiTheft = Constants.BikeMode.SETDISTANCE_OFF,
            BikeModeStandard = Constants.BikeMode.SETDISTANCE_SPEED,
            BikeModeSport = Constants.BikeMode.SETDISTANCE_POWER,
            BikeModeEcoOff = Constants.BikeMode.SETDISTANCE_NORMAL,
            /// <summary>
            /// 20 has no named counterpart in Constants.BikeMode; by its rule it is mode 4 with the
            /// set-distance bit 16.
            /// </summary>
            BikeModeSportManual = 20
        }
    }
}
