/*
 * Keeps the list of selectable UI languages and tracks the current one. Setting Current switches
 * both thread cultures, swaps the language resource dictionary among the application's merged
 * dictionaries, and raises LanguageChanged with the old and new cultures. Translated looks up a
 * string resource by key, starting from a given element or from the application.
 */
using System ;
using System.Collections.Generic ;
using System.Globalization ;
using System.Linq ;
using System.Threading ;
using System.Windows ;

namespace GaltaVo {
    public class LanguageChangedEventArgs : EventArgs {
        public LanguageChangedEventArgs( CultureInfo oldLanguage ,
                                         CultureInfo newLanguage ) {
            OldCulture = oldLanguage ;
            NewCulture = newLanguage ;
        }
        public CultureInfo OldCulture { get ; }
        public CultureInfo NewCulture { get ; }
    }
    internal class Languages {
        /// <summary>
        /// The same Default instance is also placed in Supported, so it passes the Current setter's
        /// support check.
        /// </summary>
        public static CultureInfoViewModel Default = new CultureInfoViewModel( "en-US" ,
                                                                               $"pack://application:,,,/GaltaVo;component/Resources/drawable/en-US.png" ) ;
        public static List<CultureInfoViewModel> Supported = new List<CultureInfoViewModel>
        {
            new CultureInfoViewModel( "kk-KZ",
                                      $"pack://application:,,,/GaltaVo;component/Resources/drawable/kk-KZ.png" ) ,
            new CultureInfoViewModel( "ru-RU" ,
                                      $"pack://application:,,,/GaltaVo;component/Resources/drawable/ru-RU.png" ) ,
            Default ,
        } ;

        /// <summary>
        /// Compares culture names case-insensitively under current-culture rules and returns the
        /// first match, or null when no supported language has that name.
        /// </summary>
        public static CultureInfoViewModel? IsSupported( string languageName ) {
            return Supported.FirstOrDefault( ci => ci.Culture.Name.Equals( languageName , StringComparison.CurrentCultureIgnoreCase ) ) ;
        }
        public static event EventHandler<LanguageChangedEventArgs> LanguageChanged ;
        /// <summary>
        /// Starts at Default without applying it, so thread cultures and resource dictionaries stay
        /// untouched until Current is first set.
        /// </summary>
        static           CultureInfoViewModel                      _current = Default ;
        public static    CultureInfoViewModel                      Current {
            get => _current ;
            set {
                if( value == null ) {
                    throw new ArgumentNullException( "Language" ) ;
                }
                if( ! Supported.Any( ci => ci.Culture.Name.Equals( value.Culture.Name ,
                                                                   StringComparison.CurrentCultureIgnoreCase ) ) ) {
                    throw new ArgumentOutOfRangeException( "Language is not supported: " + value.Culture.Name ) ;
                }
                else {
                    // When the new culture already equals the thread's UI culture, the setter
                    // returns before the dictionary swap and the event, and _current keeps its
                    // previous value.
                    if( value?.Culture == Thread.CurrentThread.CurrentUICulture ) {
                        return ;
                    }

                    Thread.CurrentThread.CurrentCulture   = value.Culture ;
                    Thread.CurrentThread.CurrentUICulture = value.Culture ;

                    var dict = new ResourceDictionary( ) ;
                    // kk-KZ and ru-RU load their own files; any other name, here only en-US, falls
                    // through to en-US.xaml.
                    dict.Source = value.Culture.Name switch
                                  {
                                      "kk-KZ" => new Uri( $"Resources/lang/{value.Culture.Name}.xaml" ,
                                                          UriKind.Relative ) ,
                                      "ru-RU" => new Uri( $"Resources/lang/{value.Culture.Name}.xaml" ,
                                                          UriKind.Relative ) ,
                                      _ => new Uri( $"Resources/lang/en-US.xaml" ,
                                                    UriKind.Relative )
                                  } ;
                    // Finds the previously loaded language file by its relative source path
                    // prefix, skipping dictionaries that have no Source.
                    var oldDict = (from d in Application.Current.Resources.MergedDictionaries
                                   where d.Source    != null &&
                                         d.Source.OriginalString.StartsWith( "Resources/lang/" )
                                   select d).FirstOrDefault( ) ;
                    if( oldDict != null ) {
                        // Reinserting at the old index keeps the language dictionary's place in
                        // the merged list, which matters because later merged dictionaries take
                        // precedence on duplicate keys.
                        var ind = Application.Current.Resources.MergedDictionaries.IndexOf( oldDict ) ;
                        Application.Current.Resources.MergedDictionaries.Remove( oldDict ) ;
                        Application.Current.Resources.MergedDictionaries.Insert( ind ,
                                                                                  dict ) ;
                    }
                    else {
                        // On the first switch no language dictionary is merged yet, so the new one
                        // is appended at the end.
                        Application.Current.Resources.MergedDictionaries.Add( dict ) ;
                    }

                    // The old culture is read before _current is overwritten so the event can
                    // report both.
                    var oldCulture = _current.Culture ;
                    _current = value ;
                    // The sender is null because the event is static.
                    LanguageChanged?.Invoke( null ,
                                             new LanguageChangedEventArgs( oldCulture ,
                                                                           _current.Culture ) ) ;
                }
            }
        }
        /// <summary>
        /// An empty or null key returns an empty string. A resource that is found but is not a
        /// string gives null through the as cast. A missing key throws
        /// ResourceReferenceKeyNotFoundException, which is caught, so the key itself is returned.
        /// </summary>
        public static string? Translated( string resourceKey , FrameworkElement startElement = null ) {
            string? result = string.IsNullOrEmpty( resourceKey ) ? string.Empty : resourceKey ;
            if( ! string.IsNullOrEmpty( result ) ) {
                try {
                    if( startElement != null ) {
                        result = startElement.FindResource( resourceKey ) as string ;
                    }
                    else {
                        result = Application.Current.FindResource( resourceKey ) as string ;
                    }
                }
                catch( ResourceReferenceKeyNotFoundException ) {
                }
            }
            return result ;
        }
    }
}
