/*
 * Platform logging at three levels, each taking one message.
 */
namespace EBike.Controls
{
    // The platform's log
    public interface IDeviceInfo
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }
}
