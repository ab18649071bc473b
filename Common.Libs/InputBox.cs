/*
 * Shows a small modal dialog with a prompt, a prefilled text box and OK/Cancel buttons, and turns
 * the answer into a string, float, int or float Property value. Every public method goes through
 * ShowDialog, which writes back into its text argument only when OK is pressed. The number
 * overloads format the current value in the invariant culture, then parse the answer in the
 * invariant culture first and the current culture second. On cancel or unreadable text, the
 * caller's value stays as it was.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Common.Libs.MiscFunctions
{
    /// <summary>Small modal dialogs asking for one value.</summary>
    public static class InputBox
    {
        public static DialogResult Show(string title, string prompt, ref string value)
        {
            // The caller's value is replaced only after OK, so cancelling leaves it exactly as
            // passed in.
            string text = value;
            DialogResult result = ShowDialog(title, prompt, ref text);
            if (result == DialogResult.OK)
                value = text;
            return result;
        }

        /// <summary>On OK, text that does not parse as a number keeps the old value.</summary>
        public static DialogResult Show(string title, string prompt, ref float value)
        {
            // Invariant formatting shows 1.5 as "1.5" in every locale, and TryParseFloat tries the
            // invariant culture first, so an unedited answer reads back as the same number.
            string text = value.ToString(CultureInfo.InvariantCulture);
            DialogResult result = ShowDialog(title, prompt, ref text);
            float parsed;
            if (result == DialogResult.OK && TryParseFloat(text, out parsed))
                value = parsed;
            return result;
        }

        /// <summary>On OK, text that does not parse as an integer keeps the old value.</summary>
        public static DialogResult Show(string title, string prompt, ref int value)
        {
            string text = value.ToString(CultureInfo.InvariantCulture);
            DialogResult result = ShowDialog(title, prompt, ref text);
            int parsed;
            // NumberStyles.Integer allows no thousands separators or decimals, so "1,000" or "2.0"
            // fail both tries and leave value unchanged.
            if (result == DialogResult.OK &&
                (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ||
                 int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out parsed)))
                value = parsed;
            return result;
        }

        /// <summary>
        /// Asks for a new value of p, showing the current one, and sets p only when the answer is a
        /// number in one of the allowed sign classes.
        /// </summary>
        public static void GetPropertyFloat(string title, Property<float> p, bool allowNegative, bool allowZero, bool allowPositive)
        {
            string text = p.Val.ToString(CultureInfo.InvariantCulture);
            float v;
            if (ShowDialog(title, p.Name, ref text) != DialogResult.OK || !TryParseFloat(text, out v))
                return;
            // Example: with only allowPositive true, -2 and 0 are dropped and 3 calls p.Set(3);
            // NaN fails all three comparisons, so it is never stored.
            if ((v < 0 && allowNegative) || (v == 0 && allowZero) || (v > 0 && allowPositive))
                p.Set(v);
        }

        private static bool TryParseFloat(string text, out float value)
        {
            // Example: NumberStyles.Float has no thousands separator, so "2,5" fails in the
            // invariant culture; in a locale with a comma decimal separator the second try reads
            // it as 2.5.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                   float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        private static DialogResult ShowDialog(string title, string prompt, ref string text)
        {
            // Disposing the form after the modal loop returns also disposes the controls added to
            // it.
            using (var form = new Form())
            {
                var label = new Label { Text = prompt, AutoSize = true, Location = new Point(9, 10) };
                var textbox = new TextBox { Text = text, Location = new Point(12, 32), Width = 296 };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(152, 64) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(233, 64) };

                form.Text = title;
                form.ClientSize = new Size(320, 98);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.Controls.AddRange(new Control[] { label, textbox, ok, cancel });
                // Enter presses OK and Escape presses Cancel; each button's DialogResult closes
                // the modal form with that result.
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                form.ActiveControl = textbox;
                // Selecting all once the form is shown lets typing replace the prefilled value at
                // once.
                form.Shown += (s, e) => textbox.SelectAll();

                DialogResult result = form.ShowDialog();
                // The text is read here, before the using block disposes the text box.
                if (result == DialogResult.OK)
                    text = textbox.Text;
                return result;
            }
        }
    }
}
