/*
 * Gives each row of a certificate list the text it shows. A Core row builds its text once from the
 * DeviceEntry. A placeholder row takes either the text passed in or the translation of a resource
 * key. UpdateDisplayed can be called again to re-translate a keyed row, while every other row
 * keeps its text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TalbeRa.Common;
using System;
using System.Windows;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace GaltaVo
{
    /// <summary>
    /// Wraps either a real entry (Core) or a placeholder row (Failed, Info or NotSelected) for
    /// certificate selection lists.
    /// </summary>
    public class DeviceEntryViewModel : ObservableObject
    {
        public enum Types
        {
            Failed,
            Info,
            NotSelected,
            Core
        }
        public Types ModelType { get; }

        internal DeviceEntry Model { get; }

        /// <summary>
        /// Placeholder rows are never valid, so a caller can test this alone before it uses Model
        /// or Certificate.
        /// </summary>
        public bool IsValid => ModelType == Types.Core && Model is not null;

        public X509Certificate Certificate => Model?.Certificate;

        public string DisplayTextResourceKey { get; } = string.Empty;

        private string _displayText = string.Empty;
        public string DisplayText
        {
            get => _displayText;
            private set => SetProperty(ref _displayText, value);
        }

        internal DeviceEntryViewModel(DeviceEntry entry)
        {
            ModelType = Types.Core;
            Model = entry ?? throw new ArgumentNullException(nameof(entry));
            // For example, a CN of "Test" with serial "1A" shows as "Test (1A)". This text is
            // never re-translated.
            DisplayText = $"{Model.SubjectCn} ({Model.SerialNumber})";
        }

        public DeviceEntryViewModel(Types modelType, bool isResourceKey, string displayTextOrResourceKey)
        {
            // This constructor is only for placeholder rows; Core entries must use the entry
            // constructor.
            if (modelType == Types.Core)
                throw new ArgumentException(nameof(modelType));

            ModelType = modelType;
            if (isResourceKey)
            {
                // A keyed row needs a non-empty key, because UpdateDisplayed skips an empty one
                // and the row would stay blank.
                if (string.IsNullOrEmpty(displayTextOrResourceKey))
                    throw new ArgumentException(nameof(displayTextOrResourceKey));
                DisplayTextResourceKey = displayTextOrResourceKey;
                UpdateDisplayed();
            }
            else DisplayText = displayTextOrResourceKey;
        }

        public void UpdateDisplayed()
        {
            if (ModelType != Types.Core && !string.IsNullOrEmpty(DisplayTextResourceKey))
            {
                // A key that Languages does not find keeps the previous text, which is still empty
                // when this runs from the constructor.
                try
                {
                    DisplayText = Languages.Translated(DisplayTextResourceKey);
                }
                catch (ResourceReferenceKeyNotFoundException)
                {
                }
            }
        }
    }
}
