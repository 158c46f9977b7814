/*
 * Builds the settings screen for the main node, along with shared widget helpers used by the title
 * menu. ShowSettings empties _panel, adds a header, badge and title, then fills a vertical list in
 * which each row is made by SettingRow: a title and hint column beside one control. Plain toggles
 * and sliders come from Check and Range, which write straight into _prefs and save it through
 * _storage on every change. Controls that need more logic hand their events to SettingsScope,
 * DisplayScope or PrivacyScope objects that carry the values shared with the screen. Sizes follow
 * UiSize, with a narrow mode at widths of 800 or less and a compact landscape mode.
 */
using System;
using System.Linq;
using Godot;
using Selmeza.Core;

namespace Selmeza.Native;

public partial class Main : Node2D
{
    /// <summary>
    /// Rebuilds the whole settings screen from the current _prefs, so calling it again redraws
    /// every control with the stored values.
    /// </summary>
    private void ShowSettings() {
        SetSurface("settings");
        Clear(_panel);
        // Spacing between the parts of the screen comes from the explicit spacer and margins added
        // below, not from the panel's own separation.
        _panel.AddThemeConstantOverride("separation", 0);
        SettingsHeader();
        var narrow = UiSize.X <= 800f;
        var layout = new HBoxContainer();
        layout.AddThemeConstantOverride("separation", narrow ? 14 : 20);
        _panel.AddChild(layout);
        var badge=new PanelContainer{CustomMinimumSize=new Vector2(54,54),SizeFlagsVertical=Control.SizeFlags.ShrinkCenter,MouseFilter=Control.MouseFilterEnum.Ignore};
        badge.AddThemeStyleboxOverride("panel",Ui.Chamfer(Ui.Plate2,5));layout.AddChild(badge);var glyph=new CenterContainer{MouseFilter=Control.MouseFilterEnum.Ignore};badge.AddChild(glyph);Ui.GlyphRect(glyph,"Settings",22,Ui.Gold);
        // The title size is 30 when narrow; otherwise it is 3% of the width, clamped to 30..40.
        // For example, width 1200 gives 36, and width 1600 gives 48, which is clamped to 40.
        var titles=new VBoxContainer{SizeFlagsVertical=Control.SizeFlags.ShrinkCenter};titles.AddThemeConstantOverride("separation",4);layout.AddChild(titles);Ui.Text(titles,Loc.T("godot.main.settings.title"),narrow?30:Mathf.RoundToInt(Mathf.Clamp(UiSize.X*0.03f,30,40)),Ui.Heading,Ui.Ink,1f);
        _panel.AddChild(new Control{CustomMinimumSize=new Vector2(0,22),MouseFilter=Control.MouseFilterEnum.Ignore});Rule(_panel);
        // Side padding is 0 when narrow; otherwise it is 3% of the width, clamped to 12..48. For
        // example, width 1000 gives 30.
        var padS=narrow?0:Mathf.RoundToInt(Mathf.Clamp(UiSize.X*0.03f,12,48));var margins=new MarginContainer();margins.AddThemeConstantOverride("margin_left",padS);margins.AddThemeConstantOverride("margin_right",padS);margins.AddThemeConstantOverride("margin_top",26);margins.AddThemeConstantOverride("margin_bottom",8);_panel.AddChild(margins);
        var rows = new VBoxContainer();
        rows.AddThemeConstantOverride("separation", 9);
        margins.AddChild(rows);
        var name = new LineEdit {
            Text = _prefs.PlayerName,
            PlaceholderText = Loc.T("godot.main.commander.placeholder"),
            MaxLength = 32,
            CustomMinimumSize = new Vector2(narrow ? 130 : 200, 40)
        };
        name.AddThemeFontOverride("font", Ui.Face());
        name.AddThemeFontSizeOverride("font_size", 15);
        name.TextChanged += SetPlayerName;
        SettingRow(rows, Loc.T("godot.main.settings.commander"), Loc.T("godot.main.settings.commander_hint"), name);
        // The identity row is built from the account saved for the address derived from the server
        // preference. IdentityAction supplies both the button text and the intent that the scope
        // acts on.
        var home=AccountAddress(_prefs.ServerAddress); var account=SavedIdentity(home);
        var (accountText,accountIntent)=IdentityAction(account);
        // The handlers are SettingsScope's (Main.ScreenScopes.cs).
        var scope = new SettingsScope { owner = this, home = home, intent = accountIntent };
        var accountButton=new Button{Text=accountText,CustomMinimumSize=new Vector2(0,44),MouseDefaultCursorShape=Control.CursorShape.PointingHand};
        accountButton.Pressed+=scope.OpenIdentity;
        var identityLabel=SettingRow(rows,Loc.T("godot.main.identity.title"),"",accountButton);
        // SettingRow returns the row's text column, so the identity title is added under the row
        // heading in muted colour.
        IdentityTitle(identityLabel,account,12).Modulate=Ui.Muted;
        var lang = new OptionButton { TooltipText = Loc.T("locale.label"), CustomMinimumSize = new Vector2(0, 44) };
        foreach (var item in Loc.Locales)
            lang.AddItem(Loc.T("locale." + item));
        // Items are added in Loc.Locales order, so the selected index maps back to a locale. An
        // unknown locale gives IndexOf -1, and Math.Max turns that into the first item.
        lang.Selected = Math.Max(0, Loc.Locales.ToList().IndexOf(Loc.Normalize(_prefs.Locale)));
        lang.ItemSelected += scope.ChangeLocale;
        SettingRow(rows, Loc.T("locale.label"), Loc.T("godot.main.settings.language_hint"), lang);
        // The box starts checked only when adult features are allowed and consent is stored;
        // otherwise it shows unchecked, whatever the stored consent is.
        var analytics = new CheckBox { ButtonPressed = AdultFeaturesAllowed && _prefs.AnalyticsConsent };
        scope.analytics = analytics;
        analytics.Toggled += scope.ToggleAnalytics;
        // The box is locked for the teen band, and for the adult band while adult features are not
        // yet allowed. The hint on the next line picks its text from the same two cases, or else
        // the normal hint.
        analytics.Disabled = _prefs.AgeBand == "teen" || (_prefs.AgeBand == "adult" && !AdultFeaturesAllowed);
        SettingRow(rows, Loc.T("godot.main.settings.analytics"), Loc.T(_prefs.AgeBand == "teen" ? "age.optional_disabled" : _prefs.AgeBand == "adult" && !AdultFeaturesAllowed ? "age.optional_pending" : "godot.main.settings.analytics_hint"), analytics);
        // The ad privacy row appears only when monetization is gated and adult features are
        // allowed.
        if(_monetization.Gated && AdultFeaturesAllowed) PrivacyChoicesRow(rows);
        // The sound and music boxes show the inverse of the muted flags, so a checked box means on
        // and writes muted as false.
        SettingRow(rows, Loc.T("godot.main.settings.sound"), Loc.T("godot.main.settings.sound_hint"), Check(!_prefs.Muted, v => _prefs.Muted = !v));
        SettingRow(rows, Loc.T("godot.main.settings.music"), Loc.T("godot.main.settings.music_on_hint"), Check(!_prefs.MusicMuted, v => _prefs.MusicMuted = !v));
        SettingRow(rows, Loc.T("godot.main.settings.music_volume"), Loc.T("godot.main.settings.music_hint"), Range(_prefs.MusicVolume, v => _prefs.MusicVolume = v));
        // Only the volume slider passes Chime as its release action, so a chime sounds after a
        // drag that actually moved the value.
        SettingRow(rows, Loc.T("godot.main.settings.volume"), "", Range(_prefs.Volume, v => _prefs.Volume = v, Chime));
        SettingRow(rows, Loc.T("godot.main.settings.reduce_motion"), Loc.T("godot.main.settings.motion_hint"), Check(_prefs.ReducedMotion, v => _prefs.ReducedMotion = v));
        SettingRow(rows, Loc.T("godot.main.settings.fast_rivals"), Loc.T("godot.main.settings.fast_rivals_hint"), Check(_prefs.FastRivalTurns, v => _prefs.FastRivalTurns = v));
        SettingRow(rows, Loc.T("godot.main.settings.show_defense"), "", Check(_prefs.ShowDefense, v => _prefs.ShowDefense = v));
        // The same array is kept on the scope so that the index from ItemSelected can be mapped
        // back to its string. Items are added in the same order.
        string[] difficulties = scope.difficulties = ["relaxed", "standard"];
        var difficulty=new OptionButton{CustomMinimumSize=new Vector2(0,44)};foreach(var item in difficulties)difficulty.AddItem(Loc.T("godot.main.settings.difficulty."+item));difficulty.Selected=Math.Max(0,Array.IndexOf(difficulties,_prefs.Difficulty));
        difficulty.ItemSelected+=scope.SelectDifficulty;
        SettingRow(rows,Loc.T("godot.main.settings.difficulty"),"",difficulty);
        // Index 1 is chosen only when the stored mode is exactly "async"; any other value,
        // including empty, shows the live option.
        var preferredMode=new OptionButton{CustomMinimumSize=new Vector2(0,44)};preferredMode.AddItem(Loc.T("godot.main.settings.mode_live"));preferredMode.AddItem(Loc.T("godot.main.settings.mode_async"));preferredMode.Selected=_prefs.PreferredMode=="async"?1:0;
        preferredMode.ItemSelected+=scope.SelectMode;
        SettingRow(rows,Loc.T("godot.main.settings.preferred_mode"),"",preferredMode);
        // Entry 0 stands for the automatic item and the others for 100% to 200%, in the same order
        // as the labels below. The lookup uses exact float equality, so a stored scale not in this
        // list selects automatic.
        float[] sizes = scope.sizes = [0, 1, 1.25f, 1.5f, 1.75f, 2];
        var scale = new OptionButton { CustomMinimumSize = new Vector2(0, 44) };
        foreach (var item in new[] { Loc.T("godot.main.settings.automatic_window"), "100%", "125%", "150%", "175%", "200%" })
            scale.AddItem(item);
        scale.Selected = Math.Max(0, Array.IndexOf(sizes, _prefs.UiScale));
        scale.ItemSelected += scope.SelectUiScale;
        SettingRow(rows, Loc.T("godot.main.settings.ui_scale"), Loc.T("godot.main.settings.ui_scale_help"), scale);
        // Window mode and resolution rows are built only on platforms other than Android and iOS.
        if(OS.GetName() is not ("Android" or "iOS")){
        // This array runs parallel to the labels below, index for index. The empty first entry
        // pairs with the automatic item, and several later entries are shown under localized names
        // instead of their sizes.
        string[] resolutions=["", "1280x720","1366x768","1600x900","1920x1080","2560x1440","2560x1600","3440x1440","3840x2160","5120x1440","5120x2880"];
        var resolution = new OptionButton { CustomMinimumSize = new Vector2(0, 44) };
        foreach (var item in new[] { Loc.T("godot.main.settings.automatic_window"), "1280 × 720", "1366 × 768", "1600 × 900", "1920 × 1080", "2560 × 1440", "2560 × 1600", Loc.T("godot.main.settings.resolution.ultrawide"), Loc.T("godot.main.settings.resolution.uhd_4k"), Loc.T("godot.main.settings.resolution.ultrawide_5k"), Loc.T("godot.main.settings.resolution.studio_5k") })
            resolution.AddItem(item);
        resolution.Selected = Math.Max(0, Array.IndexOf(resolutions, _prefs.Resolution));
        // Resolution can be changed only while the window is currently in windowed mode.
        resolution.Disabled = CurrentWindowMode() != "windowed";
        string[] windowModes = ["windowed","borderless","fullscreen"];
        var mode = new OptionButton { CustomMinimumSize = new Vector2(0, 44) };
        foreach (var item in windowModes) mode.AddItem(Loc.T("godot.main.settings.window_mode."+item));
        // When no window mode is stored, the selection shows the mode the window is in now.
        mode.Selected = Math.Max(0, Array.IndexOf(windowModes, _prefs.WindowMode.Length > 0 ? _prefs.WindowMode : CurrentWindowMode()));
        // The display scope gets both value arrays, so that indexes can be mapped back to strings,
        // along with the resolution control and the settings scope.
        var display = new DisplayScope { resolutions = resolutions, windowModes = windowModes, resolution = resolution, settings = scope };
        resolution.ItemSelected += display.SelectResolution;
        mode.ItemSelected += display.SelectWindowMode;
        // The mode row is added before the resolution row, even though the resolution control was
        // built first.
        SettingRow(rows,Loc.T("godot.main.settings.window_mode"),"",mode);
        SettingRow(rows, Loc.T("godot.main.settings.resolution"), Loc.T("godot.main.settings.resolution_help"), resolution);
        }
        ControllerSettingsUi(rows);
        var age = new Button { Text = Loc.T("age.update"), CustomMinimumSize = new Vector2(0, 44) };
        age.Pressed += scope.OpenAgeGate;
        // The age row reads "unknown" until AgeUpdatedAt is positive, even if a band value is
        // stored.
        SettingRow(rows, Loc.T("age.group")+": "+Loc.T("age."+(_prefs.AgeUpdatedAt>0?_prefs.AgeBand:"unknown")), Loc.T("age.update_hint"), age);
        LegalLinks(rows);
        // Layout runs once, after every row exists.
        Layout();
    }

