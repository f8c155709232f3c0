/*
 * Shows a dialog listing the third-party components bundled with the application, with a details
 * pane and actions for each. A fixed in-memory list of records is bound to a read-only grid, and
 * the grid's current row drives everything else. Changing the selection refreshes the detail
 * labels and enables or disables the buttons. The buttons open the project URL in the shell, show
 * a modal license-text dialog, or open a notices file beside the executable. The constructor has
 * to build the controls before loading data, because the refresh writes to buttons that only exist
 * after the build.
 */
using System.Diagnostics;

namespace PelsaTor;

public sealed class ThirdPartyLicensesForm : Form
{
    /// <summary>
    /// Bound grid; its current row is the single source of the selected component for every action
    /// in the form.
    /// </summary>
    private readonly DataGridView _components = new();
    /// <summary>
    /// The four detail controls are created up front, then placed and styled by AddDetailRow or
    /// BuildUi, and rewritten on every selection change.
    /// </summary>
    private readonly Label _name = new();
    private readonly Label _license = new();
    private readonly Label _publisher = new();
    private readonly TextBox _description = new();
    /// <summary>
    /// Assigned in BuildUi, not at declaration. They stay null until then, so UpdateDetails must
    /// not run earlier.
    /// </summary>
    private Button _viewLicense = null!;
    private Button _projectSite = null!;
    /// <summary>
    /// Order here is the grid's row order, and the first entry is selected on load. Version is free
    /// text, so entries can hold a word instead of a number and it is shown as-is.
    /// </summary>
    private readonly List<ThirdPartyComponent> _items =
    [
        new(
            "Velopack",
            "1.2.0",
            "MIT",
            "Caelan O'Sullivan / Velopack Ltd.",
            "https://github.com/velopack/velopack",
            "Système de mise à jour et de distribution de l'application.",
            LicenseKind.Mit),

        new(
            "PDFsharp",
            "6.2.4",
            "MIT",
            "empira Software GmbH",
            "https://github.com/empira/PDFsharp",
            "Bibliothèque utilisée pour la création et la manipulation de documents PDF.",
            LicenseKind.Mit),

        new(
            "PDFtoImage",
            "5.3.0",
            "MIT",
            "David Sungaila",
            "https://github.com/sungaila/PDFtoImage",
            "Bibliothèque utilisée pour le rendu de pages PDF en images. Elle s'appuie notamment sur PDFium et SkiaSharp.",
            LicenseKind.Mit),

        new(
            "SkiaSharp",
            "Dépendance",
            "MIT",
            "Microsoft / .NET Foundation",
            "https://github.com/mono/SkiaSharp",
            "Bibliothèque graphique utilisée indirectement par les fonctions de rendu PDF.",
            LicenseKind.Mit),

        new(
            "PDFium",
            "Dépendance",
            "BSD et composants tiers",
            "The PDFium Authors",
            "https://pdfium.googlesource.com/pdfium/",
            "Moteur PDF utilisé indirectement par PDFtoImage. PDFium et certains composants embarqués possèdent leurs propres notices de licence.",
            LicenseKind.Notices),

        new(
            "System.Management / .NET",
            "10.0.0",
            "MIT",
            ".NET Foundation et contributeurs",
            "https://github.com/dotnet/runtime",
            "Composants du runtime .NET utilisés par l'application.",
            LicenseKind.Mit),

        new(
            "SumatraPDF",
            "3.6.1",
            "GPLv3 / AGPLv3 et composants tiers",
            "SumatraPDF contributors",
            "https://www.sumatrapdfreader.org/",
            "Programme externe non modifié utilisé pour l'impression silencieuse de fichiers PDF. Il est distribué séparément avec ses propres conditions et notices.",
            LicenseKind.Notices)
    ];

    public ThirdPartyLicensesForm()
    {
        Text = "Licences de logiciels tiers";
        Icon = AppIcon.Load();
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(930, 650);
        MinimumSize = new Size(820, 560);
        BackColor = ModernUi.Background;

        // BuildUi must come first. LoadComponents triggers UpdateDetails, which sets Enabled on
        // the two buttons BuildUi creates.
        BuildUi();
        LoadComponents();
    }

    private void BuildUi()
    {
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 4,
            ColumnCount = 1,
            Padding = new Padding(18),
            BackColor = ModernUi.Background
        };

        // Fixed 62 px header and 58 px button bar. The rest is split 58/42 between grid and
        // details; for example, 400 px left over gives the grid 232 px and details 168 px.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        Controls.Add(root);

