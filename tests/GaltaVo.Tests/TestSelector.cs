/*
 * Answers data selection requests without a UI, recording every SelectParameters it receives and
 * every (done, total) progress report. It also keeps the latest cancel callback, so a test can
 * stop a multisign batch part way through. CancelNext and SelectNothing steer what the next Select
 * call does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalbeRa.Common;

namespace GaltaVo.Tests
{
    /// <summary>
    /// Picks where App's dialog would: a page's pre-selection through the pool, as App does, else
    /// the first device and its first entry that the request accepts, with the token's PIN.
    /// </summary>
    internal class TestSelector : IDataSelector
    {
        public bool CancelNext { get; set; }
        public bool SelectNothing { get; set; }
        public List<IDataSelector.SelectParameters> Selections { get; } = new List<IDataSelector.SelectParameters>();
        public List<Tuple<int, int>> Progress { get; } = new List<Tuple<int, int>>();
        public IDataSelector.CancelMultisign CancelMultisign { get; private set; }

        public DataSelectResultFactory DataSelectResultCreator() => () => new DataSelectResult();

        public async Task<DataSelectResult> Select(IDataSelector.SelectParameters args, CancellationToken cancellationToken)
        {
            Selections.Add(args);
            // A pre-selection is resolved before any flag is looked at, so CancelNext and
            // SelectNothing have no effect on it.
            if (args.Selector != null)
                return await args.Source.LoadPreSelected(args.Mode, DataSelectResultCreator(), args.Selector, args.IncludeFilter, cancellationToken);
            if (args.Mode == DataSelectorMode.DefaultDeviceEntryWithPin || SelectNothing)
                return null;
            if (CancelNext)
            {
                // The flag is reset before throwing, so only one Select call is cancelled.
                CancelNext = false;
                throw new OperationCanceledException();
            }
            var result = DataSelectResultCreator()();
            using (var devices = await args.Source.ListDevicesWithEntries(args.IncludeFilter, cancellationToken))
            {
                var device = devices.First();
                // The device is retained before the using block disposes the listing, so the
                // context handed back in the result outlives it.
                device.Key.Retain();
                result.DeviceContext = device.Key;
                result.Entry = args.Mode.DeviceEntryRequired() ? device.Value.First() : null;
            }
            // When the mode needs no PIN, an empty string goes back rather than null.
            result.PINCode = args.Mode.PINCodeRequired() ? TestToken.Pin : string.Empty;
            return result;
        }

        public Task<bool> UpdateMultisignProgress(int done, int total, IDataSelector.CancelMultisign cancelMultisign)
        {
            Progress.Add(Tuple.Create(done, total));
            CancelMultisign = cancelMultisign;
            // Returns false once done reaches total: (1, 2) gives true and (2, 2) gives false.
            return Task.FromResult(done != total);
        }
    }
}
