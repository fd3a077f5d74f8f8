// Stand-in for Plugin.Settings (Plugin.Settings.Abstractions.ISettings): the string key/value store the EBike app keeps its bikes, trips and history in.
namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        string GetValueOrDefault(string key, string defaultValue, string fileName = null);
        bool AddOrUpdateValue(string key, string value, string fileName = null);
        void Remove(string key, string fileName = null);
    }
}
