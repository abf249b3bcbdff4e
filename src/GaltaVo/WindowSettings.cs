/*
 * Holds one window's placement so it can be stored and restored. The copy constructor lets a
 * window change its own copy without touching shared defaults. Equals and GetHashCode use the same
 * seven properties, so equal settings also hash alike.
 */
using System;
using System.Windows;

namespace GaltaVo
{
    /// <summary>
    /// Size, position and state of a window as stored in application.windows.settings.json.
    /// Compared by value, so a setting is written again only when it changed.
    /// </summary>
    public class WindowSettings
    {
        public double Height { get; set; }
        public double Width { get; set; }
        public double Left { get; set; }
        public double Top { get; set; }
        public WindowState State { get; set; }
        public WindowStartupLocation StartupLocation { get; set; }
        public bool IsClosed { get; set; }

        public WindowSettings()
        {
        }

        /// <summary>
        /// source must not be null, because its properties are read without a check.
        /// </summary>
        public WindowSettings(WindowSettings source)
        {
            Height = source.Height;
            Width = source.Width;
            Left = source.Left;
            Top = source.Top;
            State = source.State;
            StartupLocation = source.StartupLocation;
            IsClosed = source.IsClosed;
        }

        public override bool Equals(object obj)
        {
            // double.Equals is used, so two NaN values count as equal here, unlike with ==.
            return obj is WindowSettings other
                && Height.Equals(other.Height) && Width.Equals(other.Width)
                && Left.Equals(other.Left) && Top.Equals(other.Top)
                && State == other.State && StartupLocation == other.StartupLocation
                && IsClosed == other.IsClosed;
        }

        public override int GetHashCode()
        {
            return Tuple.Create(Height, Width, Left, Top, State, StartupLocation, IsClosed).GetHashCode();
        }
    }
}
