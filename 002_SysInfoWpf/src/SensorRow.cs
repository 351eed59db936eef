/*
 * One row of a sensor table, built from a SensorReading and refreshed in place. The constructor
 * sets the identity fields and a fixed kind label once, and Update rewrites the current, minimum,
 * maximum and average text. Each text setter raises PropertyChanged only when the string changes,
 * so refreshing with identical readings causes no UI update.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SysInfoWpf.Services;

namespace SysInfoWpf
{
    public sealed class SensorRow : INotifyPropertyChanged
    {
        public string Key { get; }
        public string Name { get; }
        public string Hardware { get; }
        public SensorKind Kind { get; }
        public string KindText { get; }

        private string _value, _min, _max, _avg;
        public string Value { get { return _value; } private set { if (_value != value) { _value = value; Raise("Value"); } } }
        public string Min { get { return _min; } private set { if (_min != value) { _min = value; Raise("Min"); } } }
        public string Max { get { return _max; } private set { if (_max != value) { _max = value; Raise("Max"); } } }
        public string Avg { get { return _avg; } private set { if (_avg != value) { _avg = value; Raise("Avg"); } } }

        public SensorRow(SensorReading r)
        {
            Key = r.Key;
            Name = r.Name;
            Hardware = r.Hardware;
            Kind = r.Kind;
            // Any kind not matched by the earlier branches gets the final label.
            KindText =
                r.Kind == SensorKind.Temperature ? "Nhiệt độ" :
                r.Kind == SensorKind.Fan ? "Quạt" :
                r.Kind == SensorKind.Voltage ? "Điện áp" :
                r.Kind == SensorKind.Power ? "Công suất" :
                r.Kind == SensorKind.Clock ? "Xung nhịp" :
                r.Kind == SensorKind.Current ? "Dòng điện" :
                r.Kind == SensorKind.Throughput ? "Thông lượng" :
                r.Kind == SensorKind.Data || r.Kind == SensorKind.SmallData ? "Dữ liệu" :
                r.Kind == SensorKind.Energy ? "Năng lượng" :
                r.Kind == SensorKind.Frequency ? "Tần số" : "Tải";
        }

        /// <summary>
        /// Temperature, fan, voltage, power and clock are formatted here with invariant culture and
        /// a fixed number of decimals; for example, a temperature of 45.678 gives "45.7 °C" and a
        /// fan reading of 1234.6 gives "1235 RPM". Every other kind is passed to
        /// Views.SensorsView.Fmt.
        /// </summary>
        public static string Fmt(SensorKind k, double v)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            switch (k)
            {
                case SensorKind.Temperature: return v.ToString("F1", inv) + " °C";
                case SensorKind.Fan: return v.ToString("F0", inv) + " RPM";
                case SensorKind.Voltage: return v.ToString("F3", inv) + " V";
                case SensorKind.Power: return v.ToString("F1", inv) + " W";
                case SensorKind.Clock: return v.ToString("F0", inv) + " MHz";
                default: return Views.SensorsView.Fmt(k, v);
            }
        }

        public void Update(SensorReading r)
        {
            // A reading that needs admin rights shows the same placeholder in all four columns,
            // and its numbers are not formatted.
            if (r.NeedsAdmin) { Value = Min = Max = Avg = Views.SensorsView.NeedsAdminText; return; }
            Value = Fmt(r.Kind, r.Value);
            Min = Fmt(r.Kind, r.Min);
            Max = Fmt(r.Kind, r.Max);
            Avg = Fmt(r.Kind, r.Avg);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string n) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(n)); }
    }
}
