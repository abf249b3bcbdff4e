using TalbeRa.Common;
using System.Windows;

namespace GaltaVo
{
    /// <summary>
    /// The device-only selection: the certificate dialog, which shows no certificate when the
    /// mode needs none.
    /// </summary>
    internal static class WindowSelectDevice
    {
        internal static ISelectionWindow PrepareDialog(Window owner, IDataSelector.SelectParameters args)
        {
            return WindowSelectCertificate.PrepareDialog(owner, args);
        }
    }
}
