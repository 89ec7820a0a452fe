/*
 * Shows a fixed-size modal input box with one caption label, one text box and OK and Cancel
 * buttons. OK returns the raw typed text, which can be empty, and Cancel or closing the box
 * returns null.
 */
namespace eZdravieServer
{
    public static class Prompt
    {
        public static string? ShowDialog(string text, string caption, string defaultValue = "")
        {
            using System.Windows.Forms.Form prompt = new()
            {
                Width = 500,
                Height = 150,
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
                Text = caption,
                StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen
            };
            System.Windows.Forms.Label textLabel = new()
            {
                Left = 50,
                Top = 20,
                Width = 400,
                Text = text
            };
            System.Windows.Forms.TextBox textBox = new()
            {
                Left = 50,
                Top = 50,
                Width = 400,
                Text = defaultValue
            };
            System.Windows.Forms.Button confirmation = new()
            {
                Text = "Potvrdiť",
                Left = 350,
                Width = 100,
                Top = 70,
                DialogResult = System.Windows.Forms.DialogResult.OK
            };
            // The button's DialogResult supplies the OK result, and this handler closes the form
            // explicitly.
            confirmation.Click += (sender, e) => { prompt.Close(); };

            System.Windows.Forms.Button cancel = new()
            {
                Text = "Zrušiť",
                Left = 240,
                Width = 100,
                Top = 70,
                DialogResult = System.Windows.Forms.DialogResult.Cancel
            };

            prompt.Controls.Add(textBox);
            prompt.Controls.Add(confirmation);
            prompt.Controls.Add(cancel);
            prompt.Controls.Add(textLabel);
            // The Enter key triggers confirmation and the Esc key triggers cancel.
            prompt.AcceptButton = confirmation;
            prompt.CancelButton = cancel;

            // The text is returned without trimming, and null is what tells a cancel apart from an
            // empty entry.
            return prompt.ShowDialog() == System.Windows.Forms.DialogResult.OK ? textBox.Text : null;
        }
    }
}
