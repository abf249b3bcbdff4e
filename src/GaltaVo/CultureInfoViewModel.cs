/*
 * Wraps a culture name and an optional flag image for a language picker, exposing the culture, a
 * title-cased display name and the icon.
 */
using System ;
using System.Globalization ;
using System.Windows.Media.Imaging ;

namespace GaltaVo {
    internal class CultureInfoViewModel {
        public CultureInfoViewModel( string languageName ,
                                     string? iconUriString ) {
            Culture = new CultureInfo( languageName , false ) ;
            if( ! string.IsNullOrEmpty( iconUriString ) ) {
                Icon = new BitmapImage( new Uri( iconUriString ) ) ;
            }
        }
        public CultureInfo   Culture                { get ; }
        /// <summary>
        /// A specific culture such as ru-RU shows its parent's native name, while a neutral culture
        /// shows its own name; either is title-cased by the current culture.
        /// </summary>
        public string        CultureDisplayName     => CultureInfo.CurrentCulture.TextInfo
                                                                  .ToTitleCase( Culture.IsNeutralCulture ? Culture.Name :
                                                                                    Culture.Parent.NativeName ) ;
        public BitmapSource? Icon {
            get;
        }
    }
}
