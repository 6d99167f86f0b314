/*
 * Declares one accessor that returns the application's version as a string.
 */
namespace GaltaTia.Interfaces
{
    public interface IVersionManager
    {
        string GetAppVersion();
    }
}
