using Newtonsoft.Json;
using System;

namespace TalbeRa.Common
{
    public class DataSelectResultHandledEventArgs : EventArgs
    {
        public Exception Error { get; set; }

        public DataSelectResultHandledEventArgs(Exception ex)
        {
            Error = ex;
        }

        public DataSelectResultHandledEventArgs()
            : this(null)
        {
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal class DataSelectResult : IDisposable
    {
        #region Fields

        protected DeviceReference _deviceContext;
        private bool _disposedValue;

        #endregion

        #region Properties

        public Exception Error { get; set; }
        public event EventHandler<DataSelectResultHandledEventArgs> Handled;
        public void DisableHandled()
        {
            this.Handled = null;
        }

        [JsonProperty(Required = Required.Always)]
        public DeviceReference DeviceContext
        {
            get => _deviceContext;
            set
            {
                if (this._deviceContext != null)
                {
                    this._deviceContext.Dispose();
                }
                this._deviceContext = value;
            }
        }
        [JsonProperty]
        public DeviceEntry Entry { get; set; }
        [JsonProperty]
        public string PINCode { get; set; }

        #endregion

        public DataSelectResult()
        {
            this._deviceContext = null;
            this.Entry = null;
            this.PINCode = null;
        }

        public override string ToString()
        {
            return $"{{Device:[{this.DeviceContext?.Value?.Id ?? "none"}], Entry:[{this.Entry?.Id ?? "none"}], IsSignature:[{this.Entry?.IsSignatureCertificate().ToString() ?? "unknown"}] PIN:[{(string.IsNullOrEmpty(this.PINCode) ? "not set" : "set")}]}}";
        }

        public void Clear()
        {
            if (this._deviceContext != null)
            {
                this._deviceContext.Dispose();
                this._deviceContext = null;
            }

            this.Entry = null;
            this.PINCode = string.Empty;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    this.Handled?.Invoke(this, new(Error));
                    this.Handled = null;
                    this.Clear();
                }
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
