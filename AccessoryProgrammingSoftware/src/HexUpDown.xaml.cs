/*
 * A spin box that keeps a decimal Value inside Minimum and Maximum. The up and down buttons step
 * by Increment and wrap around at either end. Typed text is read on focus loss using textStyle,
 * which is hex here. Every store to the private hexValue raises PropertyChanged for "Value".
 * HexDoubleValueConverter shows a number as eight hex digits and parses it back.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Accessory.Programming.Software {
    /// <summary>
    /// HexUpDown.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class HexUpDown : UserControl, System.ComponentModel.INotifyPropertyChanged {
        private decimal _Maximum;
        public decimal Maximum {
            get {
                return _Maximum;
            }
            set {
                // This compares with the Minimum that is current at the time. The constructor sets
                // Maximum first, while Minimum is still 0, so min -5 with max -2 gives Maximum 0.
                if (value < this.Minimum) {
                    _Maximum = this.Minimum;
                } else {
                    _Maximum = value;
                }
                if (this.ValueText != null) {
                    // The length is a count of decimal digits: Maximum 255 gives log10 of about
                    // 2.4, so 3. Zero gives 1, and any negative value gives 8.
                    ValueText.MaxLength = GetIntLength(_Maximum);
                }
            }
        }

        public decimal Minimum { get; set; }
        public decimal Increment { get; set; }

        private decimal _hexValue;
        public decimal Value {
            get {
                // The value is clamped again on read, in case the limits changed after it was
                // stored. It is written back, and PropertyChanged raised, only when clamping moved
                // it.
                decimal clamped = clampValue(hexValue);
                if (clamped != this.hexValue) {
                    hexValue = clamped;
                }
                return hexValue;
            }
            set {
                hexValue = clampValue(value);
            }
        }
        private decimal hexValue {
            get {
                return _hexValue;
            }
            set {
                _hexValue = value;
                NotifyPropertyChanged("Value");
            }
        }
        public HexUpDown(decimal minValue, decimal maxValue) {
            InitializeComponent();
            this.Increment = decimal.One;
            // Reversed limits fall back to a range of 0 to 100. After that, a Value of 0 is
            // clamped into the range, so a minimum of 10 starts the control at 10.
            if (minValue > maxValue) {
                this.Maximum = 100;
                this.Minimum = decimal.Zero;
            } else {
                this.Maximum = maxValue;
                this.Minimum = minValue;
            }
            this.Value = decimal.Zero;
        }
        /// <summary>
        /// How typed text is read back: hex here, decimal in NumericUpDown.
        /// </summary>
        protected System.Globalization.NumberStyles textStyle = System.Globalization.NumberStyles.AllowHexSpecifier;

        private void ValueText_LostFocus(object sender, RoutedEventArgs e) {
            uint parsedValue = 0;
            // Empty or unparsable text becomes 0, which clampValue lifts to Minimum. Because text
            // goes through uint, negative values cannot be typed.
            if (!uint.TryParse(ValueText.Text, textStyle, null, out parsedValue)) {
                parsedValue = 0;
            }
            this.Value = clampValue(parsedValue);
        }
        private void DownButton_Click(object sender, RoutedEventArgs e) {
            decimal v = this.Value - this.Increment;
            // Stepping below the bottom wraps to the top: with a range of 0 to 15, 0 minus 1 gives
            // -1, so the Value becomes 15.
            if (v < this.Minimum) {
                v = this.Maximum;
            }
            this.Value = v;
        }

        private void UpButton_Click(object sender, RoutedEventArgs e) {
            decimal v = this.Value + this.Increment;
            // Stepping past the top wraps to the bottom: 15 plus 1 gives 16, so the Value becomes
            // 0.
            if (v > this.Maximum) {
                v = this.Minimum;
            }
            this.Value = v;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string Name) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(Name));
            }
        }
        private int GetIntLength(decimal value) {
            if (value < decimal.Zero) {
                return 8;
            }
            if (value == decimal.Zero) {
                return 1;
            }
            return (int)Math.Log10((double)value) + 1;
        }
        private decimal clampValue(decimal value) {
            decimal result = value;
            if (result > Maximum) result = Maximum;
            if (result < Minimum) result = Minimum;
            return result;
        }
    }


    [ValueConversion(typeof(int), typeof(string))]
    public class HexDoubleValueConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // ToUInt32 throws OverflowException for negative values or values above the uint
            // range. 255 shows as "000000FF".
            return String.Format("{0:X8}", System.Convert.ToUInt32(value));
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // Non-empty text is parsed as hex into a uint. An empty string gives the int 0.
            if (value.ToString().Length > 0) {
                return UInt32.Parse(value.ToString(), System.Globalization.NumberStyles.AllowHexSpecifier);
            } else {
                return 0;
            }
        }
    }
}
