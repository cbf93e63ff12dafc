/*
 * Keeps the window's controls and the shared AppSettings in step with each other. Slider, preset,
 * look and share-code edits write into the selected profile's ColorSettings, which is saved
 * through SettingsStore; ApplyNow then asks Tuner to apply or restore and refreshes every status
 * display. Focus changes, licence changes, the one-second clock and the tray all funnel into that
 * same ApplyNow. The _loading flag is raised whenever code fills controls itself, so their change
 * handlers don't write the values straight back. Closing only hides the window, and Quit tears
 * everything down before the explicit shutdown that App's ShutdownMode requires.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ColorTuner.Core;
using ColorTuner.Licensing;
using ColorTuner.Native;

namespace ColorTuner;

// The main window, and the parts that live as long as it does: tray, hotkeys, focus watcher and
// the licence clocks. What is applied is decided by Tuner; this only shows and edits it.
public partial class MainWindow : Window
{
    /// <summary>
    /// Registration ids for HotkeyManager. OnHotkeyKey re-registers under the same id, which
    /// replaces that slot's key combination instead of adding a second one.
    /// </summary>
    const int ToggleHotkey = 1, NextLookHotkey = 2;

    /// <summary>
    /// One row per slider; BuildSliders adds them in this order and _sliders index i always pairs
    /// with Fields[i]. The ranges match ShareCode's Radix counts, e.g. Temperature 4000..9000 in
    /// steps of 100 gives 51 values and Saturation 0..300 gives 301.
    /// </summary>
    static readonly (string Name, int Min, int Max, int Step, string Unit, Func<ColorSettings, int> Get, Action<ColorSettings, int> Set)[] Fields =
    {
        ("Vibrance",    0,    100,  1,   "%",  s => s.Vibrance,    (s, v) => s.Vibrance = v),
        ("Saturation",  0,    300,  1,   "%",  s => s.Saturation,  (s, v) => s.Saturation = v),
        ("Brightness",  -50,  50,   1,   "",   s => s.Brightness,  (s, v) => s.Brightness = v),
        ("Contrast",    -50,  50,   1,   "",   s => s.Contrast,    (s, v) => s.Contrast = v),
        ("Gamma",       50,   200,  1,   "",   s => s.Gamma,       (s, v) => s.Gamma = v),
        ("Temperature", 4000, 9000, 100, " K", s => s.Temperature, (s, v) => s.Temperature = v),
        ("Shadow boost",0,    100,  1,   "",   s => s.Shadows,     (s, v) => s.Shadows = v),
    };

    readonly Tuner _tuner;
    /// <summary>
    /// The same object as _tuner.Settings, so saving _s saves exactly what Tuner reads.
    /// </summary>
    readonly AppSettings _s;
    readonly LicenseClient _license;
    readonly TrayIcon _tray;
    readonly HotkeyManager _hotkeys;
    readonly ForegroundWatcher _watcher;
    readonly DispatcherTimer _clock, _refresh;
    /// <summary>
    /// Filled by BuildSliders in Fields order; ShowSelected relies on that index pairing.
    /// </summary>
    readonly List<(Slider Slider, TextBlock Value)> _sliders = new List<(Slider, TextBlock)>();
    /// <summary>
    /// Null until a sample loads; it stays null when the live preview is off or no sample was
    /// found.
    /// </summary>
    PreviewRenderer _preview;
    /// <summary>
    /// _previewTried limits sample loading to one attempt, successful or not. _trialRunning holds
    /// the previous clock tick's trial state so OnClock can spot the moment the free hour ends.
    /// </summary>
    bool _previewTried, _showOriginal, _loading, _quitting, _trialRunning;

    public MainWindow(Tuner tuner)
    {
        // Must run first: every named control used below is created here.
        InitializeComponent();
        _tuner = tuner;
        _s = tuner.Settings;
        _license = tuner.License;

        VersionRun.Text = "  " + AppConfig.Version;
        // ShowSelected indexes _sliders, so the sliders have to exist before any profile is shown.
        BuildSliders();
        // The lists are bound directly to the live settings lists; after edits, ProfileChanged and
        // ShowLooks call Items.Refresh to redraw them.
        ProfileList.ItemsSource = _s.Profiles;
        GamePicker.ItemsSource = KnownGame.All;
        PresetList.ItemsSource = Preset.All;
        MyLooksList.ItemsSource = _s.MyLooks;
        EngineBox.ItemsSource = Enum.GetValues(typeof(EngineMode));
        ShowSettings();
        ProfileList.SelectedItem = _s.Desktop;
        ShowLooks();

        // The preview needs IsLoaded and a measured SliderPanel width, so its first attempt waits
        // for Loaded.
        Loaded += (o, e) => ShowPreview();
        WhatsNew.Attach(this, Root, "ColorTuner", "colortuner", AppConfig.Version, AppConfig.ReleaseNotes);

        // The handle exists from the start, shown or not, because the hotkeys are bound to it.
        IntPtr hwnd = new WindowInteropHelper(this).EnsureHandle();
        NoSystemMenu.Apply(hwnd);
        // With acrylic, a brush at alpha 0x99 (153 of 255, about 60%) lets the blur show through,
        // and the HWND's own background is cleared to transparent so it doesn't cover the blur.
        if (Dwm.TryEnableAcrylic(hwnd))
        {
            Background = new SolidColorBrush(Color.FromArgb(0x99, 0x18, 0x14, 0x28));
            HwndSource.FromHwnd(hwnd).CompositionTarget.BackgroundColor = Colors.Transparent;
        }
        else Background = new SolidColorBrush(Color.FromRgb(0x18, 0x14, 0x28));

        // The hotkeys belong to this HWND, which is why OnClosing hides the window instead of
        // destroying it.
        _hotkeys = new HotkeyManager(hwnd);
        // A combination that can't be registered is only logged; the program runs on without that
        // hotkey.
        if (!_hotkeys.Register(ToggleHotkey, _s.HotkeyToggle, ToggleBoost)) Log.Info("Hotkey not registered: " + _s.HotkeyToggle);
        if (!_hotkeys.Register(NextLookHotkey, _s.HotkeyNextPreset, NextLook)) Log.Info("Hotkey not registered: " + _s.HotkeyNextPreset);

        _tray = new TrayIcon();
        _tray.OpenRequested += ShowFromTray;
        _tray.ToggleBoostRequested += ToggleBoost;
        _tray.QuitRequested += Quit;

        _watcher = new ForegroundWatcher();
        // Seeded before any Changed event, so the first ApplyNow already picks the profile of the
        // focused process.
        _tuner.Foreground = _watcher.CurrentProcess;
        // Each focus change can change Tuner.Active, so it is re-applied at once.
        _watcher.Changed += name => { _tuner.Foreground = name; ApplyNow(); };

        // BeginInvoke queues the handler on the window's dispatcher, so it touches controls on the
        // UI thread whichever thread raised Changed.
        _license.Changed += () => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_license.IsValid && _license.LastLockMessage != null) LicenseMessage.Text = _license.LastLockMessage;
            ApplyNow();
        }));
        // Seeded from the current state: a free hour already over at start never counts as ending,
        // so no trial-ended notice appears.
        _trialRunning = _license.IsTrial && _license.IsValid;
        // Drives the countdown text and detects the end of the free hour.
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += (o, e) => OnClock();
        _clock.Start();
        // The licence is rechecked every six hours, plus once right away.
        _refresh = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        _refresh.Tick += (o, e) => RefreshLicense();
        _refresh.Start();
        RefreshLicense();

        // First apply, after every source of change is wired, so status and tray are correct from
        // the start.
        ApplyNow();
    }

    /// <summary>
    /// Falls back to Desktop while the list has no selection.
    /// </summary>
    Profile Selected => ProfileList.SelectedItem as Profile ?? _s.Desktop;

    // ------------------------------ what is applied ------------------------------

    void ApplyNow()
    {
        // Tuner.Apply chooses between boost and restore; everything after it only reports the
        // outcome.
        _tuner.Apply();
        StatusText.Text = "Now: " + _tuner.Status;
        _tray.SetStatus(_tuner.Status, _s.BoostEnabled);
        EngineText.Text = $"{_tuner.Engine.BackendLabel} · {_tuner.Engine.GpuName} · {_tuner.Engine.DisplayCount} display(s)";
        // These flags come from the apply just made, so the warning reflects the latest attempt.
        string warning = _tuner.Engine.GammaBlocked ? "Windows or the driver blocked brightness, contrast and gamma. " : "";
        if (!_tuner.Engine.LastFilterOk) warning += "Windows refused the colour filter, so saturation can't change.";
        EngineWarning.Text = warning;
        EngineWarning.Visibility = warning.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowLicense();
    }

    void ToggleBoost()
    {
        // Saved before applying, so the on/off state survives a restart.
        _s.BoostEnabled = !_s.BoostEnabled;
        SettingsStore.Save(_s);
        ApplyNow();
    }

    void NextLook()
    {
        // Tuner.NextLook changes the active profile, not necessarily the selected one;
        // ShowSelected below refreshes the sliders in case they are the same profile.
        string name = _tuner.NextLook();
        SettingsStore.Save(_s);
        ApplyNow();
        ShowSelected();
        // Replaces the text ApplyNow just set, adding the name of the look switched to.
        StatusText.Text = "Now: " + _tuner.Status + " · " + name;
    }

    // ---------------------------------- licence ----------------------------------

    async void RefreshLicense()
    {
        // An exception escaping an async void method would surface on the dispatcher, so refresh
        // failures are caught and logged here.
        try { await _license.RefreshAsync(); }
        catch (Exception ex) { Log.Error("License refresh failed", ex); }
        // Runs whether or not the refresh succeeded.
        ShowLicense();
    }

    void OnClock()
    {
        // A free hour that ends while the program runs puts the colours back at once.
        bool running = _license.IsTrial && _license.IsValid;
        // Example: at one tick the trial is valid (_trialRunning true); by the next it has
        // expired, so running is false, ApplyNow restores the colours because Boosting is now
        // false, and the notice shows. _trialRunning then becomes false, so the notice isn't
        // repeated.
        if (_trialRunning && !running)
        {
            ApplyNow();
            _tray.ShowTrialEnded(FreeHour.Percent);
        }
        _trialRunning = running;
        ShowLicense();
    }

    void ShowLicense()
    {
        var c = _license.Current;
        bool valid = _license.IsValid;
        NoLicensePanel.Visibility = valid ? Visibility.Collapsed : Visibility.Visible;
        LicensedPanel.Visibility = valid ? Visibility.Visible : Visibility.Collapsed;
        if (valid)
        {
            // A trial shows its countdown; a paid licence shows its plan.
            LicenseTitle.Text = _license.IsTrial ? "Free hour: " + FreeHour.Left(_license.SecondsLeft) + " left" : "ColorTuner " + c.Plan;
            KeyText.Text = _license.IsTrial ? "" : "Key " + c.MaskedKey;
            // A renewal date wins over the end date when one is present.
            EndsText.Text = _license.IsTrial ? "" : c.RenewsAt.HasValue ? "Renews " + Date(c.RenewsAt.Value) : "Ends " + Date(c.ExpiresAt);
            BillingButton.Visibility = c.IsMonthly ? Visibility.Visible : Visibility.Collapsed;
            return;
        }
        LicenseTitle.Text = "Your colours are locked";
        // The free-hour button goes away once the trial has been used.
        FreeHourButton.Visibility = _license.TrialOver ? Visibility.Collapsed : Visibility.Visible;
        // The discount offer shows only after the trial is over and while its own countdown still
        // runs.
        bool offer = _license.TrialOver && _license.OfferSecondsLeft > 0;
        OfferText.Text = offer ? $"Your free hour is over. Get ColorTuner with {FreeHour.Percent}% off, {FreeHour.Left(_license.OfferSecondsLeft)} left." : "";
        OfferText.Visibility = offer ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Converts seconds since the Unix epoch to a local calendar date.
    /// </summary>
    static string Date(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime.ToString("d MMM yyyy");

    async void OnFreeHour(object sender, RoutedEventArgs e)
    {
        // Disabled during the await so a second click can't start another request.
        FreeHourButton.IsEnabled = false;
        var r = await _license.StartTrialAsync();
        LicenseMessage.Text = r.Ok ? "" : r.Message;
        FreeHourButton.IsEnabled = true;
        ShowLicense();
    }

    async void OnActivate(object sender, RoutedEventArgs e)
    {
        ActivateButton.IsEnabled = false;
        // On success the key box is emptied; on failure the server's message is shown and the key
        // stays for correction.
        var r = await _license.ActivateAsync(KeyBox.Text);
        LicenseMessage.Text = r.Ok ? "" : r.Message;
        if (r.Ok) KeyBox.Clear();
        ActivateButton.IsEnabled = true;
        ShowLicense();
    }

    void OnBuy(object sender, RoutedEventArgs e) => Open(_license.BuyUrl());

    async void OnBilling(object sender, RoutedEventArgs e)
    {
        // An InvalidOperationException carries a message meant for the user; any other error is
        // logged and replaced by a generic one.
        try { Open(await _license.GetPortalUrlAsync()); LicenseMessage.Text = ""; }
        catch (InvalidOperationException ex) { LicenseMessage.Text = ex.Message; }
        catch (Exception ex)
        {
            Log.Error("Billing portal failed", ex);
            LicenseMessage.Text = "Couldn't open billing. Check your internet and try again.";
        }
    }

    void OnRemoveKey(object sender, RoutedEventArgs e) => _license.Clear();

    static void Open(string url)
    {
        // UseShellExecute hands the URL to the shell, which opens it in the default handler;
        // failures are only logged.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error("Could not open " + url, ex); }
    }

    // --------------------------------- profiles ---------------------------------

    void OnProfileSelected(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made while code is filling the controls.
        if (!_loading) ShowSelected();
    }

    void ShowSelected()
    {
        var p = Selected;
        // While _loading is set, the slider ValueChanged handlers return early, so setting their
        // values here doesn't save or apply anything.
        _loading = true;
        // Compared by reference, because Active returns one of the settings' own Profile objects.
        SelectedTitle.Text = p.Name + (ReferenceEquals(p, _tuner.Active) ? "  (active now)" : "");
        for (int i = 0; i < Fields.Length; i++)
        {
            int v = Fields[i].Get(p.Settings);
            _sliders[i].Slider.Value = v;
            _sliders[i].Value.Text = v + Fields[i].Unit;
        }
        // The Desktop profile can never be removed.
        RemoveGameButton.IsEnabled = !p.IsDesktop;
        ShareCodeBox.Text = ShareCode.Encode(p.Settings);
        _loading = false;
        ShowPreview();
    }

    void OnGamePicked(object sender, SelectionChangedEventArgs e)
    {
        // Only fills the boxes; the user can still edit them before adding.
        if (GamePicker.SelectedItem is KnownGame g) { NewGameName.Text = g.Name; NewGameExe.Text = g.Exe; }
    }

    void OnAddGame(object sender, RoutedEventArgs e)
    {
        // AddGame returns null when no process name is left, e.g. "  ;.exe" splits into "" and
        // ".exe", both empty after trimming and stripping ".exe", so nothing is added.
        var p = _tuner.AddGame(NewGameName.Text, NewGameExe.Text);
        if (p == null) return;
        NewGameName.Clear(); NewGameExe.Clear(); GamePicker.SelectedItem = null;
        // Saves and re-applies, since the new profile may match the process that already has
        // focus.
        ProfileChanged();
        ProfileList.SelectedItem = p;
    }

    void OnRemoveGame(object sender, RoutedEventArgs e)
    {
        var p = Selected;
        // Guards the Desktop profile, which the remove button is also disabled for.
        if (p.IsDesktop) return;
        _s.Profiles.Remove(p);
        ProfileChanged();
        // Falls back to Desktop, because the removed profile can't stay selected.
        ProfileList.SelectedItem = _s.Desktop;
    }

    /// <summary>
    /// Enabled decides whether Tuner.Active can pick a profile, so the change is saved and
    /// re-applied.
    /// </summary>
    void OnProfileEnabled(object sender, RoutedEventArgs e) => ProfileChanged();

    void ProfileChanged()
    {
        SettingsStore.Save(_s);
        ApplyNow();
        // Redraws the list so new names and states appear.
        ProfileList.Items.Refresh();
    }

    // ------------------------------ sliders and looks ------------------------------

    void BuildSliders()
    {
        for (int i = 0; i < Fields.Length; i++)
        {
            var f = Fields[i];
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var name = new TextBlock { Text = f.Name, Width = 100, VerticalAlignment = VerticalAlignment.Center };
            var value = new TextBlock { Width = 60, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            // Snapping to ticks of Step keeps Temperature on 100 K values; LargeChange moves ten
            // steps, e.g. 1000 K.
            var slider = new Slider { Minimum = f.Min, Maximum = f.Max, TickFrequency = f.Step, IsSnapToTickEnabled = true,
                                      SmallChange = f.Step, LargeChange = f.Step * 10, VerticalAlignment = VerticalAlignment.Center };
            // Name docks left and value right; the slider, added last, fills the width between
            // them.
            DockPanel.SetDock(name, Dock.Left);
            DockPanel.SetDock(value, Dock.Right);
            row.Children.Add(name); row.Children.Add(value); row.Children.Add(slider);
            // A for-loop variable is one variable shared across iterations, so the handler
            // captures this per-row copy instead of i, which would already be 7 when the handler
            // runs.
            int at = i;
            slider.ValueChanged += (o, e) =>
            {
                if (_loading) return;
                // Writes to whichever profile is selected at the time the slider moves, rounding
                // the slider's double value to the integer setting.
                Fields[at].Set(Selected.Settings, (int)Math.Round(e.NewValue));
                value.Text = Fields[at].Get(Selected.Settings) + Fields[at].Unit;
                // false keeps SettingsChanged from rewriting every slider while this one is being
                // dragged.
                SettingsChanged(false);
            };
            SliderPanel.Children.Add(row);
            _sliders.Add((slider, value));
        }
    }

    /// <summary>The selected profile's values changed: saved, applied when it is the active one, shown.</summary>
    void SettingsChanged(bool showSliders = true)
    {
        SettingsStore.Save(_s);
        // Editing a profile that isn't active, e.g. a game profile while the desktop has focus, is
        // saved but leaves the screen as it is.
        if (ReferenceEquals(Selected, _tuner.Active)) ApplyNow();
        if (showSliders) ShowSelected();
        else { ShareCodeBox.Text = ShareCode.Encode(Selected.Settings); ShowPreview(); }
        ProfileList.Items.Refresh();
    }

    void OnPreset(object sender, RoutedEventArgs e)
    {
        // Each preset button sits in the list's item template, and its DataContext says which
        // preset was clicked.
        if (!(((FrameworkElement)sender).DataContext is Preset p)) return;
        // A clone, so later slider edits don't change the shared preset.
        Selected.Settings = p.Settings.Clone();
        SettingsChanged();
    }

    void ShowLooks()
    {
        MyLooksList.Items.Refresh();
        // Shown once My looks holds AppSettings.MaxLooks entries.
        LooksMessage.Text = _s.MyLooks.Count >= AppSettings.MaxLooks
            ? $"My looks is full ({AppSettings.MaxLooks}). Delete one to save another." : "";
    }

    void OnSaveLook(object sender, RoutedEventArgs e)
    {
        // A full list rejects the save; the message appears and the typed name stays.
        if (!_tuner.SaveLook(LookNameBox.Text, Selected.Settings)) { ShowLooks(); return; }
        LookNameBox.Clear();
        SettingsStore.Save(_s);
        ShowLooks();
    }

    void OnUseLook(object sender, RoutedEventArgs e)
    {
        if (!(MyLooksList.SelectedItem is SavedLook look)) return;
        // Copied, so editing the profile leaves the saved look untouched.
        Selected.Settings = look.Settings.Clone();
        SettingsChanged();
    }

    void OnDeleteLook(object sender, RoutedEventArgs e)
    {
        if (!(MyLooksList.SelectedItem is SavedLook look)) return;
        // Deleting frees a slot, and ShowLooks then clears the "full" message.
        _s.MyLooks.Remove(look);
        SettingsStore.Save(_s);
        ShowLooks();
    }

    void OnCopyCode(object sender, RoutedEventArgs e)
    {
        // Clipboard.SetText can throw while another process holds the clipboard; that failure is
        // only logged.
        try { Clipboard.SetText(ShareCodeBox.Text); CodeMessage.Text = "Copied. Anyone with ColorTuner can paste it."; }
        catch (Exception ex) { Log.Error("Clipboard failed", ex); }
    }

    void OnUseCode(object sender, RoutedEventArgs e)
    {
        // TryDecode rejects a wrong shape, an unknown symbol, a bad checksum or values out of
        // range, and leaves the profile untouched.
        if (!ShareCode.TryDecode(PasteCodeBox.Text, out var s))
        {
            CodeMessage.Text = "That code isn't valid. Check it for typos; nothing was changed.";
            return;
        }
        // A freshly decoded object, so it can be stored without cloning.
        Selected.Settings = s;
        PasteCodeBox.Clear();
        CodeMessage.Text = "Look applied to " + Selected.Name + ".";
        SettingsChanged();
    }

    // --------------------------------- preview ---------------------------------

    void ShowPreview()
    {
        // Loads the sample at most once, and only when preview is on and the window has been laid
        // out.
        if (_s.LivePreview && !_previewTried && IsLoaded)
        {
            // The sample is scaled once, to the panel's width; every change after that only
            // renders the pixels again.
            _previewTried = true;
            var sample = PreviewRenderer.LoadSample();
            if (sample != null)
                using (sample) _preview = new PreviewRenderer(sample, Math.Max(320, (int)SliderPanel.ActualWidth));
        }
        bool shown = _s.LivePreview && _preview != null;
        PreviewPanel.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        // While the mouse is held on the original button, the unmodified sample shows instead of
        // the rendered look.
        if (shown) PreviewImage.Source = _showOriginal ? _preview.Original() : _preview.Render(Selected.Settings);
    }

    void OnOriginalDown(object sender, MouseButtonEventArgs e) { _showOriginal = true; ShowPreview(); }
    /// <summary>
    /// The guard skips a re-render when the original wasn't showing, e.g. a release with no press
    /// first.
    /// </summary>
    void OnOriginalUp(object sender, MouseEventArgs e) { if (!_showOriginal) return; _showOriginal = false; ShowPreview(); }

    // --------------------------------- settings ---------------------------------

    void ShowSettings()
    {
        // Keeps OnEngineChanged from treating this initial selection as a user change.
        _loading = true;
        AutoSwitchBox.IsChecked = _s.AutoSwitch;
        StartWithWindowsBox.IsChecked = _s.StartWithWindows;
        StartMinimizedBox.IsChecked = _s.StartMinimized;
        RestoreOnExitBox.IsChecked = _s.RestoreOnExit;
        LivePreviewBox.IsChecked = _s.LivePreview;
        EngineBox.SelectedItem = _s.Engine;
        HotkeyToggleBox.Text = _s.HotkeyToggle;
        HotkeyNextBox.Text = _s.HotkeyNextPreset;
        _loading = false;
    }

    void OnSettingChanged(object sender, RoutedEventArgs e)
    {
        // One handler serves every settings checkbox; the sender says which setting changed.
        bool on = ((CheckBox)sender).IsChecked == true;
        if (sender == AutoSwitchBox) _s.AutoSwitch = on;
        else if (sender == StartWithWindowsBox) { _s.StartWithWindows = on; Autostart.Set(on); }
        else if (sender == StartMinimizedBox) _s.StartMinimized = on;
        else if (sender == RestoreOnExitBox) _s.RestoreOnExit = on;
        else if (sender == LivePreviewBox) _s.LivePreview = on;
        SettingsStore.Save(_s);
        ApplyNow();
        // Refreshes the "(active now)" label, which AutoSwitch changes, and the preview, which
        // LivePreview turns on or off.
        ShowSelected();
    }

    void OnEngineChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made while loading, empty selections and re-picks of the current mode.
        if (_loading || !(EngineBox.SelectedItem is EngineMode mode) || mode == _s.Engine) return;
        _s.Engine = mode;
        SettingsStore.Save(_s);
        // Re-initialises the engine in the new mode. When Dirty is still set, StartEngine keeps
        // the stored original vibrance instead of reading the boosted one.
        _tuner.StartEngine();
        ApplyNow();
    }

    void OnHotkeyKey(object sender, KeyEventArgs e)
    {
        // Marked handled so the key press never types into the box.
        e.Handled = true;
        // Alt combinations arrive as Key.System with the real key in SystemKey. A null result
        // means Describe found no usable combination, and the box keeps its text.
        string combo = HotkeyManager.Describe(Keyboard.Modifiers, e.Key == Key.System ? e.SystemKey : e.Key);
        if (combo == null) return;
        bool toggle = sender == HotkeyToggleBox;
        string old = toggle ? _s.HotkeyToggle : _s.HotkeyNextPreset;
        int id = toggle ? ToggleHotkey : NextLookHotkey;
        Action action = toggle ? (Action)ToggleBoost : NextLook;
        // Registering under the same id replaces this hotkey's previous combination.
        if (!_hotkeys.Register(id, combo, action))
        {
            // Register released the old combination first, so it is bound again.
            _hotkeys.Register(id, old, action);
            HotkeyMessage.Text = combo + " can't be used (another program may have it). " + old + " stays.";
            return;
        }
        // Stored and saved only after Windows accepted the combination.
        if (toggle) _s.HotkeyToggle = combo; else _s.HotkeyNextPreset = combo;
        ((TextBox)sender).Text = combo;
        HotkeyMessage.Text = "";
        SettingsStore.Save(_s);
    }

    // ------------------------------ window and tray ------------------------------

    void OnReportProblem(object sender, RoutedEventArgs e) =>
        ReportProblem.Open(this, "ColorTuner", "colortuner", AppConfig.Version, AppConfig.Website);

    void OnDiscord(object sender, RoutedEventArgs e) => Open(AppConfig.DiscordUrl);

    void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    /// <summary>
    /// Close goes through OnClosing, which only hides the window.
    /// </summary>
    void OnHide(object sender, RoutedEventArgs e) => Close();

    public void ShowFromTray()
    {
        Show();
        // Show alone leaves a minimised window minimised; Activate then brings it to the front.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing only hides the window; the boost lives on in the tray until Quit.
        if (!_quitting)
        {
            e.Cancel = true;
            Hide();
            if (!_s.TrayHintShown)
            {
                // The tray hint shows only once, and the flag is saved so it stays that way after
                // restarts.
                _tray.ShowHint();
                _s.TrayHintShown = true;
                SettingsStore.Save(_s);
            }
        }
        // When _quitting is set the close proceeds normally.
        base.OnClosing(e);
    }

    void Quit()
    {
        _quitting = true;
        // Timers, focus watcher and hotkeys stop first, so nothing calls ApplyNow during teardown.
        _clock.Stop();
        _refresh.Stop();
        _watcher.Dispose();
        _hotkeys.Dispose();
        _tray.Dispose();
        // Tuner.Exit restores the colours when RestoreOnExit is on and saves the settings.
        _tuner.Exit();
        // Needed because App sets ShutdownMode.OnExplicitShutdown, so hiding or closing windows
        // never ends the program.
        Application.Current.Shutdown();
    }
}
