/*
 * Bindable dashboard items. MetricTile holds one metric's formatted value, sub-text, availability
 * state and heat level. StatusItem holds a named status with a detail and an icon key derived from
 * its state. CoreTempItem holds one ordered entry with a value, sub-text and tip. Every setter
 * raises PropertyChanged only when the stored string actually changes, so a caller can push
 * identical readings on every refresh without causing UI updates, and MetricTile and StatusItem
 * build their ToString text through LanguageManager.Translate.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using SysInfoWpf.Services;

namespace SysInfoWpf
{
    public sealed class MetricTile : INotifyPropertyChanged
    {
        public string Title { get; }
        private string _tip;
        public string Tip { get { return _tip; } private set { if (_tip != value) { _tip = value; Raise("Tip"); } } }
        public string IconKey { get; }

        private string _value = "N/A";
        private string _sub = "";
        /// <summary>
        /// State starts as "NA", so a tile reads as unavailable until Set or SetAuto runs; Set then
        /// stores "" when available and "NA" when not, and SetAuto stores "Auto".
        /// </summary>
        private string _state = "NA";
        private string _level = "";

        public string Value { get { return _value; } private set { if (_value != value) { _value = value; Raise("Value"); } } }
        public string Sub { get { return _sub; } private set { if (_sub != value) { _sub = value; Raise("Sub"); } } }

        public string State { get { return _state; } private set { if (_state != value) { _state = value; Raise("State"); } } }

        public string Level
        {
            get { return _level; }
            // Null is stored as "", so bindings and the change check never see null; unlike the
            // other values, Level can be set from outside the class.
            set { string v = value ?? ""; if (_level != v) { _level = v; Raise("Level"); } }
        }

        public MetricTile(string title, string iconKey, string helpKey = null)
        { Title = title; IconKey = iconKey; HelpKey = helpKey; }

        public override string ToString()
        {
            return LanguageManager.Translate(Title) + ": " + LanguageManager.Translate(Value) + (string.IsNullOrEmpty(Sub) ? "" : " (" + LanguageManager.Translate(Sub) + ")");
        }
        public string HelpKey { get; }
        public bool HasHelp { get { return HelpKey != null; } }

        /// <summary>
        /// Maps a reading to a heat level with fixed thresholds: 95 or more gives "Hot", 85 up to
        /// just below 95 gives "Warm", and anything lower or NaN gives "". For example 90 gives
        /// "Warm" and 96 gives "Hot".
        /// </summary>
        public static string LevelOf(double c)
        {
            if (double.IsNaN(c)) return "";
            if (c >= 95) return "Hot";
            if (c >= 85) return "Warm";
            return "";
        }

        public void Set(string value, string sub, bool available)
        {
            // Tip is cleared so that a tooltip left by an earlier SetAuto does not stay on a tile
            // that now shows a plain value.
            Value = value; Sub = sub ?? ""; State = available ? "" : "NA"; Tip = null;
        }

        public void SetAuto(string value, string sub, string tip)
        {
            Value = value; Sub = sub ?? ""; State = "Auto"; Tip = tip;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string n) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(n)); }
    }

    public sealed class StatusItem : INotifyPropertyChanged
    {
        public string Name { get; }
        private string _icon;
        private string _tip;

        public string Tip { get { return _tip; } private set { if (_tip != value) { _tip = value; Raise("Tip"); } } }

        private string _state = "Info";
        public string State
        {
            get { return _state; }
            // IconKey is raised too, because it is derived from the state whenever no explicit
            // icon is set.
            private set { if (_state != value) { _state = value; Raise("State"); Raise("IconKey"); } }
        }

        private string _detail = "";
        public string Detail { get { return _detail; } private set { if (_detail != value) { _detail = value; Raise("Detail"); } } }

        /// <summary>
        /// An icon passed to SetFull takes precedence; with none, the key follows State: "Ok",
        /// "Warn", "Error" and "NA" map to their own keys, and any other state, including the
        /// initial "Info", maps to "info".
        /// </summary>
        public string IconKey { get { return _icon ?? (_state == "Ok" ? "ok" : _state == "Warn" ? "warn" : _state == "Error" ? "err" : _state == "NA" ? "na" : "info"); } }

        public StatusItem(string name) { Name = name; }
        public override string ToString() { return LanguageManager.Translate(Name) + (string.IsNullOrEmpty(Detail) ? "" : ": " + LanguageManager.Translate(Detail)); }
        /// <summary>
        /// Passing null icon and tip clears any explicit icon, so IconKey falls back to the state
        /// mapping.
        /// </summary>
        public void Set(string state, string detail) { SetFull(state, detail, null, null); }
        public void SetFull(string state, string detail, string icon, string tip)
        {
            // The explicit icon needs its own change check and raise because IconKey has no
            // setter; the State setter only covers the derived case.
            if (_icon != icon) { _icon = icon; Raise("IconKey"); }
            State = state; Detail = detail ?? ""; Tip = tip;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string n) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(n)); }
    }

    public sealed class CoreTempItem : INotifyPropertyChanged
    {
        public string Key { get; }
        public string Name { get; }
        public int Order { get; }

        private string _value = "";
        public string Value { get { return _value; } set { if (_value != value) { _value = value; Raise("Value"); } } }

        private string _tip = "";
        public string Tip { get { return _tip; } set { if (_tip != value) { _tip = value; Raise("Tip"); } } }

        private string _sub = "";
        public string Sub { get { return _sub; } set { if (_sub != value) { _sub = value; Raise("Sub"); } } }

        public CoreTempItem(string key, string name, int order)
        {
            Key = key; Name = name; Order = order;
        }

        /// <summary>
        /// Unlike the other two item types, this text is not passed through
        /// LanguageManager.Translate.
        /// </summary>
        public override string ToString() { return Name + (string.IsNullOrEmpty(Value) ? "" : ": " + Value); }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string n) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(n)); }
    }
}