    /// <summary>
    /// The links sit in a flow container, so they wrap onto more lines when the row is too narrow.
    /// Each one opens a page named by the second tuple entry, with its label taken from the first.
    /// </summary>
    private static void LegalLinks(VBoxContainer rows) {
        var links = new HFlowContainer();
        links.AddThemeConstantOverride("h_separation", 22);
        rows.AddChild(links);
        foreach (var item in new[] { ("age.privacy", "privacy"), ("age.terms", "terms"), ("godot.main.settings.cookies", "cookies"), ("godot.main.identity.delete", "delete-account") }) {
            var button = new Button {
                Text = Loc.T(item.Item1),
                Flat = true,
                MouseDefaultCursorShape = Control.CursorShape.PointingHand
            };
            button.AddThemeFontSizeOverride("font_size", 13);
            button.AddThemeColorOverride("font_color", Ui.Muted);
            button.AddThemeColorOverride("font_hover_color", Ui.Ink);
            button.AddThemeColorOverride("font_focus_color", Ui.Ink);
            // The lambda captures only the page string for this iteration.
            var page = item.Item2;
            button.Pressed += () => OS.ShellOpen("https://game.example/" + page);
            links.AddChild(button);
        }
    }

    /// <summary>
    /// The hidden slot is placed in the row order now, so a privacy row added later appears at this
    /// position rather than at the end of the list.
    /// </summary>
    private void PrivacyChoicesRow(VBoxContainer rows) {
        var slot=new VBoxContainer{Visible=false};rows.AddChild(slot);
        // The slot stays hidden until privacy options are reported as required. The callback may
        // fire again later; the row is added at most once.
        var privacy=new PrivacyScope{slot=slot,owner=this};
        privacy.AddPrivacyRow();_monetization.Ads.CheckPrivacyOptions(privacy.AddPrivacyRow);
    }

