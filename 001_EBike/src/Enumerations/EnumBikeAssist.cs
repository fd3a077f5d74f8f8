namespace EBike.Enumerations
{
    public static class EnumBikeAssist
    {
        // Values of BaseViewModel.BikeModeType, as EBike.Helpers.Constants.BikeMode
        public enum EnumBikeMode
        {
            BikeModeSpeed = 1,
            BikeModeECO = 2,
            BikeModeLight = 3,
            BikeModeTorque = 4,
            BikeModeAntiTheft = 16,
            BikeModeStandard = 17,
            BikeModeSport = 18,
            BikeModeEcoOff = 19,
            BikeModeSportManual = 20
        }
    }
}
