/*
 * Shows a dialog that collects a support request, checks it, and sends it through SupportService
 * as a ticket. The ticket is also recorded in SupportTicketStore, and the outcome is reported to
 * the user. The constructor builds the layout and fills in the e-mail from the current license.
 * Choosing a request type switches the log checkbox on or off. The send button runs SendAsync,
 * which validates the input, gathers attachments plus today's log, awaits CreateTicketAsync,
 * stores the ticket locally, shows a confirmation and closes the form with DialogResult.OK. Any
 * failure appears in the status line and a message box, and is written to the log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelsaTor;

public sealed class SupportContactForm : Form
{
    /// <summary>
    /// Pairs the French text shown in a combo box with the code value sent to the service. ToString
    /// returns Label so the combo shows it, and SendAsync casts SelectedItem back to Choice to read
    /// Value.
    /// </summary>
    private sealed class Choice
    {
        public string Label { get; }
        public string Value { get; }
        public Choice(string label, string value) { Label = label; Value = value; }
        public override string ToString() => Label;
    }

    private readonly LicenseService _licenseService;
    private readonly SupportService _supportService;
    private readonly SupportTicketStore _ticketStore;
    private readonly TextBox _email = new();
    private readonly ComboBox _type = new();
    private readonly ComboBox _module = new();
    private readonly TextBox _subject = new();
    private readonly TextBox _message = new();
    private readonly ListBox _attachments = new();
    private readonly CheckBox _includeLogs = new();
    /// <summary>
    /// Assigned in the constructor because ModernUi.Action creates it. SendAsync disables it while
    /// a request is in flight.
    /// </summary>
    private readonly Button _send;
    /// <summary>
    /// Shared status line for progress, success (with ticket number) and error text, each with its
    /// own colour.
    /// </summary>
    private readonly Label _status = new();

    public SupportContactForm(LicenseService licenseService, SupportService supportService, SupportTicketStore ticketStore)
    {
        _licenseService = licenseService;
        _supportService = supportService;
        _ticketStore = ticketStore;
        Text = "Contacter le support";
        Width = 760;
        Height = 720;
        MinimumSize = new System.Drawing.Size(720, 650);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = ModernUi.Background;
        ForeColor = ModernUi.Text;
        Font = new System.Drawing.Font("Segoe UI", 9.5f);
        Icon = AppIcon.Load();

        // Four rows: a 64 px header, the fields taking all remaining height, a 36 px status line
        // and a 48 px button bar.
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(18), BackColor = ModernUi.Background };
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        Controls.Add(shell);

        var header = new Panel { Dock = DockStyle.Fill, BackColor = ModernUi.Background };
        header.Controls.Add(new Label { Text = "Contacter le support", AutoSize = true, Left = 0, Top = 0, ForeColor = ModernUi.Text, Font = new System.Drawing.Font("Segoe UI", 18, System.Drawing.FontStyle.Bold) });
        // ToString(3) keeps three version parts. If the assembly has no version, only the prefix
        // text is shown.
        header.Controls.Add(new Label { Text = "BELTERA D. Utilities — version " + (typeof(SupportContactForm).Assembly.GetName().Version?.ToString(3) ?? ""), AutoSize = true, Left = 2, Top = 37, ForeColor = ModernUi.Muted });
        shell.Controls.Add(header, 0, 0);

        // Labels sit in a fixed 175 px column and inputs in the rest. Rows 0–3 are one-line
        // inputs, row 4 (message) absorbs spare height, row 5 holds attachments, and rows 6–7 hold
        // the log checkbox and the note.
        var fields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 8, BackColor = ModernUi.Background };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 175));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        fields.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 116));
        fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        shell.Controls.Add(fields, 0, 1);

        AddLabel(fields, "Adresse e-mail", 0);
        _email.Dock = DockStyle.Fill;
        _email.Margin = new Padding(0, 5, 0, 5);
        // Prefilled from the current license's client e-mail, or empty when there is no license or
        // no e-mail; the user can still edit it.
        _email.Text = _licenseService.Current?.ClientEmail ?? "";
        ModernUi.StyleInput(_email);
        fields.Controls.Add(_email, 1, 0);

        AddLabel(fields, "Type de demande", 1);
        _type.Dock = DockStyle.Fill;
        _type.Margin = new Padding(0, 5, 0, 5);
        _type.DropDownStyle = ComboBoxStyle.DropDownList;
        _type.Items.Add(new Choice("Signaler un problème", "probleme"));
        _type.Items.Add(new Choice("Suggérer une amélioration", "amelioration"));
        _type.Items.Add(new Choice("Autre demande / Contact", "contact"));
        // Set before the SelectedIndexChanged handler is attached further down, so that handler
        // does not run for this first selection. The log checkbox keeps its enabled, checked
        // default, which suits the default "probleme" type.
        _type.SelectedIndex = 0;
        ModernUi.StyleInput(_type);
        fields.Controls.Add(_type, 1, 1);

        AddLabel(fields, "Module concerné", 2);
        _module.Dock = DockStyle.Fill;
        _module.Margin = new Padding(0, 5, 0, 5);
        _module.DropDownStyle = ComboBoxStyle.DropDownList;
        // The Value codes are what reaches the service as ModuleCode; labels are display only.
        foreach (var item in new[] {
            new Choice("Général", "general"), new Choice("Impressions", "printing"), new Choice("Automatisations", "automations"),
            new Choice("Comparaison dossiers", "folder_comparison"), new Choice("Outils PDF", "pdf_merge"), new Choice("Étiquettes", "labels"),
            new Choice("Renommage", "renaming"), new Choice("Création ZIP", "zip_creation"), new Choice("Génération dossiers", "folder_generation"),
            new Choice("Paramètres", "settings"), new Choice("Licence / Mises à jour", "license_updates") })
        {
            _module.Items.Add(item);
        }
        _module.SelectedIndex = 0;
        ModernUi.StyleInput(_module);
        fields.Controls.Add(_module, 1, 2);

        AddLabel(fields, "Sujet", 3);
        _subject.Dock = DockStyle.Fill;
        _subject.Margin = new Padding(0, 5, 0, 5);
        ModernUi.StyleInput(_subject);
        fields.Controls.Add(_subject, 1, 3);

        AddLabel(fields, "Message", 4);
        _message.Dock = DockStyle.Fill;
        _message.Multiline = true;
        _message.ScrollBars = ScrollBars.Vertical;
        _message.Margin = new Padding(0, 5, 0, 5);
        ModernUi.StyleInput(_message);
        fields.Controls.Add(_message, 1, 4);

        AddLabel(fields, "Pièces jointes", 5);
        var attachmentPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0, 5, 0, 5), BackColor = ModernUi.Background };
        attachmentPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        attachmentPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        _attachments.Dock = DockStyle.Fill;
        _attachments.BackColor = ModernUi.Surface;
        _attachments.ForeColor = ModernUi.Text;
        attachmentPanel.Controls.Add(_attachments, 0, 0);
        var attachmentButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8, 0, 0, 0) };
        var add = ModernUi.Action("Ajouter", false, 125); add.Margin = new Padding(0, 0, 0, 8); add.Click += (_, _) => AddAttachment();
        // Removes only the selected entry; with no selection SelectedIndex is -1 and nothing
        // happens.
        var remove = ModernUi.Action("Retirer", false, 125); remove.Margin = new Padding(0); remove.Click += (_, _) => { if (_attachments.SelectedIndex >= 0) _attachments.Items.RemoveAt(_attachments.SelectedIndex); };
        attachmentButtons.Controls.Add(add); attachmentButtons.Controls.Add(remove);
        attachmentPanel.Controls.Add(attachmentButtons, 1, 0);
        fields.Controls.Add(attachmentPanel, 1, 5);

        _includeLogs.Text = "Joindre automatiquement le journal d'aujourd'hui";
        _includeLogs.Checked = true;
        _includeLogs.Dock = DockStyle.Fill;
        _includeLogs.ForeColor = ModernUi.Text;
        fields.Controls.Add(_includeLogs, 1, 6);
        fields.Controls.Add(new Label { Text = "Les informations techniques transmises automatiquement sont : application, version, licence, client et nom du poste.", Dock = DockStyle.Fill, ForeColor = ModernUi.Muted, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 1, 7);

        _status.Dock = DockStyle.Fill;
        _status.ForeColor = ModernUi.Muted;
        _status.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        shell.Controls.Add(_status, 0, 2);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 5, 0, 0) };
        _send = ModernUi.Action("Envoyer la demande", true, 170);
        // SendAsync catches its own exceptions, so the async event handler does not let them
        // escape.
        _send.Click += async (_, _) => await SendAsync();
        var cancel = ModernUi.Action("Annuler", false, 110);
        cancel.Click += (_, _) => Close();
        actions.Controls.Add(_send);
        actions.Controls.Add(cancel);
        shell.Controls.Add(actions, 0, 3);

        // Enables the log checkbox only for the "probleme" type and unchecks it for any other
        // type. Switching back to "probleme" re-enables the box but leaves it unchecked.
        _type.SelectedIndexChanged += (_, _) =>
        {
            if (_type.SelectedItem is Choice choice)
            {
                _includeLogs.Enabled = string.Equals(choice.Value, "probleme", StringComparison.OrdinalIgnoreCase);
                if (!_includeLogs.Enabled) _includeLogs.Checked = false;
            }
        };
    }

    private static void AddLabel(TableLayoutPanel fields, string text, int row)
        => fields.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, ForeColor = ModernUi.Text, Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new Padding(0, 0, 10, 0) }, 0, row);

    private void AddAttachment()
    {
        // The second filter entry allows any file, so extensions are not enforced here.
        using var dialog = new OpenFileDialog { Title = "Ajouter une pièce jointe", Multiselect = true, Filter = "Fichiers autorisés|*.pdf;*.png;*.jpg;*.jpeg;*.txt;*.log;*.zip|Tous les fichiers|*.*" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        foreach (var file in dialog.FileNames)
        {
            // Paths are compared case-insensitively, so C:\A.pdf and c:\a.pdf count as one. This
            // also drops a repeat path picked again in a later dialog.
            if (!_attachments.Items.Cast<string>().Contains(file, StringComparer.OrdinalIgnoreCase))
                _attachments.Items.Add(file);
        }
    }

    /// <summary>
    /// Validation failures are thrown as InvalidOperationException carrying the user message. They
    /// therefore follow the same catch path as service errors: status line, log entry and warning
    /// box.
    /// </summary>
    private async Task SendAsync()
    {
        try
        {
            var email = _email.Text.Trim();
            var subject = _subject.Text.Trim();
            var message = _message.Text.Trim();
            if (string.IsNullOrWhiteSpace(email)) throw new InvalidOperationException("Saisissez une adresse e-mail.");
            // The MailAddress constructor throws on malformed input. Any such exception is
            // replaced by a single user-facing message.
            try { _ = new MailAddress(email); }
            catch { throw new InvalidOperationException("L'adresse e-mail n'est pas valide."); }
            if (string.IsNullOrWhiteSpace(subject)) throw new InvalidOperationException("Saisissez un sujet.");
            if (string.IsNullOrWhiteSpace(message)) throw new InvalidOperationException("Saisissez votre message.");
            // Both combos use DropDownList with index 0 preselected, so this mainly guards against
            // a cleared selection.
            if (_type.SelectedItem is not Choice typeChoice || _module.SelectedItem is not Choice moduleChoice) throw new InvalidOperationException("Sélectionnez le type de demande et le module.");

            // Listed files that no longer exist on disk are dropped without telling the user.
            var attachments = _attachments.Items.Cast<string>().Where(File.Exists).ToList();
            if (_includeLogs.Checked)
            {
                // Today's log file name is built from the current local date in yyyy-MM-dd form
                // under AppPaths.LogsFolder. It is added only if it exists and the user has not
                // already attached it.
                var log = Path.Combine(AppPaths.LogsFolder, $"app_{DateTime.Now:yyyy-MM-dd}.log");
                if (File.Exists(log) && !attachments.Contains(log, StringComparer.OrdinalIgnoreCase)) attachments.Add(log);
            }

            // Disabled only after validation succeeds, so input errors leave the button usable.
            // The finally block re-enables it.
            _send.Enabled = false;
            _status.Text = "Envoi de la demande…";
            _status.ForeColor = ModernUi.Muted;
            var result = await _supportService.CreateTicketAsync(new SupportTicketRequest
            {
                Email = email,
                Type = typeChoice.Value,
                Subject = subject,
                Message = message,
                ModuleCode = moduleChoice.Value,
                Attachments = attachments
            });
            // The local record stores the type's display label rather than its code, with status
            // "nouveau" and local creation time.
            _ticketStore.Add(new LocalSupportTicket { Number = result.Number, Subject = subject, Type = typeChoice.Label, CreatedAt = DateTime.Now, PortalUrl = result.PortalUrl, Status = "nouveau" });
            _status.Text = "✓ Demande envoyée — " + result.Number;
            _status.ForeColor = ModernUi.Success;

            // The confirmation text notes whether the confirmation e-mail went out. It also lists
            // attachment failures, e.g. two errors become two "- " lines; with none, that part is
            // empty.
            var mailWarning = result.UserNotificationSent ? "\n\nUn e-mail de confirmation vous a été envoyé." : "\n\nLe ticket est créé, mais l'e-mail de confirmation n'a pas pu être envoyé.";
            var attachmentWarning = result.AttachmentErrors.Count == 0 ? "" : "\n\nAttention : certaines pièces jointes n'ont pas été envoyées :\n- " + string.Join("\n- ", result.AttachmentErrors);
            // With a portal URL, the user is asked whether to open tracking, and answering No
            // shows nothing more because the else-if is false. Without a URL, a plain information
            // box says the link comes by e-mail.
            if (!string.IsNullOrWhiteSpace(result.PortalUrl) && MessageBox.Show(this, $"Votre demande a été créée.\n\nTicket : {result.Number}{mailWarning}{attachmentWarning}\n\nVoulez-vous ouvrir le suivi du ticket ?", "Support BELTERA Développement", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                // The ticket exists already, so a browser that cannot be opened is only a warning.
                try { Process.Start(new ProcessStartInfo(result.PortalUrl) { UseShellExecute = true }); }
                catch (Exception ex) { MessageBox.Show(this, "Impossible d'ouvrir le suivi du ticket.\n\n" + ex.Message, "Support BELTERA Développement", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
            else if (string.IsNullOrWhiteSpace(result.PortalUrl))
                MessageBox.Show(this, $"Votre demande a été créée.\n\nTicket : {result.Number}{mailWarning}{attachmentWarning}\n\nLe lien de suivi vous est également transmis par e-mail.", "Support BELTERA Développement", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Reached after any successful creation, even if some attachments failed or the
            // browser could not open.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, while the user sees only its message in the
            // status line and the warning box.
            _status.Text = "✕ " + ex.Message;
            _status.ForeColor = ModernUi.Danger;
            AppLogger.Error($"Support : création ticket impossible : {ex}");
            MessageBox.Show(this, ex.Message, "Contacter le support", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // Close on success can dispose the form, so the button is touched only when the form
            // still exists.
            if (!IsDisposed) _send.Enabled = true;
        }
    }
}
