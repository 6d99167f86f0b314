/*
 * Declares one synchronous camera-permission request that returns a boolean result.
 */
namespace GaltaTia.Interfaces
{
    public interface IPermissionManager
    {
        bool RequestCameraPermission();
    }
}
