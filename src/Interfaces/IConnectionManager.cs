/*
 * Declares one synchronous query that reports whether a connection is currently available.
 */
namespace GaltaTia.Interfaces
{
    public interface IConnectionManager
    {
        bool IsConnected();
    }
}
