/*
 * Contract for a WPF window whose selection completes through an awaitable result task and which
 * can be cancelled.
 */
using TalbeRa.Common;
using System.Threading.Tasks;
using System.Windows;

namespace GaltaVo
{
    interface ISelectionWindow
    {
        Window Handle { get; }
        Task<DataSelectResult> DoneTask { get; }

        void Cancel();
    }
}
