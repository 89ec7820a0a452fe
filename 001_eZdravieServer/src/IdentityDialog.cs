/*
 * Builds a modal WinForms form at runtime to collect four identity values, stacking each label and
 * text box downward by advancing one shared vertical cursor, then sizing the form to fit what was
 * added. Confirming returns a new Identity with trimmed values, while cancelling or closing the
 * form returns null.
 */
using System;

namespace eZdravieServer;

using System.Drawing;
using System.Windows.Forms;
using ValdaTro;

/// <summary>
/// Vstupný dialóg pre chýbajúce údaje v Identity (ZPr, OUPZS, odbornosť) pred spustením diagnostiky.
/// </summary>
public static class IdentityDialog
{
    public static Identity? ShowDialog(Identity? identity, string? idZdravotnehoPracovnika)
    {
        // margin serves as both side and top padding, and top is the running vertical position
        // that addField and the later controls move down.
        int margin = 15;
        int inputWidth = 400;
        int top = margin;
        using Form form = new Form
        {
            Text = eZdravieServer.Resources.Strings.IdentityDialog_Title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new Size(inputWidth + margin * 2, 0)
        };

        // This local function captures form, margin, inputWidth and top, so each call places its
        // label and box below the previous pair and the call order sets the on-screen order.
        TextBox addField(string labelText, string? value, bool required)
        {
            Label lbl = new Label { Left = margin, Top = top, AutoSize = true, Text = labelText };
            form.Controls.Add(lbl);
            top += lbl.PreferredHeight + 2;

            TextBox tb = new TextBox
            {
                Left = margin,
                Top = top,
                Width = inputWidth,
                Text = value ?? ""
            };
            // A required field that arrives null, empty or whitespace is tinted to show what needs
            // filling in, but nothing stops the user from confirming with it still empty.
            if (required && string.IsNullOrWhiteSpace(value))
            {
                tb.BackColor = Color.LemonChiffon;
            }
            form.Controls.Add(tb);
            top += tb.Height + 10;
            return tb;
        }
        
        Helpers.ApplyAppIcon(form);
        
        // ZPr takes the identity value first, then the separate parameter, and falls back to an
        // empty string.
        TextBox tbIdZPr = addField("ID ZPr (jruzLekar):", identity?.IdZPr ?? idZdravotnehoPracovnika ?? "", false);
        TextBox tbIdOUPzs = addField("ID OUPZS (jruzPzs):", identity?.IdOUPzs, true);
        TextBox tbIdSpec = addField("ID Odbornosť (jruzOdbornost):", identity?.IdSpec, true);
        TextBox tbSpec = addField("Odbornosť (názov):", identity?.Spec, false);

        Label hint = new Label
        {
            Left = margin,
            Top = top,
            AutoSize = true,
            Text = "Vyplňte chýbajúce údaje pre pokračovanie diagnostiky.",
            ForeColor = Color.Gray
        };
        form.Controls.Add(hint);
        top += hint.PreferredHeight + 15;

        Button btnOk = new Button
        {
            Text = "Potvrdiť",
            Width = 90,
            Top = top,
            DialogResult = DialogResult.OK
        };
        // Aligns OK with the right edge of the text boxes: 400 + 15 - 90 = 325.
        btnOk.Left = inputWidth + margin - btnOk.Width;
        Button btnCancel = new Button
        {
            Text = "Zrušiť",
            Width = 90,
            Top = top,
            DialogResult = DialogResult.Cancel
        };
        // Cancel sits 10 px left of OK: 325 - 90 - 10 = 215.
        btnCancel.Left = btnOk.Left - btnCancel.Width - 10;

        form.Controls.Add(btnOk);
        form.Controls.Add(btnCancel);
        form.AcceptButton = btnOk;
        form.CancelButton = btnCancel;

        top += btnOk.Height + margin;
        // The final height is top after the buttons plus a bottom margin, so the client area fits
        // the stacked controls exactly.
        form.ClientSize = new Size(inputWidth + margin * 2, top);

        // OK always yields an Identity, even when some fields are empty strings.
        return form.ShowDialog() == DialogResult.OK
            ? new Identity
            {
                IdZPr = tbIdZPr.Text.Trim(),
                IdOUPzs = tbIdOUPzs.Text.Trim(),
                IdSpec = tbIdSpec.Text.Trim(),
                Spec = tbSpec.Text.Trim()
            }
            : null;
    }
}
