using TalbeRa.ServiceCore;
using System;
using System.Globalization;
using System.Windows.Data;

namespace GaltaVo
{
    /// <summary>
    /// Shows whether the flag given as parameter is set; back, it gives that flag, which the
    /// bound setter toggles.
    /// </summary>
    public class ContentServiceGroupsFlagConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is ContentServiceGroups groups && parameter is ContentServiceGroups flag && groups.HasFlag(flag);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return parameter;
        }
    }
}
