namespace EBike.Controls
{
    // The phone's location switch
    public interface IGpsDependencyService
    {
        bool IsGpsEnable();
        /// <summary>
        /// Opens the system location settings and returns without waiting for the user.
        /// </summary>
        void OpenSettings();
    }
}
