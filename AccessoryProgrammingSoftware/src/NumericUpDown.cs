using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace Accessory.Programming.Software {
    /// <summary>
    /// The up-down control of HexUpDown with its value shown and typed in decimal.
    /// </summary>
    public class NumericUpDown : HexUpDown {
        public NumericUpDown(decimal minValue, decimal maxValue) : base(minValue, maxValue) {
            textStyle = NumberStyles.Integer;
            Binding binding = new Binding("Value");
            binding.Source = this;
            binding.Mode = BindingMode.OneWay;
            ValueText.SetBinding(TextBox.TextProperty, binding);
        }
    }
}
