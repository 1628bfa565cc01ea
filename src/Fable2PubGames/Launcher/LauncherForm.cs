/*
 * Shows the saved launcher settings in a small window, lets the user edit them and, on Play, saves
 * them and starts the game through GameLauncher.Launch on a worker thread. The controls are kept
 * as fields so that OnPlay can read their current values back into a new LauncherSettings. When
 * save sync is on, the saves path must pass Fable2SaveSync.IsValidSavesRoot before anything is
 * saved or launched. Launch returns two sync summaries, which go into the status label, or a null
 * first summary, which gives a plain exit message.
 */
namespace Fable2PubGames.Launcher;

internal sealed class LauncherForm : Form
{
    private readonly CheckBox windowed = new() { Text = "Windowed", AutoSize = true };
    // Maximum holds any screen size; Minimum stays 0.
    private readonly NumericUpDown width = new() { Maximum = int.MaxValue };
    private readonly NumericUpDown height = new() { Maximum = int.MaxValue };
    private readonly CheckBox detailedLogs = new() { Text = "Detailed logs", AutoSize = true };
    private readonly CheckBox reliableTextRendering = new() { Text = "Reliable text rendering", AutoSize = true };
    private readonly CheckBox syncSaves = new() { Text = "Sync saves", AutoSize = true };
    private readonly TextBox savesPath = new() { Width = 320 };
    private readonly Button play = new() { Text = "Play" };
    private readonly Label status = new() { AutoSize = true };

    public LauncherForm()
    {
        Text = "Launcher";
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // Null keeps the default icon.
        Icon = DdsIconLoader.TryLoadIcon(Path.Combine(AppContext.BaseDirectory, "icon.dds")) ?? Icon;

        // NumericUpDown.Value throws when set below Minimum, so a stored Width or Height must not
        // be negative.
        var settings = LauncherSettingsStore.Load();
        windowed.Checked = settings.Windowed;
        width.Value = settings.Width;
        height.Value = settings.Height;
        detailedLogs.Checked = settings.DetailedLogs;
        reliableTextRendering.Checked = settings.ReliableTextRendering;
        syncSaves.Checked = settings.SyncFable2Saves;
        savesPath.Text = settings.Fable2SavesPath;

        var browse = new Button { Text = "Browse..." };
        browse.Click += OnBrowse;
        play.Click += OnPlay;

        var layout = new FlowLayoutPanel { AutoSize = true, Padding = new Padding(8) };
        // The array order is the on-screen order, and the flow breaks below split it into rows:
        // one row holds the Width label, width, the Height label and height, one holds savesPath
        // and Browse, and the last holds Play and the status label.
        layout.Controls.AddRange(new Control[]
        {
            windowed,
            new Label { Text = "Width", AutoSize = true }, width,
            new Label { Text = "Height", AutoSize = true }, height,
            detailedLogs, reliableTextRendering, syncSaves,
            savesPath, browse,
            play, status
        });
        // Each of these ends a row.
        foreach (var rowEnd in new Control[] { windowed, height, detailedLogs, reliableTextRendering, syncSaves, browse })
            layout.SetFlowBreak(rowEnd, true);

        Controls.Add(layout);
    }

    private void OnBrowse(object? sender, EventArgs e)
    {
        using var dialog = new FolderBrowserDialog { SelectedPath = savesPath.Text };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            savesPath.Text = dialog.SelectedPath;
    }

    /// <summary>
    /// Any exception from Save or from the awaited task is caught below, so none escapes this async
    /// void handler.
    /// </summary>
    private async void OnPlay(object? sender, EventArgs e)
    {
        // The cast from decimal fits, since Maximum is int.MaxValue and DecimalPlaces stays at its
        // default of 0.
        var settings = new LauncherSettings
        {
            Windowed = windowed.Checked,
            Width = (int)width.Value,
            Height = (int)height.Value,
            DetailedLogs = detailedLogs.Checked,
            ReliableTextRendering = reliableTextRendering.Checked,
            SyncFable2Saves = syncSaves.Checked,
            Fable2SavesPath = savesPath.Text
        };

        // The path is checked only when sync is on, and a failing check returns before the
        // settings are saved.
        if (settings.SyncFable2Saves && !Fable2SaveSync.IsValidSavesRoot(settings.Fable2SavesPath))
        {
            MessageBox.Show(this, "Choose the saves folder: each profile folder in it holds a 4D5307F1 folder.", Text);
            return;
        }

        // Play stays disabled until Launch returns or throws, so a second launch can't start
        // meanwhile, and the finally block always turns it back on.
        play.Enabled = false;
        try
        {
            LauncherSettingsStore.Save(settings);
            // Off the UI thread, since Launch waits for the game to exit.
            var (beforeLaunch, afterExit) = await Task.Run(() => GameLauncher.Launch(settings));
            // A null beforeLaunch means no summaries were produced; otherwise afterExit is taken
            // to be set as well.
            status.Text = beforeLaunch is null
                ? "Game exited."
                : $"Before launch: {Describe(beforeLaunch)}\nAfter exit: {Describe(afterExit!)}";
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, Text);
        }
        finally
        {
            play.Enabled = true;
        }
    }

    /// <summary>
    /// The three counts come straight from the result and are shown without pluralising.
    /// </summary>
    private static string Describe(SaveSyncResult result) =>
        $"{result.HeroesFound} heroes found, {result.BridgeFilesUpdated} bridge files updated, {result.BackupsCreated} backups created";
}
