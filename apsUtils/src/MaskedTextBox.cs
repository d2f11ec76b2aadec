/*
 * A TextBox that rejects edits by rolling them back. After each text change the whole text is
 * tested against MaskRegex; text that passes is saved in PreText, and text that fails is replaced
 * by the last saved text. A separate key filter blocks the Space key unless IsAllowSpace is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace apsUtils
{
    public class MaskedTextBox : TextBox, IDisposable
    {
        /// <summary>
        /// 用来限制输入规则
        /// </summary>
        public string MaskRegex
        {
            // Backed by the dependency property registered as "MaskRegex", whose default empty
            // string the text check treats as match-anything.
            get { return (string)GetValue(MaxLengthProperty); }
            set { SetValue(MaxLengthProperty, value); }
        }

        public bool IsAllowSpace
        {
            get { return (bool)GetValue(IsAllowSpaceProperty); }
            set { SetValue(IsAllowSpaceProperty, value); }
        }

        // Using a DependencyProperty as the backing store for MaskRegex.  This enables animation, styling, binding, etc...
        public static DependencyProperty MaxLengthProperty =
            DependencyProperty.Register("MaskRegex", typeof(string), typeof(MaskedTextBox), new PropertyMetadata(String.Empty));

        public static DependencyProperty IsAllowSpaceProperty =
            DependencyProperty.Register("IsAllowSpace", typeof(bool), typeof(MaskedTextBox), new PropertyMetadata(false));
        private bool IsDisposed;

        private StringBuilder PreText = new StringBuilder();

        public MaskedTextBox() : base()
        {
            this.TextChanged += new TextChangedEventHandler(MaskedTextBox_TextChanged);
        }

        private void MaskedTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            Regex mask;
            if (this.MaskRegex != string.Empty)
            {
                // The pattern is compiled on every change, and an invalid pattern throws
                // ArgumentException here. IsMatch succeeds on a match anywhere in the text, so
                // "[0-9]" accepts "a1"; use ^ and $ to test the whole text.
                mask = new Regex(this.MaskRegex);
            }
            else
            {
                mask = new Regex(".*");
            }

            if (mask.IsMatch(this.Text))
            {
                e.Handled = false;
                PreText.Remove(0, PreText.Length);
                PreText.Append(this.Text);
            }
            else
            {
                // Setting Text raises TextChanged again, and the restored text is checked and
                // saved once more.
                this.Text = PreText.ToString();
                e.Handled = true;
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            // Only the Space key press is blocked; spaces that are pasted or set in code are
            // judged by the mask alone.
            if (!IsAllowSpace && e.Key == Key.Space)
            {
                e.Handled = true;
                return;
            }
        }

        public void Dispose()
        {
            if (!IsDisposed)
            {
                IsDisposed = true;

            }
        }
    }
}
