/*
 * Builds the Settings and About tabs of the main window and decides when release notes are shown.
 * BuildSettingsTab clears its tab and rebuilds a scrolling stack of cards above a fixed save bar.
 * It reassigns form fields that other handlers use later, and it routes every button to handlers
 * defined elsewhere in the form. BuildAboutTab loads the logo, cropped by TrimTransparentMargins,
 * and centres its labels and buttons with a local layout function that runs again on each resize.
 * ShowReleaseNotesIfNeeded compares the running version with the one stored in the configuration,
 * then shows the notes and saves that version so they appear once per version.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PelsaTor;

public sealed partial class MainForm
{
    /// <summary>
    /// Clears the tab before rebuilding it, so a repeated call replaces the cards instead of
    /// stacking them. Each call reassigns settingsScroll, themeChoice, licenseCard, licenseStatus,
    /// validateLicense, serverStatus and testServer to the new controls.
    /// </summary>
    private void BuildSettingsTab(Control settingsTab)
    {
        settingsTab.Controls.Clear();
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(0),
            BackColor = ModernUi.Background
        };
        // The first row takes all remaining height for the scrolling content, and the second is a
        // fixed 58-pixel strip, so the save button stays visible while the cards scroll.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        settingsTab.Controls.Add(layout);

        settingsScroll = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = ModernUi.Background
        };
        layout.Controls.Add(settingsScroll, 0, 0);

        // Docked to the top with AutoSize, so its height comes from the fixed row heights
        // (48+98+286+128+142+150 = 852, plus 16 of padding). When that exceeds the visible area,
        // AutoScroll on settingsScroll provides the scrollbar.
        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            ColumnCount = 1,
            RowCount = 6,
            Padding = new Padding(8),
            BackColor = ModernUi.Background
        };
        // The six absolute heights match the title and the five cards, in order. A card's children
        // must fit inside its row: the license card's buttons end at 218 + 36 = 254, within its
        // 286-pixel row.
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 98));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 286));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 128));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 142));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
        settingsScroll.Controls.Add(content);

        content.Controls.Add(ModernUi.PageTitle("Paramètres"), 0, 0);

        Panel themeCard = ModernUi.Card();
        themeCard.Dock = DockStyle.Fill;
        content.Controls.Add(themeCard, 0, 1);
        themeCard.Controls.Add(new Label { Text = "Apparence", Left = 16, Top = 14, Width = 300, Height = 28, ForeColor = ModernUi.Text, Font = new Font("Segoe UI", 11, FontStyle.Bold) });
        themeCard.Controls.Add(new Label { Text = "Thème", Left = 16, Top = 46, Width = 110, Height = 28, ForeColor = ModernUi.Text });
        // DropDownList forbids free text, so the selection is always one of the three ThemeChoice
        // items, whose Value is the stored theme code.
        themeChoice = new ComboBox { Left = 135, Top = 42, Width = 220, Height = 30, DropDownStyle = ComboBoxStyle.DropDownList };
        themeChoice.Items.Add(new ThemeChoice("Selon Windows", "system"));
        themeChoice.Items.Add(new ThemeChoice("Sombre", "dark"));
        themeChoice.Items.Add(new ThemeChoice("Clair", "light"));
        ModernUi.StyleInput(themeChoice);
        themeCard.Controls.Add(themeChoice);
        // Selects the item whose Value equals the configured theme, and a null theme is treated as
        // "system". A stored value matching no item leaves the selection at -1 for the check
        // below.
        for (var index = 0; index < themeChoice.Items.Count; index++)
        {
            if (themeChoice.Items[index] is ThemeChoice choice && choice.Value == (_config.Theme ?? "system"))
            {
                themeChoice.SelectedIndex = index;
                break;
            }
        }

        // Falls back to the first item so the combo never holds an empty selection.
        if (themeChoice.SelectedIndex < 0)
        {
            themeChoice.SelectedIndex = 0;
        }
        themeCard.Controls.Add(new Label { Text = "Le thème choisi sera appliqué au prochain démarrage de l'application.", Left = 375, Top = 46, Width = 460, Height = 30, ForeColor = ModernUi.Muted });

        licenseCard = ModernUi.Card();
        licenseCard.Dock = DockStyle.Fill;
        content.Controls.Add(licenseCard, 0, 2);
        licenseCard.Controls.Add(new Label { Text = "Licence", Left = 16, Top = 12, Width = 300, Height = 26, ForeColor = ModernUi.Text, Font = new Font("Segoe UI", 11, FontStyle.Bold) });
        // The colour reflects validity: the success colour when licensed, and the danger colour
        // otherwise, including when no license state exists.
        licenseStatus = new Label { Text = _licenseService.StatusText, Left = 16, Top = 42, Width = 760, Height = 24, ForeColor = _licenseService.IsLicensed ? ModernUi.Success : ModernUi.Danger, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
        licenseCard.Controls.Add(licenseStatus);
        // The property pattern binds the current state and also requires it to be non-null.
        // Details and buttons are shown only when a state exists and the service reports it
        // licensed; otherwise only the activation hint appears.
        if (_licenseService.Current is { } licenseState && _licenseService.IsLicensed)
        {
            licenseCard.Controls.Add(new Label { Text = string.IsNullOrWhiteSpace(licenseState.ClientEmail) ? "Adresse e-mail : non renseignée" : "Adresse e-mail : " + licenseState.ClientEmail, Left = 16, Top = 68, Width = 900, Height = 22, ForeColor = ModernUi.Text });
            licenseCard.Controls.Add(new Label { Text = "Formule : " + _licenseService.LicenseTermLabel, Left = 16, Top = 92, Width = 430, Height = 22, ForeColor = ModernUi.Text, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) });
            // A null expiry shows "aucune" in the muted colour. A set expiry is converted to local
            // time before formatting.
            licenseCard.Controls.Add(new Label
            {
                Text = "Expiration : " + (licenseState.LicenseExpiresAt?.LocalDateTime.ToString("dd/MM/yyyy HH:mm") ?? "aucune"),
                Left = 470,
                Top = 92,
                Width = 430,
                Height = 22,
                ForeColor = licenseState.LicenseExpiresAt == null ? ModernUi.Muted : ModernUi.Text
            });
            licenseCard.Controls.Add(new Label { Text = "Poste : " + licenseState.DeviceName, Left = 16, Top = 116, Width = 900, Height = 22, ForeColor = ModernUi.Text });
            licenseCard.Controls.Add(new Label { Text = "Mises à jour : " + _licenseService.UpdateRightsText, Left = 16, Top = 140, Width = 900, Height = 22, ForeColor = ModernUi.Text, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) });
            // Each module code passes through ModuleDisplayName, so unknown codes still appear
            // verbatim instead of being dropped.
            licenseCard.Controls.Add(new Label { Text = "Modules : " + string.Join(", ", licenseState.Modules.Select(ModuleDisplayName)), Left = 16, Top = 164, Width = 900, Height = 42, ForeColor = ModernUi.Text });

            validateLicense = ModernUi.Action("Vérifier la licence", false, 185);
            validateLicense.SetBounds(16, 218, validateLicense.Width, 36);
            validateLicense.Click += ValidateLicense;
            licenseCard.Controls.Add(validateLicense);

            var changeLicenseButton = ModernUi.Action("Changer de licence", false, 185);
            changeLicenseButton.SetBounds(210, 218, changeLicenseButton.Width, 36);
            changeLicenseButton.Click += ChangeLicense;
            licenseCard.Controls.Add(changeLicenseButton);

            // An unset LastServerTime (the default DateTimeOffset) shows "non disponible" instead
            // of a formatted year-one date.
            licenseCard.Controls.Add(new Label
            {
                Text = "Dernière validation serveur : " + (licenseState.LastServerTime == default
                    ? "non disponible"
                    : licenseState.LastServerTime.LocalDateTime.ToString("dd/MM/yyyy HH:mm:ss")),
                Left = 420,
                Top = 216,
                Width = 510,
                Height = 20,
                ForeColor = ModernUi.Muted,
                Font = new Font("Segoe UI", 8.7F)
            });

            licenseCard.Controls.Add(new Label
            {
                Text = "Utilisable hors ligne jusqu’au : " + licenseState.ValidUntil.LocalDateTime.ToString("dd/MM/yyyy HH:mm"),
                Left = 420,
                Top = 238,
                Width = 510,
                Height = 20,
                ForeColor = ModernUi.Muted,
                Font = new Font("Segoe UI", 8.7F)
            });

            // The scroll is posted with BeginInvoke, so it runs after this build returns and the
            // layout has placed the card. The flag is then cleared, so later rebuilds in this
            // branch do not scroll again.
            if (_focusLicenseSettingsAfterBuild)
            {
                BeginInvoke(new Action(() =>
                {
                    settingsScroll.ScrollControlIntoView(licenseCard);
                    AppLogger.Info("Ouverture des paramètres depuis la demande de licence.");
                }));
                _focusLicenseSettingsAfterBuild = false;
            }
        }
        else
        {
            licenseCard.Controls.Add(new Label { Text = "Activez une licence valide depuis l'écran Activation pour déverrouiller les modules.", Left = 16, Top = 72, Width = 860, Height = 44, ForeColor = ModernUi.Muted });
        }

        var updateCard = ModernUi.Card();
        updateCard.Dock = DockStyle.Fill;
        content.Controls.Add(updateCard, 0, 3);
        updateCard.Controls.Add(new Label { Text = "Mises à jour (Serveur BELTERA Développement)", Left = 16, Top = 14, Width = 620, Height = 28, ForeColor = ModernUi.Text, Font = new Font("Segoe UI", 11, FontStyle.Bold) });
        serverStatus = new Label { Text = "Connexion au serveur non testée.", Left = 16, Top = 48, Width = 620, Height = 28, ForeColor = ModernUi.Muted };
        updateCard.Controls.Add(serverStatus);
        testServer = ModernUi.Action("Tester la connexion au serveur", false, 250);
        testServer.SetBounds(16, 82, testServer.Width, 36);
        testServer.Click += TestUpdateServer;
        updateCard.Controls.Add(testServer);
        ApplyLicenseStateToControls();

        var backupCard = ModernUi.Card();
        backupCard.Dock = DockStyle.Fill;
        content.Controls.Add(backupCard, 0, 4);
        backupCard.Controls.Add(new Label { Text = "Sauvegarde / Migration", Left = 16, Top = 14, Width = 320, Height = 28, ForeColor = ModernUi.Text, Font = new Font("Segoe UI", 11, FontStyle.Bold) });
        backupCard.Controls.Add(new Label { Text = "Sauvegardez ou restaurez la configuration de BELTERA D. Utilities, ou vérifiez ce PC avant une migration.", Left = 16, Top = 44, Width = 820, Height = 36, ForeColor = ModernUi.Muted });
        var exportButton = ModernUi.Action("Sauvegarder la configuration", false, 255);
        exportButton.SetBounds(16, 88, exportButton.Width, 36);
        exportButton.Click += HandleBackup;
        backupCard.Controls.Add(exportButton);
        var importButton = ModernUi.Action("Restaurer une configuration", false, 250);
        importButton.SetBounds(276, 88, importButton.Width, 36);
        importButton.Click += HandleRestore;
        backupCard.Controls.Add(importButton);
        var migrationButton = ModernUi.Action("Vérifier ce PC", false, 155);
        migrationButton.SetBounds(532, 88, migrationButton.Width, 36);
        migrationButton.Click += HandleMigrationCheck;
        backupCard.Controls.Add(migrationButton);

        var maintenanceCard = ModernUi.Card();
        maintenanceCard.Dock = DockStyle.Fill;
        content.Controls.Add(maintenanceCard, 0, 5);
        maintenanceCard.Controls.Add(new Label { Text = "Historique / Maintenance", Left = 16, Top = 14, Width = 360, Height = 28, ForeColor = ModernUi.Text, Font = new Font("Segoe UI", 11, FontStyle.Bold) });
        maintenanceCard.Controls.Add(new Label { Text = "Supprime les historiques de tous les modules qui en disposent. Les configurations, licences, modèles et réglages sont conservés.", Left = 16, Top = 44, Width = 860, Height = 44, ForeColor = ModernUi.Muted });
        var clearAllHistories = ModernUi.Action("Supprimer tous les historiques", false, 270);
        clearAllHistories.SetBounds(16, 96, clearAllHistories.Width, 36);
        clearAllHistories.Click += ClearAllHistories;
        maintenanceCard.Controls.Add(clearAllHistories);

        // The save button sits in the fixed bottom row of layout, outside the scroll panel, so it
        // stays reachable however far the cards are scrolled.
        var saveButton = ModernUi.Action("Enregistrer les paramètres", primary: true, width: 235);
        saveButton.Click += SaveApplicationParameters;
        var actionsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(0, 8, 0, 0),
            BackColor = ModernUi.Background
        };
        actionsPanel.Controls.Add(saveButton);
        layout.Controls.Add(actionsPanel, 0, 1);
    }

    /// <summary>
    /// Tries the embedded resource first, matched by file-name suffix because manifest names carry
    /// a namespace prefix. It then tries the Assets folder next to the executable. Returns null
    /// when neither exists or when loading throws, logging only the exception message.
    /// </summary>
    private static Image? LoadSidebarLogo()
    {
        try
        {
            var assembly = typeof(MainForm).Assembly;
            var logoResource = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith("BELTERA.Developpement.Horizontal.png", StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(logoResource))
            {
                using var stream = assembly.GetManifestResourceStream(logoResource);
                if (stream != null)
                {
                    // The decoded image is copied into a new Bitmap before the stream and the
                    // decoded image are disposed, because a GDI+ image read from a stream needs
                    // that stream for its lifetime.
                    using var image = Image.FromStream(stream);
                    return TrimTransparentMargins(new Bitmap(image));
                }
            }

            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "BELTERA.Developpement.Horizontal.png");
            if (File.Exists(path))
            {
                // Copying also releases the file lock that Image.FromFile holds until its image is
                // disposed.
                using var image = Image.FromFile(path);
                return TrimTransparentMargins(new Bitmap(image));
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("Chargement du logo latéral impossible : " + ex.Message);
        }

        return null;
    }
    /// <summary>
    /// Lower-cases the code so matching ignores case, and returns any unlisted code unchanged. For
    /// example, "PDF_MERGE" gives "Outils PDF", while "ocr" stays "ocr".
    /// </summary>
    private static string ModuleDisplayName(string code)
    {
        return code.ToLowerInvariant() switch
        {
            "pdf_merge" => "Outils PDF",
            "labels" => "Étiquettes",
            "tickets" => "Tickets",
            "renaming" => "Renommage",
            "zip_creation" => "Création ZIP",
            "folder_generation" => "Génération dossiers",
            "folder_comparison" => "Comparaison dossiers",
            "printing" => "Impressions",
            "automations" => "Automatisations",
            _ => code
        };
    }
    /// <summary>
    /// Crops to the bounding box of pixels whose alpha exceeds 10, and takes ownership of source.
    /// When a cropped copy is returned, source is disposed; otherwise source itself is returned.
    /// Callers must use only the return value afterwards.
    /// </summary>
    private static Bitmap TrimTransparentMargins(Bitmap source)
    {
        // Starting the minimums at the image size and the maximums at -1 means that if no pixel
        // qualifies, max stays below min, and the first check below returns the untouched image.
        var minX = source.Width;
        var minY = source.Height;
        var maxX = -1;
        var maxY = -1;
        for (var y = 0; y < source.Height; y++)
        {
            for (var x = 0; x < source.Width; x++)
            {
                // Alpha of 10 or less out of 255 counts as transparent, so faint edge pixels do
                // not widen the box.
                if (source.GetPixel(x, y).A <= 10)
                {
                    continue;
                }

                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
            }
        }

        if (maxX < minX || maxY < minY)
        {
            return source;
        }

        // FromLTRB treats right and bottom as exclusive, hence the +1: opaque pixels in columns 5
        // to 94 give a width of 95 - 5 = 90.
        var cropBounds = Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1);
        // Cropping is skipped when it would remove at most 2 pixels in each direction. For
        // example, a 200x100 source with a 198x99 box is returned as it is.
        if (cropBounds.Width >= source.Width - 2 && cropBounds.Height >= source.Height - 2)
        {
            return source;
        }

        // A Bitmap created with only a size uses 32-bit ARGB, so the cropped copy keeps the logo's
        // transparency.
        var cropped = new Bitmap(cropBounds.Width, cropBounds.Height);
        using (var graphics = Graphics.FromImage(cropped))
        {
            graphics.DrawImage(source, new Rectangle(0, 0, cropped.Width, cropped.Height), cropBounds, GraphicsUnit.Pixel);
        }

        source.Dispose();
        return cropped;

    }
    private void BuildAboutTab(Control aboutTab)
    {
        aboutTab.Controls.Clear();
        Image? logo = null;
        try
        {
            var assembly = typeof(MainForm).Assembly;
            var logoResource = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith("BELTERA.Developpement.Horizontal.png", StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(logoResource))
            {
                using var stream = assembly.GetManifestResourceStream(logoResource);
                if (stream != null)
                {
                    using var image = Image.FromStream(stream);
                    logo = TrimTransparentMargins(new Bitmap(image));
                }
            }

            // The file on disk is tried only when no embedded logo was loaded. An exception in
            // either attempt ends both, leaves logo null, and the tab is built without a picture.
            if (logo == null)
            {
                var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "BELTERA.Developpement.Horizontal.png");
                if (File.Exists(logoPath))
                {
                    using var image = Image.FromFile(logoPath);
                    logo = TrimTransparentMargins(new Bitmap(image));
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("Chargement du logo À propos impossible : " + ex.Message);
        }

        if (logo != null)
        {
            var logoCard = new PictureBox
            {
                Image = logo,
                SizeMode = PictureBoxSizeMode.Zoom,
                Top = 12,
                Width = 660,
                Height = 235
            };

            // Width is capped at 660, shrinks to the tab width minus 80, and never falls below
            // 360. A 600-pixel tab gives width max(360, 520) = 520 and left (600 - 520) / 2 = 40.
            // A 400-pixel tab gives width 360 and left max(20, 20) = 20.
            void PositionLogo()
            {
                var maxLogoWidth = Math.Max(360, aboutTab.ClientSize.Width - 80);
                logoCard.Width = Math.Min(660, maxLogoWidth);
                logoCard.Left = Math.Max(20, (aboutTab.ClientSize.Width - logoCard.Width) / 2);
            }
            // Runs once now so the logo is placed before any Resize event fires.
            PositionLogo();
            aboutTab.Resize += (_, _) => PositionLogo();
            aboutTab.Controls.Add(logoCard);
        }

        aboutTitle = new Label
        {
            Text = "BELTERA D. Utilities",
            Font = new Font("Segoe UI", 18, FontStyle.Bold),
            ForeColor = ModernUi.Text,
            AutoSize = false,
            Top = 260,
            Height = 44,
            TextAlign = ContentAlignment.MiddleCenter
        };
        // Joins the running version reported by the update service with the release date into a
        // single centred line.
        aboutVersion = new Label
        {
            Text = $"Version {_updates.CurrentVersion} — " +
                $"Publiée le {AppVersionInfo.ReleaseDateDisplay}",
            ForeColor = ModernUi.Accent,
            AutoSize = false,
            Top = 307,
            Height = 32,
            TextAlign = ContentAlignment.MiddleCenter
        };
        aboutCopyright = new Label
        {
            Text = "Copyright © 2026 BELTERA Développement. Tous droits réservés.",
            ForeColor = ModernUi.Muted,
            Top = 540,
            Height = 30,
            TextAlign = ContentAlignment.MiddleCenter
        };

        checkUpdates = ModernUi.Action("Vérifier les mises à jour", primary: true, width: 195);
        checkUpdates.Top = 380;
        checkUpdates.Click += CheckUpdatesClick;

        releaseNotes = ModernUi.Action("Notes de version", width: 165);
        releaseNotes.Top = 380;
        releaseNotes.Click += (_, _) => ShowReleaseNotes(false);

        contactSupport = ModernUi.Action("Contacter le support", primary: true, width: 175);
        contactSupport.Top = 438;
        myRequests = ModernUi.Action("Mes demandes", width: 145);
        myRequests.Top = 438;
        thirdPartyLicenses = ModernUi.Action("Licences de logiciels tiers", width: 205);
        thirdPartyLicenses.Top = 486;
        thirdPartyLicenses.Click += (_, _) =>
        {
            using var dialog = new ThirdPartyLicensesForm();
            dialog.ShowDialog(this);
        };
        contactSupport.Click += ContactSupportClick;
        myRequests.Click += MyRequestsClick;

        // Centres two button rows on the tab's midpoint, with 24 pixels between the buttons. In a
        // 1000-pixel tab, the first row is 195 + 165 + 24 = 384 wide and starts at 500 - 192 =
        // 308, so checkUpdates spans 308 to 503 and releaseNotes starts at 527.
        void PositionAboutControls()
        {
            var centerX = aboutTab.ClientSize.Width / 2;
            var actionSpacing = 24;
            var firstRowWidth = checkUpdates.Width + releaseNotes.Width + actionSpacing;
            var firstLeft = centerX - (firstRowWidth / 2);

            checkUpdates.Left = firstLeft;
            releaseNotes.Left = firstLeft + checkUpdates.Width + actionSpacing;

            var secondRowWidth = contactSupport.Width + myRequests.Width + actionSpacing;
            var secondLeft = centerX - (secondRowWidth / 2);
            contactSupport.Left = secondLeft;
            myRequests.Left = secondLeft + contactSupport.Width + actionSpacing;

            // Clamped to 12 so that in a narrow tab the button stays inside the left edge instead
            // of taking a negative Left.
            thirdPartyLicenses.Left = Math.Max(12, centerX - (thirdPartyLicenses.Width / 2));

            // The labels span the tab width minus 12-pixel margins. Math.Max(1, …) keeps the width
            // positive when the tab is narrower than 24 pixels.
            aboutTitle.SetBounds(12, 260, Math.Max(1, aboutTab.ClientSize.Width - 24), 44);
            aboutVersion.SetBounds(12, 307, Math.Max(1, aboutTab.ClientSize.Width - 24), 32);
            aboutCopyright.SetBounds(12, Math.Max(thirdPartyLicenses.Bottom + 12, aboutTab.ClientSize.Height - 112), Math.Max(1, aboutTab.ClientSize.Width - 24), 30);
        }

        // Called before the Resize handler is attached, so the first layout is correct even if no
        // resize ever occurs.
        PositionAboutControls();

        aboutTab.Resize += (_, _) => PositionAboutControls();
        aboutTab.Controls.Add(aboutTitle);
        aboutTab.Controls.Add(aboutVersion);
        aboutTab.Controls.Add(checkUpdates);
        aboutTab.Controls.Add(releaseNotes);
        aboutTab.Controls.Add(contactSupport);
        aboutTab.Controls.Add(myRequests);
        aboutTab.Controls.Add(thirdPartyLicenses);
        aboutTab.Controls.Add(aboutCopyright);
    }
    /// <summary>
    /// Shows the notes only when the stored version differs from the running one, ignoring case. A
    /// never-stored (null) version also differs, so a first start shows them.
    /// </summary>
    private void ShowReleaseNotesIfNeeded()
    {
        var currentVersion = _updates.CurrentVersion.ToString();
        if (string.Equals(_config.LastReleaseNotesVersion, currentVersion, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        ShowReleaseNotes(markAsRead: true);
    }
    /// <summary>
    /// Shows the notes modally and disposes the dialog before anything is recorded. When markAsRead
    /// is false, as from the About tab button, nothing is stored.
    /// </summary>
    private void ShowReleaseNotes(bool markAsRead)
    {
        var currentVersion = _updates.CurrentVersion.ToString();
        using (var dialog = new ReleaseNotesForm(currentVersion))
        {
            dialog.ShowDialog(this);
        }

        if (!markAsRead)
        {
            return;
        }

        // The version is set in memory before saving. If the save fails, the error is logged and
        // swallowed, so this session treats the notes as read, but a later start that reloads the
        // configuration shows them again.
        _config.LastReleaseNotesVersion = currentVersion;
        try
        {
            _store.Save(_config);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Enregistrement de la version des notes impossible : " + ex.Message);
        }
    }
}
