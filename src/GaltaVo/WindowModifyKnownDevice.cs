using System.Windows;

namespace GaltaVo
{
    /// <summary>
    /// Changes a pairing: the add dialog opened on the given device only, with its stored entries
    /// preselected.
    /// </summary>
    internal static class WindowModifyKnownDevice
    {
        internal static bool? ShowAsDialog(Window parentWindow, KnownDevice device)
        {
            return WindowAddKnownDevice.ShowAsDialog(parentWindow, device.DeviceId);
        }
    }
}
