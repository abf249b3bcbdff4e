using TalbeRa.Common ;
using System ;
using System.Collections.Generic ;
using System.Collections.ObjectModel ;
using System.Linq ;
using System.Windows ;
using System.Windows.Data ;

namespace GaltaVo {
/// <summary>
    /// Collection of paired electronic tokens and their certificates
    /// </summary>
    public class KnownDeviceList : ObservableCollection<KnownDevice> {
        /// <summary>
        /// Holds the last requested state; the dispatcher call that applies it runs later, so the
        /// getter can report a value before WPF has seen it.
        /// </summary>
        private          bool               _syncEnabled ;
        private          CertificateParser? _certParser ;
        private readonly object             _collectionLock = new object( ) ;
        public bool           Synchronized {
            get => _syncEnabled ;
            set {
                if( value != _syncEnabled ) {
                    if( ! value ) {
                        // Posted to the UI dispatcher because collection synchronization is
                        // registered from the UI thread; with no running application the call is
                        // skipped and the flag still changes.
                        Application.Current?.Dispatcher?.BeginInvoke( new Action( ( ) => BindingOperations.DisableCollectionSynchronization( this ) ) ) ;
                    }
                    else {
                        // Every method here locks _collectionLock, and the binding engine takes
                        // the same lock, so views can read while other threads add or remove
                        // items.
                        Application.Current?.Dispatcher?.BeginInvoke( new Action( ( ) => BindingOperations.EnableCollectionSynchronization( this ,
                                                                                                                                        _collectionLock ) ) ) ;
                    }
                }
                _syncEnabled = value ;
            }
        }
        /// <summary>
        /// Stays unset until Normalize supplies a parser; adding a device with an unparsed
        /// certificate before that throws InvalidOperationException.
        /// </summary>
        internal CertificateParser CertParser {
            get => _certParser        ??
                   throw new InvalidOperationException( "CertParser is null" ) ;
            private set => _certParser = value         ??
                                         throw new ArgumentNullException( "CertParser" ) ;
        }
        public KnownDeviceList( ) {
            // Turned on at construction so a list filled from a worker thread can be bound without
            // further setup.
            Synchronized = true ;
        }
        public bool DevicesAreEmpty {
            get {
                lock( _collectionLock ) {
                    return Count < 1 ;
                }
            }
        }
        /// <summary>
        /// Parses certificates from raw byte data to class <see cref="System.Security.Cryptography.X509Certificates.X509Certificate2"/>
        /// </summary>
        internal void Normalize( CertificateParser certParser, bool throwOnDuplicates ) {
            // Tracks the IDs already seen, so the first occurrence counts as the original and
            // later ones as duplicates.
            var uniqueIDs = new Dictionary<string, bool>( ) ;
            lock( _collectionLock ) {
                // Stored before the loop so later AddDevice calls reuse the same parser.
                CertParser = certParser ;
                for( int i = 0 ; i < Count ; i++ ) {
                    var device = this[i] ?? throw new InvalidOperationException( "null item in known devices collection" ) ;
                    // Duplicates are only reported here, never removed; with throwOnDuplicates
                    // false both copies stay and both get parsed.
                    if( uniqueIDs.ContainsKey( device.DeviceId ) ) {
                        if( throwOnDuplicates ) {
                            // Throwing inside the lock leaves earlier items parsed and later ones
                            // untouched.
                            throw new Exception( $"Duplicate item: {i}: {device.DeviceId}" ) ;
                        }
                    }
                    else {
                        uniqueIDs[device.DeviceId] = true ;
                    }
                    // Parses every entry again, even one that already holds a certificate, unlike
                    // AddDeviceBase, which parses only missing ones.
                    if( device.AuthEntry != null )
                        device.AuthEntry.ParseCertificate( certParser ) ;
                    if( device.SignEntry != null )
                        device.SignEntry.ParseCertificate( certParser ) ;
                }
            }
        }
        /// <summary>
        /// Gets index of paired token in this collection base
        /// </summary>
        /// <returns>Index of paired token</returns>
        private int GetDeviceIndexBase( string? deviceID ) {
            if( ! string.IsNullOrEmpty( deviceID ) ) {
                for( int i = 0 ; i < Count ; i++ ) {
                    // The first match wins, so a list that already holds duplicates only ever
                    // exposes the lowest index.
                    if( this[i] != null && deviceID == this[i].DeviceId )
                        return i ;
                }
            }
            return -1 ;
        }
        /// <summary>
        /// Gets index of paired token in this collection
        /// </summary>
        /// <returns>Index of paired token</returns>
        public int GetDeviceIndex( string? deviceID ) {
            lock( _collectionLock ) {
                return GetDeviceIndexBase( deviceID ) ;
            }
        }
        /// <summary>
        /// Returns paired token with specified JWT ID
        /// </summary>
        /// <returns><see cref="KnownDevice"/> with specified <paramref name="deviceID"/> or <see langword="null"/></returns>
        public KnownDevice? GetDeviceByID( string? deviceID ) {
            KnownDevice? device = null ;
            lock( _collectionLock ) {
                int i = GetDeviceIndexBase( deviceID ) ;
                if( i >= 0 ) {
                    device = this[i] ;
                }
            }
            return device ;
        }
        /// <summary>
        /// Returns paired token with specified index
        /// </summary>
        /// <returns><see cref="KnownDevice"/> with specified <paramref name="index"/> or <see langword="null"/></returns>
        public KnownDevice? GetDevice( int index ) {
            KnownDevice? device = null ;
            lock( _collectionLock ) {
                if( index >= 0 && index < Count ) {
                    device = this[index] ;
                }
            }
            return device ;
        }
        /// <summary>
        /// Adds paired token (JWT ID is considered unique)
        /// </summary>
        /// <param name="throwOnDuplicates">Sets a method behavior in case a <paramref name="device"/> is duplicating one of existing devices (throws if true, replaces if false)</param>
        /// <exception cref="ArgumentNullException"><paramref name="device"/> can't be null</exception>
        /// <exception cref="Exception">In case of <paramref name="throwOnDuplicates"/> is <see langword="true"/>, <paramref name="device"/> is duplicating one of existing devices</exception>
        private void AddDeviceBase( KnownDevice device, bool throwOnDuplicates ) {
            // Callers of this method must hold _collectionLock.
            if( device == null ) { throw new ArgumentNullException( "device" ) ; }
            // Parsing comes before the duplicate check, so a rejected duplicate has still had its
            // certificates parsed, and a missing parser throws even for a device that would be
            // replaced.
            if( device.AuthEntry !=   null && device.AuthEntry.Certificate == null )
                device.AuthEntry.ParseCertificate( CertParser ) ;
            if( device.SignEntry !=   null && device.SignEntry.Certificate == null )
                device.SignEntry.ParseCertificate( CertParser ) ;

            int i = GetDeviceIndexBase( device.DeviceId ) ;
            if( i != -1 ) {
                /// Duplicate detected
                if( throwOnDuplicates ) {
                    throw new Exception( $"Duplicate item: {i}: {device.DeviceId}" ) ;
                }
                /// replace
                this[i] = device ;
            }
            else {
                base.Add( device ) ;
            }
        }
        /// <inheritdoc cref="AddDeviceBase"/>
        public void AddDevice( KnownDevice device, bool throwOnDuplicates ) {
            lock( _collectionLock ) {
                AddDeviceBase( device ,
                               throwOnDuplicates ) ;
            }
        }
        /// <summary>
        /// Adds paired token in collection
        /// </summary>
        /// <param name="throwOnDuplicates">Sets a method behavior in case a <paramref name="newItems"/> is duplicating one of existing devices (throws if true, replaces if false)</param>
        public void AddDevicesRange( IEnumerable<KnownDevice>? newItems ,
                                     bool throwOnDuplicates ) {
            lock( _collectionLock ) {
                // A null sequence counts as empty. When one item throws, the items before it stay
                // added, because nothing is rolled back.
                foreach( var item in newItems ?? Enumerable.Empty<KnownDevice>() ) {
                    AddDeviceBase( item ,
                                   throwOnDuplicates ) ;
                }
            }
        }
        /// <summary>
        /// Remove paired token from collection by JWT ID
        /// </summary>
        private void RemoveDeviceBase( string? deviceID ) {
            // Removes only the first match for the ID; an unknown, null or empty ID does nothing.
            int removeIndex = GetDeviceIndexBase( deviceID ) ;
            if( removeIndex >= 0 ) {
                RemoveAt( removeIndex ) ;
            }
        }
        /// <summary>
        /// Remove paired token from collection by index
        /// </summary>
        public void RemoveDevice( int index ) {
            lock( _collectionLock ) {
                // An out-of-range index is ignored rather than thrown.
                if( index >= 0 && index < Count ) {
                    RemoveAt( index ) ;
                }
            }
        }
        /// <inheritdoc cref="RemoveDeviceBase(string?)"/>
        public void RemoveDeviceByID( string? deviceID ) {
            lock( _collectionLock ) {
                RemoveDeviceBase( deviceID ) ;
            }
        }
        /// <summary>
        /// Clears collection
        /// </summary>
        public void ClearDevices( ) {
            lock( _collectionLock ) {
                Clear( ) ;
            }
        }
        /// <summary>
        /// Creates a copy (shallow copy) of contents of this collection's base
        /// </summary>
        /// <returns>List with copies of elements</returns>
        public List<KnownDevice> SnapshotDevices( ) {
            var snapshot = new List<KnownDevice>( ) ;
            lock( _collectionLock ) {
                // The null check can never apply to this; each element is copied through the
                // KnownDevice copy constructor, so callers can walk the result without holding the
                // lock.
                foreach( var item in this ?? Enumerable.Empty<KnownDevice>() ) {
                    snapshot.Add( new KnownDevice( item ) ) ;
                }
            }
            return snapshot ;
        }
    }
}
