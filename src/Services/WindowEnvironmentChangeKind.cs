/*
 * Values carried by IWindowEnvironmentEventSource.Changed: remote session, lock, display and DPI
 * changes.
 */
namespace PhotoAny.Services;

internal enum WindowEnvironmentChangeKind
{
    RemoteConnect,
    RemoteDisconnect,
    SessionLock,
    SessionUnlock,
    DisplaySettingsChanged,
    DpiChanged
}