        var header = new Panel { Dock = DockStyle.Fill, BackColor = ModernUi.Background };
        // Top-docked 30 px title and bottom-docked 28 px subtitle share the 62 px header row,
        // leaving a small gap between them.
        header.Controls.Add(new Label
        {
            Text = "Composants et logiciels tiers",
            Dock = DockStyle.Top,
            Height = 30,
            Font = new Font("Segoe UI", 15, FontStyle.Bold),
            ForeColor = ModernUi.Text
        });
        header.Controls.Add(new Label
        {
            Text = "BELTERA D. Utilities utilise les composants ci-dessous. Sélectionnez un élément pour consulter ses informations.",
            Dock = DockStyle.Bottom,
            Height = 28,
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = ModernUi.Muted
        });
        root.Controls.Add(header, 0, 0);

        ConfigureGrid();
        root.Controls.Add(_components, 0, 1);

        var details = new GroupBox
        {
            Text = "Détails",
            Dock = DockStyle.Fill,
            ForeColor = ModernUi.Text,
            Padding = new Padding(12)
        };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 4,
            BackColor = ModernUi.Background
        };
        // Fixed 120 px caption column; values take all remaining width. The first three rows are
        // 30 px each and the last row, the description box, absorbs the leftover height.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        details.Controls.Add(layout);

        // Rows 0–2 hold caption/value pairs and row 3 is the description. Only the component and
        // license values are bold.
        AddDetailRow(layout, "Composant", _name, 0, true);
        AddDetailRow(layout, "Licence", _license, 1, true);
        AddDetailRow(layout, "Éditeur", _publisher, 2, false);

        layout.Controls.Add(new Label
        {
            Text = "Utilisation",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.TopLeft,
            ForeColor = ModernUi.Text,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Padding = new Padding(0, 5, 0, 0)
        }, 0, 3);

        _description.Dock = DockStyle.Fill;
        _description.Multiline = true;
        _description.ReadOnly = true;
        _description.ScrollBars = ScrollBars.Vertical;
        _description.BackColor = ModernUi.SurfaceAlt;
        _description.ForeColor = ModernUi.Text;
        _description.BorderStyle = BorderStyle.FixedSingle;
        _description.Font = new Font("Segoe UI", 9.5f);
        layout.Controls.Add(_description, 1, 3);

        root.Controls.Add(details, 0, 2);

        // With RightToLeft flow, the first control added sits at the far right. So Close ends up
        // rightmost and the notices button leftmost.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 9, 0, 0),
            BackColor = ModernUi.Background
        };

        var close = ModernUi.Action("Fermer", true, 105);
        close.Click += (_, _) => Close();

        _projectSite = ModernUi.Action("Site du projet", false, 125);
        _projectSite.Click += (_, _) => OpenProjectSite();

        _viewLicense = ModernUi.Action("Voir la licence", false, 125);
        _viewLicense.Click += (_, _) => ShowSelectedLicense();

        var noticesFile = ModernUi.Action("Ouvrir THIRD-PARTY-NOTICES.txt", false, 220);
        noticesFile.Click += (_, _) => OpenNoticesFile();

        buttons.Controls.Add(close);
        buttons.Controls.Add(_projectSite);
        buttons.Controls.Add(_viewLicense);
        buttons.Controls.Add(noticesFile);
        root.Controls.Add(buttons, 0, 3);
    }

    private void ConfigureGrid()
    {
        _components.Dock = DockStyle.Fill;
        _components.ReadOnly = true;
        _components.AllowUserToAddRows = false;
        _components.AllowUserToDeleteRows = false;
        _components.MultiSelect = false;
        _components.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _components.AutoGenerateColumns = false;
        _components.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _components.BackgroundColor = ModernUi.SurfaceAlt;
        _components.BorderStyle = BorderStyle.FixedSingle;
        _components.RowHeadersVisible = false;
        // Columns bind through nameof to record properties, so renaming a property keeps the
        // binding in step. Fill weights 42/22/36 sum to 100; an 800 px wide grid gives about
        // 336/176/288 px before borders.
        _components.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(ThirdPartyComponent.Name), HeaderText = "Composant", FillWeight = 42 });
        _components.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(ThirdPartyComponent.Version), HeaderText = "Version", FillWeight = 22 });
        _components.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(ThirdPartyComponent.License), HeaderText = "Licence", FillWeight = 36 });
        // Every selection move, including ones caused by binding or by LoadComponents, goes
        // through UpdateDetails.
        _components.SelectionChanged += (_, _) => UpdateDetails();
    }

    /// <summary>
    /// Adds a bold caption in column 0 and docks the given value label in column 1 of the same row.
    /// The value label is restyled in place rather than replaced, so the form's field keeps
    /// pointing at the visible control.
    /// </summary>
    private static void AddDetailRow(TableLayoutPanel layout, string caption, Label value, int row, bool boldValue)
    {
        layout.Controls.Add(new Label
        {
            Text = caption,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = ModernUi.Text,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
        }, 0, row);

        value.Dock = DockStyle.Fill;
        value.TextAlign = ContentAlignment.MiddleLeft;
        value.ForeColor = ModernUi.Text;
        value.Font = new Font("Segoe UI", 9.5f, boldValue ? FontStyle.Bold : FontStyle.Regular);
        layout.Controls.Add(value, 1, row);
    }

    private void LoadComponents()
    {
        // A plain List does not notify the grid of changes, so later edits to _items would not
        // appear without rebinding.
        _components.DataSource = _items;

        if (_components.Rows.Count > 0)
        {
            _components.Rows[0].Selected = true;
            // Setting CurrentCell moves CurrentRow, which SelectedComponent reads; marking the row
            // Selected only highlights it.
            _components.CurrentCell = _components.Rows[0].Cells[0];
        }

        // Called explicitly so the labels get their placeholder values even when the list is empty
        // and no selection event fires.
        UpdateDetails();
    }

    /// <summary>
    /// Null when the grid has no current row, or when the bound item is not a ThirdPartyComponent.
    /// </summary>
    private ThirdPartyComponent? SelectedComponent => _components.CurrentRow?.DataBoundItem as ThirdPartyComponent;

    private void UpdateDetails()
    {
        var component = SelectedComponent;
        var hasComponent = component is not null;

        _viewLicense.Enabled = hasComponent;
        // The && short-circuits, so component is only dereferenced when it is non-null. A blank
        // ProjectUrl leaves the site button disabled even with a row selected.
        _projectSite.Enabled = hasComponent && !string.IsNullOrWhiteSpace(component!.ProjectUrl);

        // Name and version are joined with a space, for example a "Lib" row at "1.0" shows "Lib
        // 1.0". With no selection, the three labels show a dash and the description is cleared.
        _name.Text = hasComponent ? $"{component!.Name} {component.Version}" : "—";
        _license.Text = hasComponent ? component!.License : "—";
        _publisher.Text = hasComponent ? component!.Publisher : "—";
        _description.Text = hasComponent ? component!.Description : string.Empty;
    }

    private void OpenProjectSite()
    {
        var component = SelectedComponent;
        // Repeats the enabled-state checks, so the method does nothing if it is reached without a
        // usable URL.
        if (component is null || string.IsNullOrWhiteSpace(component.ProjectUrl))
        {
            return;
        }

        try
        {
            // UseShellExecute hands the URL to the shell so the default browser opens it. In .NET
            // Core and later this defaults to false, and a bare URL would fail to start.
            Process.Start(new ProcessStartInfo(component.ProjectUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any launch failure is reported in an error box showing the exception's message
            // instead of propagating.
            MessageBox.Show(
                this,
                ex.Message,
                "Licences de logiciels tiers",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private void OpenNoticesFile()
    {
        // Resolved against the application's base directory, not the current working directory.
        var path = Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");
        // A missing file produces a warning box and an early return; otherwise the shell opens the
        // file with its default handler.
        if (!File.Exists(path))
        {
            MessageBox.Show(
                this,
                "Le fichier THIRD-PARTY-NOTICES.txt est introuvable.",
                "Licences de logiciels tiers",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    private void ShowSelectedLicense()
    {
        var component = SelectedComponent;
        // Nothing happens without a selected row, mirroring the disabled state of the license
        // button.
        if (component is null)
        {
            return;
        }

        // The dialog is modal and owned by this form; using disposes it once ShowDialog returns.
        using var dialog = new ThirdPartyLicenseTextForm(component);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Each record carries one of these two values; this form only passes it along inside the
    /// record and does not branch on it.
    /// </summary>
    internal enum LicenseKind
    {
        Mit,
        Notices
    }

    /// <summary>
    /// Positional record whose property names are referenced by the grid's column bindings.
    /// </summary>
    internal sealed record ThirdPartyComponent(
        string Name,
        string Version,
        string License,
        string Publisher,
        string ProjectUrl,
        string Description,
        LicenseKind Kind);
}
