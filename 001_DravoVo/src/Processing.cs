/*
 * Represents one cancellable operation with a name, a status label and a progress value. It
 * captures the creating thread's synchronization context, and SetProgress and SetLabel post their
 * updates there so change notifications are raised on that context. An owned
 * CancellationTokenSource supplies Token, and Cancel, CancelCommand and Dispose act on it.
 */
using System;
using System.Threading;
using DravoVo.Utils;

namespace DravoVo {
    public class Processing : ObservableObject, IDisposable {
        private SynchronizationContext context;
        private string _Name;
        public string Name {
            get { return this._Name; }
            private set { this._Name = value; }
        }
        private CancellationToken _Token;
        public CancellationToken Token {
            get { return this._Token; }
            private set { this._Token = value; }
        }

        private string _label;
        public string Label {
            get { return this._label; }
        }
        /// <summary>
        /// Callable from worker threads. The equality check runs inside the posted callback against
        /// the latest stored value, so a repeated value raises no notification. Without a captured
        /// context the call does nothing.
        /// </summary>
        public void SetProgress(double value) {
            SynchronizationContext c = this.context;
            if (c == null) return;
            c.Post(d => {
                if (this._progress == value) return;
                this._progress = value;
                this.OnPropertyChanged("Progress");
            }, null);
        }
        public void SetLabel(string value) {

            SynchronizationContext c = this.context;
            if (c == null) return;
            c.Post(d => {
                if (this._label == value) return;
                this._label = value;
                this.OnPropertyChanged("Label");
            }, null);
        }
        private double _progress;
        public double Progress {
            get { return this._progress; }
        }

        /// <summary>
        /// The context is read here, so the creating thread decides where later updates run. The
        /// Label starts from the "GlobalProcessing" dictionary entry.
        /// </summary>
        public Processing(string name) {
            this.context = SynchronizationContext.Current;
            this._label = LanguageDictionary.Default.GetValue("GlobalProcessing");
            this.cancelToken = new CancellationTokenSource();
            this.Name = name;
            this.Token = this.cancelToken.Token;
        }


        private CancellationTokenSource cancelToken;
        private RelayCommand _cancelCommand;

        /// <summary>
        /// Created on first access and then reused.
        /// </summary>
        public RelayCommand CancelCommand => this._cancelCommand ?? (this._cancelCommand = new RelayCommand(this.OnCancel));

        private void OnCancel(Object obj) {
            CancellationTokenSource cToken = this.cancelToken;
            if (cToken == null) return;
            cToken.TryCancel();
        }
        public void Cancel() {
            CancellationTokenSource cToken = this.cancelToken;
            if (cToken == null) return;
            cToken.TryCancel();
        }

        /// <summary>
        /// Unlike DisposeWithoutCancel, this runs TryCancel on the source before disposing it.
        /// </summary>
        public void Dispose() {
            CancellationTokenSource cToken = this.cancelToken;
            if (cToken == null) return;
            cToken.TryCancel();
            cToken.Dispose();
        }
        /// <summary>
        /// Releases the token source without running TryCancel first.
        /// </summary>
        public void DisposeWithoutCancel() {
            CancellationTokenSource cToken = this.cancelToken;
            if (cToken == null) return;
            cToken.Dispose();
        }
    }

}
