/*
 * Selection modes plus the selector contract. A caller fills SelectParameters with a mode,
 * optional filter and device pool, awaits Select for a DataSelectResult, and may report multisign
 * progress along with a cancel callback.
 */
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalbeRa.Common
{
    enum DataSelectorMode
    {
		Ignore = 0,

        Device = 1,
        DeviceWithPin = 2,

		DeviceEntry = 3,
		DeviceSignatureEntry = 4,
		DeviceAuthenticationEntry = 5,

		DeviceEntryWithPin = 6,
		DeviceSignatureEntryWithPin = 7,
		DeviceAuthenticationEntryWithPin = 8,
		DefaultDeviceEntryWithPin = 9,
	}
	interface IDataSelector
    {
        DataSelectResultFactory DataSelectResultCreator();
        Task<DataSelectResult> Select(SelectParameters args, CancellationToken cancellationToken);
        Task<bool> UpdateMultisignProgress(int done, int total, CancelMultisign cancelMultisign);
        public class SelectParameters
        {
			/// <summary>
			/// Unless set otherwise, the mode asks for a device entry with a PIN.
			/// </summary>
			public DataSelectorMode Mode { get; set; } = DataSelectorMode.DeviceEntryWithPin;

			public Device.IncludeDeviceEntryDelegate IncludeFilterExtra { get; set; }

			/// <summary>
			/// The lambda captures this, so Mode and IncludeFilterExtra are read at each call, not
			/// when the property is fetched. The mode filter runs first, and the extra filter runs
			/// only if the mode filter passed. With neither set, every entry is included.
			/// </summary>
			public Device.IncludeDeviceEntryDelegate IncludeFilter => (DeviceEntry item) =>
			{
				bool ret = true;

				var mfilter = Mode.GetDeviceEntryFilter();
				if (mfilter is not null)
					ret = mfilter(item);

				if (ret && IncludeFilterExtra is not null)
					ret = IncludeFilterExtra(item);

				return ret;
			};

			public DataPreSelectedInfo Selector { get; set; }
            public DevicePool Source { get; set; }
            public int MultisignDocumentsCount { get; set; }
        }
        public delegate void CancelMultisign();
    }
}
