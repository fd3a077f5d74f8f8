namespace EBike.Model
{
    // The BtoM characteristics in ServiceBtoMModel.listBtoM order; their names are matched by the view models
    public enum CharacteristicsBtoM
    {
        /// <summary>
        /// Each name's numeric value is its position in listBtoM, so both orders must change
        /// together.
        /// </summary>
        ControllerStatus,
        BatterySOC,
        CurrentConsumption,
        Speed,
        BikeMode,
        Throttle,
        DisplayStatus,
        WheelSize,
        RemainingBatteryCapacity,
        BatterySOH,
        Cadencevalue,
        Torquevalue,
        AssistLevelSpeed,
        AssistLevelCurrent,
        FWversion,
        Partnumber,
        Reserv,
        FWversionReserv,
        Torque
    }
}
