/*
 * Shows a window listing the support tickets kept in a local history that is encrypted for the
 * current Windows user, and refreshes that history from the server once the window appears. The
 * form first binds rows from SupportTicketStore. SynchronizeAsync then fetches the license's
 * tickets through SupportService, keeps each portal link already known locally, and replaces the
 * whole store before rebinding. RefreshRows is the only place the grid is filled: it rereads the
 * store each time and turns raw status codes into labels. A double-click or the open button
 * launches the selected ticket's portal link through the shell.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTor;

/// <summary>
/// Historique des demandes envoyées depuis cette installation.
/// </summary>
public sealed class SupportTicketsForm : Form
{
    private readonly SupportTicketStore _store;
    private readonly SupportService _supportService;
    private readonly DataGridView _grid = new();
    private readonly Label _info = new();

    public SupportTicketsForm(SupportTicketStore store, SupportService supportService)
    {
        _store = store;
        _supportService = supportService;
        Text = "Mes demandes";
        Width = 980;
        Height = 560;
        MinimumSize = new Size(820, 460);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = ModernUi.Background;
        ForeColor = ModernUi.Text;
        Font = new Font("Segoe UI", 9.5f);
        Icon = AppIcon.Load();

        // There are four rows: title at 48 px, status text at 38 px, the grid taking all remaining
        // height, and buttons at 50 px. Controls are added by row index below, so they must match
        // these styles.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(18),
            BackColor = ModernUi.Background
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        Controls.Add(layout);

        layout.Controls.Add(ModernUi.PageTitle("Mes demandes"), 0, 0);

        _info.Text = "Synchronisation des demandes avec le serveur BELTERA Développement…";
        _info.Dock = DockStyle.Fill;
        _info.ForeColor = ModernUi.Muted;
        _info.TextAlign = ContentAlignment.MiddleLeft;
        layout.Controls.Add(_info, 0, 1);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.AutoGenerateColumns = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        ModernUi.Grid(_grid);
        // AutoGenerateColumns is off, so each DataPropertyName must exactly match a Row property.
        // FillWeight values split the width in proportion: the weights total 140, so Sujet gets 52
        // of 140 parts.
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Ticket",
            DataPropertyName = "Ticket",
            FillWeight = 22
        });
        // The display format applies to Row.Date, which is a DateTime, and does not change the
        // stored value.
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Date",
            DataPropertyName = "Date",
            FillWeight = 22,
            DefaultCellStyle = { Format = "dd/MM/yyyy HH:mm" }
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Type",
            DataPropertyName = "Type",
            FillWeight = 24
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Sujet",
            DataPropertyName = "Sujet",
            FillWeight = 52
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Statut",
            DataPropertyName = "Statut",
            FillWeight = 20
        });
        // RowIndex is -1 for a double-click on the header, which must not open anything.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) OpenSelected(); };
        layout.Controls.Add(_grid, 0, 2);

        // A right-to-left flow puts the first control added at the far right. Fermer therefore
        // sits rightmost, with the open button to its left.
        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 7, 0, 0)
        };

        var close = ModernUi.Action("Fermer", false, 100);
        close.Click += (_, _) => Close();

        var open = ModernUi.Action("Ouvrir le suivi", true, 145);
        open.Click += (_, _) => OpenSelected();

        bottom.Controls.Add(close);
        bottom.Controls.Add(open);
        layout.Controls.Add(bottom, 0, 3);

        // L'affichage local s'ouvre immédiatement, puis le serveur prend la main.
        RefreshRows();
        // Synchronization waits for Shown so the local rows are visible before the network call.
        // The async handler cannot report errors to a caller, so SynchronizeAsync catches every
        // exception itself.
        Shown += async (_, _) => await SynchronizeAsync();
    }

    /// <summary>
    /// Charge les tickets de cette licence depuis le serveur et met à jour
    /// la copie locale comme un cache.
    /// </summary>
    private async Task SynchronizeAsync()
    {
        // The grid is disabled during the call so that clicks cannot act on rows about to be
        // rebound. The finally block re-enables it on every path.
        _grid.Enabled = false;
        _info.Text = "Synchronisation des demandes avec le serveur BELTERA Développement…";
        _info.ForeColor = ModernUi.Muted;

        try
        {
            // ToDictionary throws on duplicate numbers. Add and ReplaceAll both keep numbers
            // unique case-insensitively, and any exception here still falls into the offline
            // branch.
            var localByNumber = _store.ReadAll().ToDictionary(
                x => x.Number,
                StringComparer.OrdinalIgnoreCase);
            var serverTickets = await _supportService.GetTicketsAsync();

            // The server list has no portal link, so each ticket keeps the link already stored for
            // the same number, or an empty string. Type is stored already turned into its display
            // label. Status stays as the raw server code and is labeled only at display time.
            var synchronized = serverTickets.Select(server =>
            {
                localByNumber.TryGetValue(server.Number, out var localMatch);
                return new LocalSupportTicket
                {
                    Number = server.Number,
                    Subject = server.Subject,
                    Type = TypeLabel(server.Type),
                    CreatedAt = server.CreatedAt,
                    PortalUrl = localMatch?.PortalUrl ?? "",
                    Status = server.Status,
                    ModifiedAt = server.ModifiedAt
                };
            }).ToList();

            // Local tickets missing from the server reply are removed from the store here.
            _store.ReplaceAll(synchronized);
            RefreshRows();
            // Picks the wording by count: 0 gives the empty message, 1 the singular one, and for
            // example 3 gives "3 demandes synchronisées avec le serveur."
            _info.Text = synchronized.Count switch
            {
                0 => "Aucune demande enregistrée sur le serveur pour ce poste.",
                1 => "1 demande synchronisée avec le serveur.",
                var n => $"{n} demandes synchronisées avec le serveur."
            };
            _info.ForeColor = ModernUi.Muted;
        }
        catch (Exception ex)
        {
            // Any failure ends up here, including the missing-license exception from
            // GetTicketsAsync. The store is left as it was.
            AppLogger.Error("Synchronisation des demandes de support impossible : " + ex.Message);
            // Les données chiffrées déjà connues restent visibles hors-ligne.
            RefreshRows();
            _info.Text = "Synchronisation impossible — affichage de la dernière copie locale.";
            _info.ForeColor = ModernUi.Danger;
        }
        finally
        {
            _grid.Enabled = true;
        }
    }

    private void RefreshRows()
    {
        // Rebinding DataSource resets the current row, so the selected ticket number is captured
        // first and found again afterward by a case-insensitive match. If that ticket is gone,
        // nothing is reselected.
        var selected = (_grid.CurrentRow?.DataBoundItem as Row)?.Ticket;
        // Orders rows newest first. A blank type shows an em dash.
        _grid.DataSource = _store.ReadAll()
            .OrderByDescending(x => x.CreatedAt)
            .Select(x => new Row
            {
                Ticket = x.Number,
                Date = x.CreatedAt,
                Type = string.IsNullOrWhiteSpace(x.Type) ? "—" : x.Type,
                Sujet = x.Subject,
                Statut = StatusLabel(x.Status),
                PortalUrl = x.PortalUrl
            })
            .ToList();

        if (!string.IsNullOrWhiteSpace(selected))
        {
            foreach (DataGridViewRow gridRow in _grid.Rows)
            {
                if (gridRow.DataBoundItem is Row row &&
                    string.Equals(row.Ticket, selected, StringComparison.OrdinalIgnoreCase))
                {
                    gridRow.Selected = true;
                    // Setting CurrentCell makes CurrentRow, which OpenSelected reads, point at the
                    // restored row. Selected alone only highlights it.
                    _grid.CurrentCell = gridRow.Cells[0];
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Trims and lowercases before matching, so " Probleme " gives "Signaler un problème". Unknown
    /// text is returned untrimmed and blank gives an em dash, so a label stored by a previous sync
    /// passes through unchanged.
    /// </summary>
    private static string TypeLabel(string? value) => (value ?? "").Trim().ToLowerInvariant() switch
    {
        "probleme" => "Signaler un problème",
        "amelioration" => "Suggérer une amélioration",
        "contact" => "Autre demande / Contact",
        _ => string.IsNullOrWhiteSpace(value) ? "—" : value!
    };

    /// <summary>
    /// Works the same way, for example "EN_COURS" gives "En cours". The default code "nouveau" of
    /// LocalSupportTicket shows as "Nouveau".
    /// </summary>
    private static string StatusLabel(string? value) => (value ?? "").Trim().ToLowerInvariant() switch
    {
        "nouveau" => "Nouveau",
        "en_cours" => "En cours",
        "en_attente" => "En attente",
        "resolu" => "Résolu",
        "ferme" => "Fermé",
        _ => string.IsNullOrWhiteSpace(value) ? "—" : value!
    };

    /// <summary>
    /// Acts on CurrentRow. UseShellExecute makes the link open with the system's default handler,
    /// and any launch failure is shown as a warning instead of propagating.
    /// </summary>
    private void OpenSelected()
    {
        var row = _grid.CurrentRow?.DataBoundItem as Row;
        if (row is null) return;
        if (string.IsNullOrWhiteSpace(row.PortalUrl))
        {
            MessageBox.Show(this,
                "Le lien de suivi n'est pas enregistré sur ce poste. Utilisez le lien reçu par e-mail.",
                "Mes demandes", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = row.PortalUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                "Impossible d'ouvrir le suivi.\n\n" + ex.Message,
                "Mes demandes", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Exists only for grid binding; its property names are the columns' DataPropertyName strings.
    /// PortalUrl has no column but travels with the row for OpenSelected.
    /// </summary>
    private sealed class Row
    {
        public string Ticket { get; set; } = "";
        public DateTime Date { get; set; }
        public string Type { get; set; } = "";
        public string Sujet { get; set; } = "";
        public string Statut { get; set; } = "";
        public string PortalUrl { get; set; } = "";
    }
}

/// <summary>
/// Serialized as JSON inside the encrypted store and read back with case-insensitive property
/// names. Status holds the raw code, defaulting to "nouveau". ModifiedAt stays null until the
/// server reports a modification.
/// </summary>
public sealed class LocalSupportTicket
{
    public string Number { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string Subject { get; set; } = "";
    public string Type { get; set; } = "";
    public string PortalUrl { get; set; } = "";
    public string Status { get; set; } = "nouveau";
    public DateTime? ModifiedAt { get; set; }
}

/// <summary>
/// Historique local des demandes, chiffré avec DPAPI pour l'utilisateur courant.
/// </summary>
public sealed class SupportTicketStore
{
    /// <summary>
    /// The same bytes are passed to both Protect and Unprotect. Changing them makes every existing
    /// history file unreadable, which ReadAll reports as an empty list.
    /// </summary>
    private static readonly byte[] Entropy =
        System.Text.Encoding.UTF8.GetBytes("BELTERA-D-Automatisations-SupportTickets-v1");

    private readonly string _path;
    /// <summary>
    /// Guards each read and each read-modify-write of the file. Monitor locks are reentrant, so Add
    /// can call ReadAll while holding it.
    /// </summary>
    private readonly object _sync = new();

    public SupportTicketStore(string path) => _path = path;

    public List<LocalSupportTicket> ReadAll()
    {
        lock (_sync)
        {
            // A missing file gives an empty list. Any failure also gives a logged empty list: bad
            // Base64, data protected for another user or entropy, or malformed JSON. Callers
            // therefore cannot tell an empty history from an unreadable one.
            if (!File.Exists(_path)) return [];
            try
            {
                var encrypted = Convert.FromBase64String(File.ReadAllText(_path).Trim());
                var plain = System.Security.Cryptography.ProtectedData.Unprotect(
                    encrypted, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                var json = System.Text.Encoding.UTF8.GetString(plain);
                return System.Text.Json.JsonSerializer.Deserialize<List<LocalSupportTicket>>(json,
                           new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                       ?? [];
            }
            catch (Exception ex)
            {
                AppLogger.Error("Lecture de l'historique support impossible : " + ex.Message);
                return [];
            }
        }
    }

    /// <summary>
    /// Replaces any entry with the same number, compared case-insensitively, instead of adding a
    /// duplicate. After a failed read, ReadAll is empty, so the rewrite keeps only this ticket.
    /// </summary>
    public void Add(LocalSupportTicket ticket)
    {
        lock (_sync)
        {
            var items = ReadAll()
                .Where(x => !string.Equals(x.Number, ticket.Number, StringComparison.OrdinalIgnoreCase))
                .ToList();
            items.Add(ticket);
            WriteAllUnsafe(items);
        }
    }

    /// <summary>
    /// Remplace tout l'historique local par les informations reçues du serveur.
    /// </summary>
    public void ReplaceAll(IEnumerable<LocalSupportTicket> tickets)
    {
        // Blank numbers are discarded. Among duplicates the first occurrence in the input wins, so
        // for AB-1 followed by ab-1 only AB-1 is kept.
        lock (_sync)
        {
            // Un numéro de ticket ne doit jamais apparaître deux fois dans l'historique local.
            var unique = tickets
                .Where(x => !string.IsNullOrWhiteSpace(x.Number))
                .GroupBy(x => x.Number, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
            WriteAllUnsafe(unique);
        }
    }

    /// <summary>
    /// Takes no lock itself, so callers must already hold _sync. It creates the folder, writes
    /// newest first, encrypts for the current Windows user and overwrites the file with Base64
    /// text.
    /// </summary>
    private void WriteAllUnsafe(IEnumerable<LocalSupportTicket> tickets)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var json = System.Text.Json.JsonSerializer.Serialize(tickets
            .OrderByDescending(x => x.CreatedAt)
            .ToList());
        var encrypted = System.Security.Cryptography.ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(json),
            Entropy,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        File.WriteAllText(_path, Convert.ToBase64String(encrypted));
    }
}
