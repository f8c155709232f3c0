/*
 * Draws the navigation button icons and colours status and result cells in the data grids. It also
 * drives licence activation, both from a modal dialog and from an activation tab. Each icon is
 * painted by a handler attached to the button's Paint event, using the button's current ForeColor.
 * Three icons come from embedded PNG masks, which are loaded once and cached by file name. A
 * successful activation through either path passes the licence's "printing" and "automations"
 * module flags to the two managers, then refreshes the licensed UI.
 */
using System.Reflection;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PelsaTor;

public sealed partial class MainForm : Form
{
    // =========================================================
    // CONSTRUCTION DES ICÔNES DE NAVIGATION
    // =========================================================

    private static void AddNavIcon(Button button, NavIconKind kind)
    {
        // The handler runs on every repaint and reads ForeColor at that moment, so a colour change
        // shows on the next redraw. Each call adds another handler, so calling this twice for one
        // button draws the icon twice.
        button.Paint += (_, e) =>
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;

            // Round caps on the 1.6-pixel pen soften the ends of the short strokes that make up
            // the vector icons.
            using var pen = new Pen(button.ForeColor, 1.6f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round
            };
            using Brush brush = new SolidBrush(button.ForeColor);

            // Shapes are placed relative to the vertical centre and at fixed x offsets from the
            // left edge. For a button 40 pixels high, cy is 20, so the printer body below spans y
            // 17 to 26.
            float cy = button.ClientSize.Height / 2f;

            // Any kind not listed here draws nothing.
            switch (kind)
            {
                case NavIconKind.Printer:
                    graphics.DrawRectangle(pen, 11, cy - 3, 16, 9);
                    graphics.DrawRectangle(pen, 14, cy - 10, 10, 7);
                    graphics.DrawRectangle(pen, 14, cy + 3, 10, 7);
                    break;

                case NavIconKind.Automation:
                    graphics.DrawLine(pen, 10, cy - 5, 27, cy - 5);
                    graphics.DrawLine(pen, 27, cy - 5, 23, cy - 9);
                    graphics.DrawLine(pen, 27, cy - 5, 23, cy - 1);
                    graphics.DrawLine(pen, 28, cy + 5, 11, cy + 5);
                    graphics.DrawLine(pen, 11, cy + 5, 15, cy + 1);
                    graphics.DrawLine(pen, 11, cy + 5, 15, cy + 9);
                    break;

                case NavIconKind.PdfMerge:
                    graphics.DrawRectangle(pen, 10, cy - 10, 12, 15);
                    graphics.DrawRectangle(pen, 16, cy - 5, 12, 15);
                    graphics.DrawLine(pen, 18, cy + 2, 25, cy + 2);
                    graphics.DrawLine(pen, 25, cy + 2, 22, cy - 1);
                    graphics.DrawLine(pen, 25, cy + 2, 22, cy + 5);
                    break;

                case NavIconKind.ZipCreation:
                    graphics.DrawRectangle(pen, 10, cy - 8, 18, 16);
                    graphics.DrawLine(pen, 17, cy - 8, 17, cy + 8);
                    graphics.DrawRectangle(pen, 18, cy - 6, 4, 4);
                    graphics.DrawRectangle(pen, 18, cy, 4, 4);
                    break;

                case NavIconKind.FolderGeneration:
                    graphics.DrawLine(pen, 10, cy - 6, 17, cy - 6);
                    graphics.DrawLine(pen, 17, cy - 6, 20, cy - 3);
                    graphics.DrawLine(pen, 20, cy - 3, 28, cy - 3);
                    graphics.DrawRectangle(pen, 10, cy - 3, 18, 12);
                    break;

                case NavIconKind.FolderComparison:
                    graphics.DrawRectangle(pen, 9, cy - 8, 8, 11);
                    graphics.DrawRectangle(pen, 21, cy - 3, 8, 11);
                    graphics.DrawLine(pen, 18, cy - 4, 22, cy - 4);
                    graphics.DrawLine(pen, 20, cy + 4, 16, cy + 4);
                    break;

                case NavIconKind.Settings:
                    // The image-based icons are centred at x 19, about the same centre as the
                    // vector icons, which mostly span x 9 to 29.
                    DrawResourceNavIcon(graphics, button, "nav-settings.png", 19, cy);
                    break;

                case NavIconKind.Backup:
                    graphics.DrawRectangle(pen, 11, cy + 2, 16, 7);
                    graphics.DrawLine(pen, 19, cy - 10, 19, cy + 2);
                    graphics.DrawLine(pen, 19, cy + 2, 15, cy - 2);
                    graphics.DrawLine(pen, 19, cy + 2, 23, cy - 2);
                    break;

                case NavIconKind.Update:
                    DrawResourceNavIcon(graphics, button, "nav-update.png", 19, cy);
                    break;

                case NavIconKind.About:
                    DrawResourceNavIcon(graphics, button, "nav-about.png", 19, cy);
                    break;
            }
        };
    }

    private static void DrawResourceNavIcon(Graphics graphics, Button button, string fileName, float cx, float cy)
    {
        // A null mask means the resource could not be found or loaded. The icon is then skipped,
        // and the button still paints its own content.
        Bitmap? mask = GetNavIconMask(fileName);
        if (mask == null)
            return;

        // The mask's colours are ignored; only its alpha is used, so the icon follows the button's
        // text colour like the vector icons. A pixel with alpha 128 becomes ForeColor at alpha
        // 128. Fully transparent pixels keep the new bitmap's initial value.
        using var tinted = new Bitmap(mask.Width, mask.Height);
        for (int y = 0; y < mask.Height; y++)
        {
            for (int x = 0; x < mask.Width; x++)
            {
                Color source = mask.GetPixel(x, y);
                if (source.A == 0)
                    continue;

                tinted.SetPixel(x, y, Color.FromArgb(source.A, button.ForeColor));
            }
        }

        // The mask is scaled to 22 by 22 pixels with high-quality filtering. With cy of 20, it
        // covers x 8 to 30 and y 9 to 31.
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.DrawImage(tinted, cx - 11, cy - 11, 22, 22);
    }

    private static Bitmap? GetNavIconMask(string fileName)
    {
        // Only successful loads are cached, so a missing resource is looked up again on each
        // paint.
        if (NavIconMasks.TryGetValue(fileName, out Bitmap? cached))
            return cached;

        try
        {
            Assembly assembly = typeof(MainForm).Assembly;
            // Matching on a dot followed by the file name matches a whole final segment of the
            // manifest name, ignoring case. If several resources match, the first one wins.
            string? resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(resourceName))
                return null;

            using Stream? stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
                return null;

            using Image source = Image.FromStream(stream);
            // Copying into a new Bitmap frees the image from its stream, which is disposed at the
            // end of this block. The cached mask is owned by the cache and is never disposed here.
            var mask = new Bitmap(source);
            NavIconMasks[fileName] = mask;
            return mask;
        }
        catch (Exception ex)
        {
            // Any load failure is logged and treated like a missing resource.
            AppLogger.Error($"Chargement de l'icône de navigation '{fileName}' impossible : {ex.Message}");
            return null;
        }
    }


    private void AutomationState_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Negative indexes come from header cells, which have no state value to colour.
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
            return;

        if (!string.Equals(_automationRules.Columns[e.ColumnIndex].Name, "État", StringComparison.OrdinalIgnoreCase))
            return;

        // Only the state column of the automation rules grid is styled. The shared helper holds
        // the colour rules.
        ApplyStateCellFormatting(e);
    }

    private static void ApplyStateCellFormatting(DataGridViewCellFormattingEventArgs e)
    {
        // A null value becomes an empty string, which matches none of the cases and keeps the
        // default style.
        string state = e.Value?.ToString() ?? "";

        // The pause check comes first, so a value containing both "En pause" and "Actif" gets the
        // accent colour. A value matching no case keeps the grid's style, and the displayed value
        // is never changed.
        if (state.Contains("En pause", StringComparison.OrdinalIgnoreCase))
        {
            e.CellStyle.ForeColor = ModernUi.Accent;
            e.CellStyle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        }
        else if (state.Contains("Actif", StringComparison.OrdinalIgnoreCase))
        {
            e.CellStyle.ForeColor = ModernUi.Success;
            e.CellStyle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        }
        else if (state.Contains("Désactivée", StringComparison.OrdinalIgnoreCase))
        {
            e.CellStyle.ForeColor = ModernUi.Danger;
            e.CellStyle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        }
    }


    private void Printers_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
            return;

        if (!string.Equals(_printers.Columns[e.ColumnIndex].Name, "État", StringComparison.OrdinalIgnoreCase))
            return;

        // Applies the same colour and bold rules as ApplyStateCellFormatting to the printers
        // grid's state column.
        string state = e.Value?.ToString() ?? "";
        if (state.Contains("En pause", StringComparison.OrdinalIgnoreCase))
        {
            e.CellStyle.ForeColor = ModernUi.Accent;
            e.CellStyle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        }
        else if (state.Contains("Actif", StringComparison.OrdinalIgnoreCase))
        {
            e.CellStyle.ForeColor = ModernUi.Success;
            e.CellStyle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        }
        else if (state.Contains("Désactivée", StringComparison.OrdinalIgnoreCase))
        {
            e.CellStyle.ForeColor = ModernUi.Danger;
            e.CellStyle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        }
    }

    // =========================================================
    // FORMATAGE CELLULES HISTORIQUE
    // =========================================================

    private void HistoryGrid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // The grid is taken from the sender, so this handler can serve several history grids that
        // share the same column names.
        if (sender is not DataGridView grid)
            return;

        if (e.RowIndex < 0 || e.ColumnIndex < 0)
            return;

        string columnName = grid.Columns[e.ColumnIndex].Name;

        // The result column is accepted with or without the accent in its name.
        if (!string.Equals(columnName, "Résultat", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(columnName, "Resultat", StringComparison.OrdinalIgnoreCase))
            return;

        string result = Convert.ToString(e.Value) ?? "";

        // "OK" must match exactly, ignoring case, while "Réussi" may appear anywhere in the text.
        if (result.Equals("OK", StringComparison.OrdinalIgnoreCase)
            || result.Contains("Réussi", StringComparison.OrdinalIgnoreCase))
        {
            // Only the displayed text is replaced; the cell's underlying value stays as it was.
            // Setting FormattingApplied tells the grid that no further conversion of the value is
            // needed.
            e.Value = "✓ Réussi";
            e.CellStyle.ForeColor = ModernUi.Success;
            e.CellStyle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            e.FormattingApplied = true;
        }
        else if (result.Contains("ERREUR", StringComparison.OrdinalIgnoreCase)
                 || result.Contains("Échec", StringComparison.OrdinalIgnoreCase))
        {
            // Any text containing "ERREUR" or "Échec" is shown as a failure, for example "ERREUR:
            // timeout". Other values are displayed unchanged.
            e.Value = "✕ Échec";
            e.CellStyle.ForeColor = ModernUi.Danger;
            e.CellStyle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            e.FormattingApplied = true;
        }
    }

    // =========================================================
    // CHANGEMENT DE LICENCE + DISPONIBILITÉ PAR MODULES
    // =========================================================

    private async Task ChangeLicenseAsync()
    {
        using Form form = new()
        {
            Text = "Changer de licence",
            Icon = AppIcon.Load(),
            Width = 590,
            Height = 245,
            MinimumSize = new Size(590, 245),
            MaximumSize = new Size(590, 245),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = ModernUi.Background,
            ForeColor = ModernUi.Text,
            Font = new Font("Segoe UI", 9.5f),
        };

        // The dialog has a fixed size, since its minimum and maximum sizes are equal, and its
        // controls are placed with absolute coordinates.
        var title = new Label { Text = "Saisir une nouvelle clé de licence", Left = 22, Top = 20, Width = 530, Height = 28, Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = ModernUi.Text };
        var text = new Label { Text = "La licence actuelle restera active tant que la nouvelle clé n'aura pas été validée par le serveur.", Left = 22, Top = 54, Width = 530, Height = 38, ForeColor = ModernUi.Muted };
        // Upper character casing converts typed letters to capitals, so the key is always sent in
        // upper case.
        var key = new TextBox { Left = 22, Top = 101, Width = 530, Height = 31, CharacterCasing = CharacterCasing.Upper, PlaceholderText = "TD-AUTO-XXXX-XXXX-XXXX-XXXX" };
        ModernUi.StyleInput(key);
        var activate = ModernUi.Action("Activer", true, 110);
        activate.SetBounds(442, 151, 110, 34);
        var cancel = ModernUi.Action("Annuler", false, 100);
        cancel.SetBounds(334, 151, 100, 34);
        cancel.Click += (_, _) => form.Close();

        activate.Click += async (_, _) =>
        {
            string value = key.Text.Trim();
            // Surrounding spaces are trimmed first, so input made only of spaces is treated as
            // empty and rejected before any server call.
            if (value == "")
            {
                MessageBox.Show(form, "Saisissez une clé de licence.", "Changer de licence", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Every input is disabled while activation is awaited, so the key cannot be submitted
            // twice and the dialog cannot be cancelled mid-request.
            activate.Enabled = cancel.Enabled = key.Enabled = false;
            try
            {
                LocalLicenseState state = await _licenseService.ActivateAsync(value);
                // Module rights are reapplied right after activation, so each manager's permission
                // matches the newly active licence.
                _manager.SetLicenseAllowed(_licenseService.HasModule("printing"));
                _automationManager.SetLicenseAllowed(_licenseService.HasModule("automations"));
                // The dialog is closed before the UI refresh and the confirmation message. That
                // message is owned by the main form, because the dialog is gone by then.
                form.DialogResult = DialogResult.OK;
                form.Close();
                RefreshLicensedUi(true);
                MessageBox.Show(this, "La nouvelle licence a été activée avec succès.\n\nLicence attribuée à : " + state.ClientName, "Licence activée", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                // On failure the dialog stays open with the server's message. The key is
                // reselected so it can be typed again at once.
                MessageBox.Show(form, exception.Message, "Impossible d'activer la licence", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                activate.Enabled = cancel.Enabled = key.Enabled = true;
                key.Focus();
                key.SelectAll();
            }
        };

        form.Controls.Add(title); form.Controls.Add(text); form.Controls.Add(key); form.Controls.Add(cancel); form.Controls.Add(activate);
        // Enter triggers activation, and Escape goes through the cancel button, which closes the
        // dialog.
        form.AcceptButton = activate; form.CancelButton = cancel;
        form.Shown += (_, _) => key.Focus();
        form.ShowDialog(this);
    }

    private void BuildActivationTab(Control activationTab)
    {
        // Existing controls are cleared first, so the tab can be rebuilt without stacking a second
        // layout on top.
        activationTab.Controls.Clear();
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(8),
            BackColor = ModernUi.Background
        };
        // The title row and the card row have fixed heights, and the last row takes the remaining
        // space for the footer text.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 260));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        activationTab.Controls.Add(root);

        root.Controls.Add(ModernUi.PageTitle("Activation"), 0, 0);

        var card = ModernUi.Card();
        card.Dock = DockStyle.Fill;
        card.Padding = new Padding(24);
        root.Controls.Add(card, 0, 1);

        card.Controls.Add(new Label
        {
            Text = "Activer BELTERA D. Utilities",
            Left = 24,
            Top = 20,
            Width = 600,
            Height = 34,
            ForeColor = ModernUi.Text,
            Font = new Font("Segoe UI", 15f, FontStyle.Bold)
        });

        card.Controls.Add(new Label
        {
            Text = "Une licence valide est nécessaire pour utiliser les modules de l'application.\nLa licence sera associée à ce poste lors de la première activation.",
            Left = 24,
            Top = 62,
            Width = 760,
            Height = 52,
            ForeColor = ModernUi.Muted
        });

        card.Controls.Add(new Label { Text = "Clé de licence", Left = 24, Top = 124, Width = 160, Height = 26, ForeColor = ModernUi.Text, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
        TextBox key = new()
        {
            Left = 24,
            Top = 153,
            Width = 470,
            Height = 31,
            CharacterCasing = CharacterCasing.Upper,
            PlaceholderText = "TD-AUTO-XXXX-XXXX-XXXX-XXXX"
        };
        ModernUi.StyleInput(key);
        card.Controls.Add(key);

        Button activate = ModernUi.Action("Activer la licence", true, 175);
        // The button's own width from ModernUi.Action is kept, and only its position and height
        // are set.
        activate.SetBounds(510, 153, activate.Width, 32);
        card.Controls.Add(activate);

        // The status label reports progress and outcome inline, so this tab shows errors in place
        // rather than in a message box.
        Label status = new() { Left = 24, Top = 198, Width = 800, Height = 32, ForeColor = ModernUi.Muted };
        card.Controls.Add(status);

        activate.Click += async (_, _) =>
        {
            // Inputs are disabled for the duration of the request. They are re-enabled only on
            // failure, so after a success the button stays disabled until the tab is rebuilt.
            activate.Enabled = false;
            key.Enabled = false;
            status.Text = "Activation en cours…";
            status.ForeColor = ModernUi.Muted;

            try
            {
                // The key text is passed unchanged, with no trim or empty check. Any exception
                // from ActivateAsync is shown in the status label.
                LocalLicenseState state = await _licenseService.ActivateAsync(key.Text);
                _manager.SetLicenseAllowed(_licenseService.HasModule("printing"));
                _automationManager.SetLicenseAllowed(_licenseService.HasModule("automations"));

                status.Text = "✓ Licence activée.";
                status.ForeColor = ModernUi.Success;
                // The same module rights as in the dialog are applied first, and then the licensed
                // UI is refreshed with false.
                RefreshLicensedUi(false);
                MessageBox.Show($"Licence activée pour {state.ClientName}.\n\nLes modules autorisés sont maintenant disponibles.", "Activation réussie", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                // The exception message is shown after a cross mark in the danger colour, and the
                // inputs are re-enabled for another try.
                status.Text = "✕ " + exception.Message;
                status.ForeColor = ModernUi.Danger;
                activate.Enabled = true;
                key.Enabled = true;
            }
        };

        // The footer shows the machine name, since this is the machine the licence is tied to on
        // first activation, as stated in the card text above.
        root.Controls.Add(new Label
        {
            Text = $"Poste : {Environment.MachineName}\nLe transfert ou la libération d'une licence ne peut être effectué que par BELTERA Développement.",
            Dock = DockStyle.Fill,
            ForeColor = ModernUi.Muted,
            Padding = new Padding(8, 18, 0, 0)
        }, 0, 2);
    }

}
