namespace EBike.Helpers
{
    // Bike mode as BaseViewModel.BikeModeType gives it: the controller's mode (BtoM BikeMode) | 16 in set-distance
    public static class Constants
    {
        public enum BikeMode
        {
            SPEED = 1,
            POWER = 2,
            NORMAL = 3,
            TORQUE = 4,
            /// <summary>
            /// 16 is the set-distance flag; 17 to 19 are 16 combined with SPEED, POWER and NORMAL.
            /// </summary>
            SETDISTANCE_OFF = 16,
            SETDISTANCE_SPEED = 17,
            SETDISTANCE_POWER = 18,
            SETDISTANCE_NORMAL = 19
        }
    }

    // Positions of the MtoB characteristics written by the dashboard
    public enum BTOM_KEYS_DATA
    {
        LAMPMODE = 6,
        ASSISTLEVEL_SPEED = 8,
        ASSISTLEVEL_CURRENT = 9
    }

    // Values of BaseViewModel.BikeModeType for the dashboard
    public enum BikeModeType
    {
        Speed = Constants.BikeMode.SPEED,
        Eco = Constants.BikeMode.POWER,
        Torque = Constants.BikeMode.TORQUE,
        Distance = Constants.BikeMode.SETDISTANCE_POWER
    }

    // Picker index of a mode: Speed/Eco/Set distance, or Normal/Torque/Set distance
    public enum BikeMode
    {
        /// <summary>
        /// Pairs share an index because each picker shows only one name of each pair.
        /// </summary>
        Speed = 0,
        Eco = 1,
        Normal = 0,
        Torque = 1,
        Distance = 2
    }

    public static class cLastErrorCode
    {
        /// <summary>
        /// Indexed by error code, so only codes 0 to 15 have an entry.
        /// </summary>
        public static readonly string[] SLastErrorCodeResources =
        {
            "Error0", "Error1", "Error2", "Error3", "Error4", "Error5", "Error6", "Error7",
            "Error8", "Error9", "Error10", "Error11", "Error12", "Error13", "Error14", "Error15"
        };
    }
}
