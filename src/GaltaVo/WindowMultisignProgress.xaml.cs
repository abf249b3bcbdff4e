using System;
using System.ComponentModel;
using System.Windows;

namespace GaltaVo
{
    /// <summary>
    /// Shows "done of total" while a multisign batch runs. The user's Cancel or close sets
    /// Cancelled and calls the callback once; a close by App (Handled) does not.
    /// </summary>
    public partial class WindowMultisignProgress : Window
    {
        private Action _cancelAction;

        public int Done { get; set; }

        public int Total { get; set; }

        public bool Cancelled { get; private set; }

        public bool Handled { get; set; }

        private WindowMultisignProgress()
        {
            InitializeComponent();
        }

        internal static WindowMultisignProgress PrepareDialog(Window owner, Action cancelAction)
        {
            return new WindowMultisignProgress
            {
                Owner = owner,
                _cancelAction = cancelAction
            };
        }

        public void UpdateProgress()
        {
            pbProgress.Maximum = Total;
            pbProgress.Value = Done;
            tbProgress.Text = string.Format(Languages.Translated("rkMultisignProgress"), Done, Total);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!Handled && !Cancelled)
            {
                Cancelled = true;
                _cancelAction?.Invoke();
            }
        }
    }
}
