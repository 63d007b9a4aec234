using System;
using System.ComponentModel;

namespace RenvaLix.NINA.Nightfront.Messaging {

    /// <summary>
    /// Whether a service receives the themed image. One row per service in the Options dialog.
    /// </summary>
    public sealed class NightFrontImageTargetRow : INotifyPropertyChanged {
        private readonly Action<NightFrontImageTargetRow> changed;
        private bool isChosen;

        internal NightFrontImageTargetRow(string key, string name, bool isChosen, Action<NightFrontImageTargetRow> changed) {
            Key = key;
            Name = name;
            this.isChosen = isChosen;
            this.changed = changed;
        }

        /// <summary>A service's stable key – <c>"Pushover"</c>, <c>"Telegram"</c>.</summary>
        public string Key { get; }

        /// <summary>The display label.</summary>
        public string Name { get; }

        public bool IsChosen {
            get { return isChosen; }
            set {
                // An unchanged value raises nothing, so rebinding the same value fires neither the
                // event nor the callback.
                if (isChosen == value) {
                    return;
                }
                isChosen = value;
                // The UI is notified before the owner's callback runs, so the callback sees the
                // new value already shown.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChosen)));
                changed?.Invoke(this);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

}
