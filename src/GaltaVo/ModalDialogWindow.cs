/*
 * Two contracts: one exposes a nullable modal result, and the other accepts a callback that takes
 * a nullable bool.
 */
using System;
using System.Windows;

namespace GaltaVo
{
    interface IModalDialogWindow
    {
        bool? ModalDialogResult { get; }
    }

    interface IModalDialogWindowWithResultAction
    {
        void SetDialogResultAction(Action<bool?> dialogResultAction);
    }
}
