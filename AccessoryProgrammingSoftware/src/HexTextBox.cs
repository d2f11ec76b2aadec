/*
 * A TextBox that accepts at most eight hex digits. PreviewTextInput filters single keystrokes, and
 * TextChanged checks the whole text, which also catches pastes. Each valid text is parsed and
 * saved in PreText as eight zero-padded uppercase digits. Invalid text is replaced with that saved
 * copy. The space key is swallowed at key-down. Dispose detaches both handlers once, and the
 * finalizer calls it.
 */
using accyUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Input;

namespace Accessory.Programming.Software {
    public class HexTextBox : TextBox, IDisposable {
        private System.Text.StringBuilder PreText = new System.Text.StringBuilder();

        private bool IsDisposed;

        public HexTextBox() {
            this.PreviewTextInput += new TextCompositionEventHandler(this.HexTextBox_PreviewTextInput);
            this.TextChanged += new TextChangedEventHandler(this.HexTextBox_TextChanged);
        }

        private void HexTextBox_TextChanged(object sender, TextChangedEventArgs e) {
            if (this.Text == string.Empty) {
                PreText.Remove(0, PreText.Length);
                return;
            }
            // Eight hex digits fit a uint, so the parse cannot overflow. For example, "1a" parses
            // to 26 and is saved as "0000001A", while the box itself keeps showing "1a".
            if (AccyUtils.IsHex(this.Text) && this.Text.Length <= 8) {
                e.Handled = false;
                PreText.Remove(0, PreText.Length);
                uint v = uint.Parse(this.Text, System.Globalization.NumberStyles.AllowHexSpecifier);
                string s = String.Format("{0:X8}", v);
                PreText.Append(s);
            } else {
                // Text that is not hex, or longer than eight digits (a paste), is put back.
                // Assigning Text raises TextChanged again. The restored text is hex, so that
                // second pass ends. It comes back padded, for example "ff" returns as "000000FF".
                this.Text = PreText.ToString();
                e.Handled = true;
            }
        }

        ~HexTextBox() {
            this.Dispose();
        }

        private void HexTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e) {
            if ((e.Text != null) && (e.Text.Length > 0)) {
                // At eight characters all typing is refused, even over a selection, because the
                // selection exception is checked only in the other branch.
                if (this.Text.Length == 8) {
                    e.Handled = true;
                } else {
                    if (!AccyUtils.IsHex(e.Text)) {
                        e.Handled = true;
                    }

                    // With a selection, even a non-hex character is let through to replace it, and
                    // TextChanged then puts back the saved text if the result is not hex.
                    if (e.Handled && this.SelectionLength > 0) {
                        e.Handled = false;
                    }
                }
            } else {
                e.Handled = true;
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e) {
            base.OnPreviewKeyDown(e);
            if (e.Key == Key.Space) {
                e.Handled = true;
            }
        }

        public void Dispose() {
            if (!IsDisposed) {
                IsDisposed = true;
                // Removing a freshly created delegate works because delegates compare equal by
                // target and method.
                this.TextChanged -= new TextChangedEventHandler(this.HexTextBox_TextChanged);
                this.PreviewTextInput -= new TextCompositionEventHandler(this.HexTextBox_PreviewTextInput);
            }
        }
    }
}