    /// <summary>
    /// Builds one framed row: title and optional hint on the left, and the control pushed to the
    /// right end and centred vertically. Returns the text column so that callers can add more
    /// labels under the title.
    /// </summary>
    private VBoxContainer SettingRow(Node parent, string title, string hint, Control control) {
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(0, 70) };
        panel.AddThemeStyleboxOverride("panel", Ui.Chamfer(Ui.Plate2, 5, 15, 13));
        parent.AddChild(panel);
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 16);
        panel.AddChild(row);
        var copy = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        copy.AddThemeConstantOverride("separation", 2);row.AddChild(copy);var heading=Ui.Text(copy,title,15,Ui.Face(650));heading.AutowrapMode=TextServer.AutowrapMode.WordSmart;
        // An empty hint adds no label, so the title alone fills the column.
        if (hint.Length > 0) { var support=Ui.Text(copy,hint,12,null,Ui.Muted);support.AutowrapMode=TextServer.AutowrapMode.WordSmart; }
        control.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        control.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
        row.AddChild(control);
        return copy;
    }

    private CheckBox Check(bool value, Action<bool> changed) {
        var box = new CheckBox { ButtonPressed = value, MouseDefaultCursorShape = Control.CursorShape.PointingHand };
        // The change is applied first and then the whole preferences object is saved, on every
        // toggle.
        box.Toggled += v => { changed(v); _storage.SavePreferences(_prefs); };
        return box;
    }

    /// <summary>
    /// The slider covers 0..1 in steps of 0.01 and saves on every value change, including each step
    /// during a drag. The optional released action runs only when DragEnded reports that the value
    /// moved.
    /// </summary>
    private HSlider Range(float value, Action<float> changed, Action released = null) {
        var slider = new HSlider {
            MinValue = 0,
            MaxValue = 1,
            Step = .01,
            Value = value,
            CustomMinimumSize = new Vector2(140, 24)
        };
        slider.ValueChanged += v => { changed((float)v); _storage.SavePreferences(_prefs); };
        if (released != null) slider.DragEnded += moved => { if (moved) released(); };
        return slider;
    }

    /// <summary>
    /// Makes a two-stop gradient texture whose second stop is moved to the given end, so everything
    /// past that point is the plain target colour. A horizontal wash is 256×4 and runs left to
    /// right; a vertical one is 4×256 and runs from bottom to top. For example, with an end of
    /// 0.34, the vertical floor reaches its target colour 34% of the way up.
    /// </summary>
    private static GradientTexture2D Wash(Color from, Color to, float end, bool vertical = false) {
        var gradient = new Gradient();
        gradient.SetColor(0, from);
        gradient.SetColor(1, to);
        gradient.SetOffset(1, end);
        return new GradientTexture2D {
            Gradient = gradient,
            Width = vertical ? 4 : 256,
            Height = vertical ? 256 : 4,
            FillFrom = vertical ? new Vector2(0, 1) : Vector2.Zero,
            FillTo = vertical ? Vector2.Zero : new Vector2(1, 0)
        };
    }

    /// <summary>
    /// Creates the title menu's shade and floor overlays. They ignore the mouse, so clicks pass
    /// through to the controls beneath.
    /// </summary>
    private void BuildTitleBackdrop() {
        var opacity = new Gradient();
        // Three stops: colour changes between the first two, and the last stop at 0.68 is
        // transparent, so the right side of the shade is clear.
        opacity.Offsets = [0,.3f,.68f];
        opacity.Colors = [new("06121af5"), new("06121ad9"), new("06121a00")];
        _menuShade = new TextureRect {
            Texture = new GradientTexture2D {
                Gradient = opacity,
                Width = 256,
                Height = 4
            },
            StretchMode = TextureRect.StretchModeEnum.Scale,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _menuFloor = new TextureRect {
            Texture = Wash(new("06121ae0"), new("06121a00"), .34f, true),
            StretchMode = TextureRect.StretchModeEnum.Scale,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _ui.AddChild(_menuShade);
        _ui.AddChild(_menuFloor);
        // Children are drawn in order, so placing the shade directly after _menuChart and the
        // floor after the shade draws both over the chart and under any later siblings.
        _ui.MoveChild(_menuShade, _menuChart.GetIndex() + 1);
        _ui.MoveChild(_menuFloor, _menuShade.GetIndex() + 1);
    }

    /// <summary>
    /// The brand block is always emptied first; outside the menu it stays empty.
    /// </summary>
    private void Brand(bool menu) {
        Clear(_brand);
        if (!menu) return;
        var narrow = UiSize.X <= 800f;
        var compact = CompactLandscape;
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", narrow ? 12 : 15);
        _brand.AddChild(row);
        var compass = narrow ? 44 : compact ? 48 : 58;
        var icon=Picture(row,"res://Assets/UI/compass.svg",new Vector2(compass,compass));icon.SizeFlagsVertical=Control.SizeFlags.ShrinkCenter;
        var titles = new VBoxContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        titles.AddThemeConstantOverride("separation", 10);
        row.AddChild(titles);
        // Narrow: 10% of width, clamped to 30..42 (width 360 gives 36). Compact: 30. Otherwise:
        // 4.4% of width, clamped to 40..64 (width 1280 gives 56).
        var titleSize = Mathf.RoundToInt(narrow ? Mathf.Clamp(UiSize.X * .10f, 30, 42) : compact ? 30 : Mathf.Clamp(UiSize.X * .044f, 40, 64));
        // The tracking passed to the font is 4% of the title size, rounded; for a size of 56 that
        // is 2.
        Ui.Text(titles, "SELMEZA", titleSize, Ui.Face(800, 118, Mathf.RoundToInt(titleSize * .04f)), Ui.Ink, .9f);
        if (!compact) Ui.Text(titles, Loc.T("godot.game.brand.tagline_short"), 12, Ui.Face(600, 80, 4), Ui.Muted);
        // The brand node is sized to the row's combined minimum size, so it fits the icon and
        // titles just built.
        _brand.Size = row.GetCombinedMinimumSize();
    }

    /// <summary>
    /// Adds one full-width menu button to _panel. The resume variant gets a gold tint, a gold left
    /// bar and gold text; a disabled button is dimmed.
    /// </summary>
    private void Operation(string icon, string title, Action action, bool resume = false, bool disabled = false) {
        // Builds a gold wash that starts at the given alpha and fades to transparent at 85% of the
        // width.
        StyleBox Fill(float alpha) {
            var box = new StyleBoxTexture();
            var color = Ui.Gold;
            color.A = alpha;
            box.Texture = Wash(color, Ui.Gold with { A = 0 }, .85f);
            return box;
        }
        // Tablet means narrow and taller than wide.
        bool narrow = UiSize.X <= 800f, compact = CompactLandscape, tablet = narrow && UiSize.Y > UiSize.X;
        var button = new Button { Disabled = disabled, MouseDefaultCursorShape = Control.CursorShape.PointingHand, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        button.Pressed += action;
        // A normal button has no background until it is hovered or focused; the resume button
        // shows a faint wash all the time and a stronger one on hover.
        var outline = resume ? Fill(.1f) : new StyleBoxEmpty();
        var pressed = Fill(resume ? .2f : .14f);
        button.AddThemeStyleboxOverride("normal", outline);
        button.AddThemeStyleboxOverride("disabled", outline);
        // One stylebox instance is shared by the hover, pressed and focus states.
        foreach (var state in new[] { "hover", "pressed", "hover_pressed" }) button.AddThemeStyleboxOverride(state, pressed);
        button.AddThemeStyleboxOverride("focus", pressed);
        _panel.AddChild(button);
        var marker = new ColorRect { Color = Ui.Gold, MouseFilter = Control.MouseFilterEnum.Ignore, Visible = resume };
        button.AddChild(marker);
        // Anchored to the left edge as a 3-pixel bar, inset 10 pixels top and bottom.
        marker.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.LeftWide);
        marker.OffsetRight = 3;
        marker.OffsetTop = 10;
        marker.OffsetBottom = -10;
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 14);
        button.AddChild(row);
        var glyph = new CenterContainer { CustomMinimumSize = new Vector2(30, 0), MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddChild(glyph);
        Ui.GlyphRect(glyph, icon, tablet ? 26 : 22, resume ? Ui.Gold : Ui.Muted);
        var text = new VBoxContainer {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        row.AddChild(text);
        // Tablet uses 26 and narrow or compact uses 20. Otherwise it is 1.7% of the width, clamped
        // to 20..26; for example, width 1280 gives 21.76, rounded to 22.
        int fontSize = tablet ? 26 : narrow || compact ? 20 : Mathf.RoundToInt(Mathf.Clamp(UiSize.X * .017f, 20, 26));
        Ui.Text(text, title, fontSize, Ui.Face(650, 88), resume ? Ui.Gold : Ui.Ink, tracking: compact ? 0 : 1.25f);
        var arrow = Ui.GlyphRect(row, "ArrowRight", 18, Ui.Gold);
        // The arrow starts fully transparent; Hover brings it in on mouse-over or focus and out
        // again when either ends.
        arrow.Modulate = Ui.Gold with { A = 0 };
        button.MouseEntered += () => Hover(arrow, 1);
        button.MouseExited += () => Hover(arrow, 0);
        button.FocusEntered += () => Hover(arrow, 1);
        button.FocusExited += () => Hover(arrow, 0);
        var contentSize = row.GetCombinedMinimumSize();
        // The height is the larger of the mode's floor and the content height plus 20. The content
        // size is measured before the row is anchored, because the row is a plain child of the
        // button and not laid out by a container.
        button.CustomMinimumSize = new Vector2(0, Mathf.Max(tablet ? 72 : narrow ? 56 : compact ? 48 : 64, contentSize.Y + 20));
        row.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        row.OffsetLeft = narrow ? 14 : 18;
        row.OffsetRight = narrow ? -12 : -16;
        // Dims the whole button, content included, to 45% alpha.
        if (disabled) button.Modulate = new Color(1, 1, 1, .45f);
    }
}
