/*
 * Imitates a rewarded-ad plugin: callers create an ad for an integer uid, load and show it, and
 * listen for the same kind of signals a real plugin raises. create builds a hidden full-screen
 * container on its own canvas layer, load reports success after half a second, and show resets the
 * countdown, builds the layout via UpdateUi and enables _Process. _Process counts eight seconds,
 * paused while the close popup is open, and then swaps in the end screen. Closing after that pays
 * a fixed reward; closing earlier asks first and dismisses without one. Countdown state and UI
 * fields are shared, so only one ad is active at a time.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace ObraRen.AdMob.Core
{
    public partial class MockRewardedAdPlugin : Node
    {
        /// <summary>
        /// Godot's source generator turns each delegate into a signal whose name drops the
        /// EventHandler suffix; EmitSignal below refers to these through the generated SignalName
        /// constants.
        /// </summary>
        [Signal] public delegate void on_rewarded_ad_clickedEventHandler(int uid);
        [Signal] public delegate void on_rewarded_ad_dismissed_full_screen_contentEventHandler(int uid);
        [Signal] public delegate void on_rewarded_ad_failed_to_show_full_screen_contentEventHandler(int uid, Godot.Collections.Dictionary errorDictionary);
        [Signal] public delegate void on_rewarded_ad_impressionEventHandler(int uid);
        [Signal] public delegate void on_rewarded_ad_showed_full_screen_contentEventHandler(int uid);
        [Signal] public delegate void on_rewarded_ad_loadedEventHandler(int uid);
        [Signal] public delegate void on_rewarded_ad_failed_to_loadEventHandler(int uid, Godot.Collections.Dictionary errorDictionary);
        [Signal] public delegate void on_rewarded_ad_paidEventHandler(int uid, Godot.Collections.Dictionary adValue);
        /// <summary>
        /// Raised from OnClosePressed with a fixed amount and type dictionary, and only once the
        /// countdown has finished.
        /// </summary>
        [Signal] public delegate void on_rewarded_ad_user_earned_rewardEventHandler(int uid, Godot.Collections.Dictionary rewardItemDictionary);

        /// <summary>
        /// Maps each uid handed out by create to its container node and ad unit id; entries leave
        /// only through destroy, so a uid stays usable for load, show and get_ad_unit_id until
        /// then.
        /// </summary>
        private Dictionary<int, AdData> _ads = new Dictionary<int, AdData>();
        /// <summary>
        /// Last uid issued; create increments it before use, so the first ad gets 1 and 0 is never
        /// handed out.
        /// </summary>
        private int _uidCounter = 0;
        /// <summary>
        /// Uid of the ad most recently shown, or -1 when none has been shown or the active one was
        /// destroyed; the resize handler and every close handler act on this uid, and dismissal
        /// does not clear it.
        /// </summary>
        private int _activeUid = -1;
        
        // State tracking
        private float _timeElapsed = 0f;
        /// <summary>
        /// True from show until the eight-second countdown completes; _Process only advances time
        /// while this is set.
        /// </summary>
        private bool _timerActive = false;
        /// <summary>
        /// Set once the countdown reaches eight seconds; it decides which screen is visible and
        /// what the close button does, and it stops further counting.
        /// </summary>
        private bool _rewardEarned = false;
        /// <summary>
        /// True while the close-confirmation popup is open; it freezes the countdown in _Process
        /// and is read by UpdateUi so a rebuild keeps the popup open.
        /// </summary>
        private bool _popupVisible = false;
        
        // UI Nodes
        private Label _countdownLbl;
        /// <summary>
        /// These fields point at nodes built by the latest UpdateUi call and are replaced on every
        /// rebuild while the old nodes are queued for freeing, which is why each use is guarded by
        /// a null and IsInstanceValid check.
        /// </summary>
        private Button _closeBtnNode;
        private Control _popupNode;
        private VBoxContainer _videoScreenNode;
        private VBoxContainer _endScreenNode;

        public override void _Ready()
        {
            // Subscribes to the root viewport's SizeChanged so every window resize calls
            // OnWindowSizeChanged, which rebuilds the active ad at the new scale.
            GetTree().Root.Connect(Viewport.SignalName.SizeChanged, Callable.From(OnWindowSizeChanged));
            // Processing stays off until show enables it, so _Process does not run while no ad is
            // on screen; the dismiss and destroy paths turn it off again.
            SetProcess(false);
        }
        
        private void OnWindowSizeChanged()
        {
            // Skips rebuilding before any ad has been shown. Because _activeUid survives
            // dismissal, a resize after closing still rebuilds the now hidden container, and
            // UpdateUi returns early if the uid is no longer in _ads.
            if (_activeUid != -1)
            {
                UpdateUi(_activeUid);
            }
        }

        public override void _Process(double delta)
        {
            // Counting stops in three cases: no ad is showing, the confirmation popup is open
            // (time spent deciding does not count toward the reward), or the reward was already
            // granted.
            if (!_timerActive || _popupVisible || _rewardEarned) return;
            
            // delta is the frame time in seconds, so at 60 frames per second each call adds about
            // 0.0167.
            _timeElapsed += (float)delta;
            
            // Eight seconds is the full mock video length; the same constant appears in
            // UpdateCountdownUi, so both places must change together.
            if (_timeElapsed >= 8.0f)
            {
                // Clamps the overshoot of the last frame: 7.99 plus a 0.02 delta gives 8.01,
                // stored as 8.0, so the remaining-time math never goes below zero.
                _timeElapsed = 8.0f;
                // The flags are set before OnRewardEarned runs, so the UpdateCountdownUi call
                // inside it already sees the earned state and shows the granted text and the close
                // button.
                _rewardEarned = true;
                _timerActive = false;
                OnRewardEarned();
            }
            
            // Refreshes the label on every processed frame; the visible text only changes when the
            // rounded-up remaining second changes.
            UpdateCountdownUi();
        }
        
        /// <summary>
        /// Switches the middle area from the video screen to the end screen; the reward signal is
        /// not emitted here, only when the user presses the close button.
        /// </summary>
        private void OnRewardEarned()
        {
            UpdateCountdownUi();
            if (_videoScreenNode != null && GodotObject.IsInstanceValid(_videoScreenNode))
                _videoScreenNode.Hide();
            if (_endScreenNode != null && GodotObject.IsInstanceValid(_endScreenNode))
                _endScreenNode.Show();
        }
        
        private void UpdateCountdownUi()
        {
            // Before the first UpdateUi the label is null, and after a rebuild the old one may be
            // freed; in both cases the UI is left untouched.
            if (_countdownLbl == null || !GodotObject.IsInstanceValid(_countdownLbl)) return;
            
            if (_rewardEarned)
            {
                _countdownLbl.Text = "Reward granted";
                // Once the reward is granted the close button is always shown, whatever the
                // five-second rule below would say.
                if (_closeBtnNode != null && GodotObject.IsInstanceValid(_closeBtnNode))
                    _closeBtnNode.Show();
            }
            else
            {
                // Rounds up so the label counts down in whole seconds: elapsed 0 shows 8, elapsed
                // 2.3 gives ceil(5.7) = 6, and elapsed 7.01 still shows 1 until the reward is
                // granted.
                int remaining = Mathf.CeilToInt(8.0f - _timeElapsed);
                _countdownLbl.Text = $"Reward in {remaining} seconds";
                if (_closeBtnNode != null && GodotObject.IsInstanceValid(_closeBtnNode))
                {
                    // The close button appears after five seconds, before the reward is earned;
                    // pressing it then opens the confirmation popup instead of paying out.
                    if (_timeElapsed >= 5.0f)
                        _closeBtnNode.Show();
                    else
                        _closeBtnNode.Hide();
                }
            }
        }
        
        /// <summary>
        /// Handler for the X button, wired again on every rebuild because UpdateUi creates a new
        /// button each time. The outcome depends on _rewardEarned: either pay out and dismiss, or
        /// open the confirmation popup.
        /// </summary>
        private void OnClosePressed()
        {
            if (_rewardEarned)
            {
                // Emit reward and dismiss
                var reward = new Godot.Collections.Dictionary { { "amount", 10 }, { "type", "coins" } };
                // The reward is emitted before the dismissed signal, so listeners see the payout
                // first. The amount and type are fixed values, not taken from the ad unit or the
                // load request.
                EmitSignal(SignalName.on_rewarded_ad_user_earned_reward, _activeUid, reward);
                
                // Hides the container instead of freeing it, so the same uid can be shown again;
                // only destroy releases the nodes.
                if (_ads.TryGetValue(_activeUid, out var ad))
                {
                    if (ad.Ui != null && GodotObject.IsInstanceValid(ad.Ui))
                        ad.Ui.Hide();
                }
                EmitSignal(SignalName.on_rewarded_ad_dismissed_full_screen_content, _activeUid);
                // Stops per-frame processing; _rewardEarned stays true until the next show resets
                // it.
                SetProcess(false);
            }
            else
            {
                // Setting this flag pauses _Process, so the countdown freezes while the user
                // decides; UpdateUi also reads it, so a resize keeps the popup open.
                _popupVisible = true;
                if (_popupNode != null && GodotObject.IsInstanceValid(_popupNode))
                    _popupNode.Show();
            }
        }
        
        /// <summary>
        /// Handler for the popup's CLOSE VIDEO button: dismisses with no reward signal.
        /// _timerActive is left set, but with processing off nothing counts until show resets all
        /// state.
        /// </summary>
        private void OnCloseVideoConfirmed()
        {
            if (_popupNode != null && GodotObject.IsInstanceValid(_popupNode))
                _popupNode.Hide();
            
            if (_ads.TryGetValue(_activeUid, out var ad))
            {
                if (ad.Ui != null && GodotObject.IsInstanceValid(ad.Ui))
                    ad.Ui.Hide();
            }
            EmitSignal(SignalName.on_rewarded_ad_dismissed_full_screen_content, _activeUid);
            SetProcess(false);
        }
        
        /// <summary>
        /// Handler for RESUME VIDEO: clearing the flag lets _Process continue from the elapsed time
        /// it had reached, not from zero.
        /// </summary>
        private void OnResumeVideoPressed()
        {
            _popupVisible = false;
            if (_popupNode != null && GodotObject.IsInstanceValid(_popupNode))
                _popupNode.Hide();
        }

        /// <summary>
        /// Returns a fresh uid. The ad starts hidden and gets its content only when show calls
        /// UpdateUi. Each call adds one CanvasLayer child to this node, and it stays there until
        /// destroy.
        /// </summary>
        public int create()
        {
            _uidCounter++;
            int uid = _uidCounter;
            
            // This black full-rect ColorRect is both the background and the root of all ad
            // content; UpdateUi later changes its color and fills it.
            var uiContainer = new ColorRect { Color = new Color(0, 0, 0) };
            uiContainer.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            uiContainer.Hide();
            
            var data = new AdData { Ui = uiContainer };
            _ads[uid] = data;
            
            // Layer 100 draws the ad above canvas layers with lower numbers, including the default
            // layer 0 that ordinary scene content draws on.
            var canvasLayer = new CanvasLayer { Layer = 100 };
            canvasLayer.AddChild(uiContainer);
            AddChild(canvasLayer);
            
            return uid;
        }

        /// <summary>
        /// Stores the ad unit id and emits the loaded signal after a 0.5-second one-shot SceneTree
        /// timer; an unknown uid returns quietly with no signal. show does not require load first,
        /// since it only checks that the uid exists.
        /// </summary>
        public void load(string adUnitId, Godot.Collections.Dictionary adRequestDictionary, Godot.Collections.Array keywords, int uid)
        {
            if (!_ads.TryGetValue(uid, out var ad)) return;
            ad.AdUnitId = adUnitId;
            
            ((SceneTree)Engine.GetMainLoop()).CreateTimer(0.5).Timeout += () => {
                // The lambda captures uid, so each timer reports the uid it was started for even
                // when several loads overlap.
                EmitSignal(SignalName.on_rewarded_ad_loaded, uid);
            };
        }

        /// <summary>
        /// Returns an empty string both for an unknown uid and for an ad that was created but never
        /// loaded, so callers cannot tell the two apart.
        /// </summary>
        public string get_ad_unit_id(int uid)
        {
            if (_ads.TryGetValue(uid, out var ad))
            {
                return ad.AdUnitId ?? "";
            }
            return "";
        }

        /// <summary>
        /// Rebuilds the whole ad layout for uid from scratch at the current viewport size and
        /// points the shared UI fields at the new nodes. show calls it before displaying the ad,
        /// and OnWindowSizeChanged calls it on every resize. Screen visibility and countdown text
        /// are then restored from the state flags, so a rebuild in the middle of an ad keeps the
        /// user where they were.
        /// </summary>
        private void UpdateUi(int uid)
        {
            if (!_ads.TryGetValue(uid, out var ad)) return;
            // Only containers made by create are ColorRects; for anything else the cast yields
            // null and the method does nothing.
            var container = ad.Ui as ColorRect;
            if (container == null || !GodotObject.IsInstanceValid(container)) return;
            
            var viewport = GetViewport();
            if (viewport == null) return;
            
            var screenSize = viewport.GetVisibleRect().Size;
            // Clamps each side to at least one pixel so a minimized or zero-sized window still
            // gives a positive scale.
            screenSize.X = Mathf.Max(1.0f, screenSize.X);
            screenSize.Y = Mathf.Max(1.0f, screenSize.Y);

            // Fits a 360x640 portrait design into the window by the tighter axis. 720x1280 gives
            // scale 2 and 1080x1920 gives 3. A 1920x1080 landscape window gives min(5.33, 1.6875)
            // = 1.6875, so the layout fits vertically.
            float scale = Mathf.Min(screenSize.X / 360f, screenSize.Y / 640f);
            // Fallback so later sizes never use a zero or negative multiplier.
            if (scale <= 0f) scale = 1f;
            
            // Clear existing children on window resize
            foreach (var child in container.GetChildren())
            {
                // QueueFree defers deletion to the end of the frame, so old and new children exist
                // side by side until then; the shared fields are overwritten below, and the
                // IsInstanceValid guards elsewhere cover anything that still refers to freed
                // nodes.
                child.QueueFree();
            }
            
            // Dark grey replaces the black set in create once content is built.
            container.Color = new Color(0.12f, 0.12f, 0.12f, 1);
            
            // Main Layout
            var vbox = new VBoxContainer();
            // Vertical stack of the top bar and the middle area with no gap between them; the
            // middle area takes the remaining height.
            vbox.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            vbox.AddThemeConstantOverride("separation", 0);
            container.AddChild(vbox);
            
            // 1. Top UI Bar
            var topBarMargin = new MarginContainer();
            // Every pixel size in this method is a 360x640 design value multiplied by scale and
            // rounded; at scale 1.6875 this 16-pixel margin becomes 27.
            topBarMargin.AddThemeConstantOverride("margin_left", (int)Mathf.Round(16 * scale));
            topBarMargin.AddThemeConstantOverride("margin_right", (int)Mathf.Round(16 * scale));
            topBarMargin.AddThemeConstantOverride("margin_top", (int)Mathf.Round(16 * scale));
            topBarMargin.AddThemeConstantOverride("margin_bottom", (int)Mathf.Round(8 * scale));
            vbox.AddChild(topBarMargin);
            
            var topBarRow = new Control();
            // Width 1 is only a minimum, because the row stretches to the margin's width. The
            // 40-unit height reserves room for the anchored children, since a plain Control does
            // not take its minimum size from its children.
            topBarRow.CustomMinimumSize = new Vector2(1, 40 * scale); // Height for counter row
            topBarMargin.AddChild(topBarRow);
            
            // Centered Mock Ad Banner
            var topbarPanel = new Panel();
            topbarPanel.CustomMinimumSize = new Vector2((int)Mathf.Round(65 * scale), (int)Mathf.Round(22 * scale));
            // Center anchors with growth in both directions keep the banner centered in the row at
            // its minimum size.
            topbarPanel.SetAnchorsPreset(Control.LayoutPreset.Center);
            topbarPanel.GrowHorizontal = Control.GrowDirection.Both;
            topbarPanel.GrowVertical = Control.GrowDirection.Both;
            var bannerStyle = new StyleBoxFlat { BgColor = new Color(0.2f, 0.2f, 0.2f, 0.8f) };
            bannerStyle.CornerRadiusTopLeft = (int)Mathf.Round(4 * scale);
            bannerStyle.CornerRadiusTopRight = (int)Mathf.Round(4 * scale);
            bannerStyle.CornerRadiusBottomLeft = (int)Mathf.Round(4 * scale);
            bannerStyle.CornerRadiusBottomRight = (int)Mathf.Round(4 * scale);
            topbarPanel.AddThemeStyleboxOverride("panel", bannerStyle);
            topBarRow.AddChild(topbarPanel);
            
            var bannerLabel = new Label { Text = "Mock Ad", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            bannerLabel.AddThemeColorOverride("font_color", Colors.White);
            // Font sizes are clamped to at least 1 so a very small scale never produces a zero
            // font size.
            bannerLabel.AddThemeFontSizeOverride("font_size", Mathf.Max(1, (int)Mathf.Round(11 * scale)));
            bannerLabel.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            topbarPanel.AddChild(bannerLabel);
            
            // Top-right counter and close X button container
            var rightControls = new HBoxContainer();
            rightControls.Alignment = BoxContainer.AlignmentMode.End;
            rightControls.AddThemeConstantOverride("separation", (int)Mathf.Round(8 * scale));
            // Anchored to the right middle of the row and growing leftwards, so showing the close
            // button widens the group toward the center instead of past the right edge.
            rightControls.SetAnchorsPreset(Control.LayoutPreset.CenterRight);
            rightControls.GrowHorizontal = Control.GrowDirection.Begin;
            rightControls.GrowVertical = Control.GrowDirection.Both;
            topBarRow.AddChild(rightControls);
            
            // Floating Counter Label
            var counterPanel = new PanelContainer();
            var counterStyle = new StyleBoxFlat { BgColor = new Color(0.2f, 0.2f, 0.2f, 0.8f) };
            counterStyle.CornerRadiusTopLeft = (int)Mathf.Round(12 * scale);
            counterStyle.CornerRadiusTopRight = (int)Mathf.Round(12 * scale);
            counterStyle.CornerRadiusBottomLeft = (int)Mathf.Round(12 * scale);
            counterStyle.CornerRadiusBottomRight = (int)Mathf.Round(12 * scale);
            counterPanel.AddThemeStyleboxOverride("panel", counterStyle);
            rightControls.AddChild(counterPanel);
            
            var counterMargin = new MarginContainer();
            counterMargin.AddThemeConstantOverride("margin_left", (int)Mathf.Round(12 * scale));
            counterMargin.AddThemeConstantOverride("margin_right", (int)Mathf.Round(12 * scale));
            counterMargin.AddThemeConstantOverride("margin_top", (int)Mathf.Round(4 * scale));
            counterMargin.AddThemeConstantOverride("margin_bottom", (int)Mathf.Round(4 * scale));
            counterPanel.AddChild(counterMargin);
            
            // The text is filled in by UpdateCountdownUi at the end of this method and on every
            // processed frame.
            _countdownLbl = new Label { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            _countdownLbl.AddThemeColorOverride("font_color", Colors.White);
            _countdownLbl.AddThemeFontSizeOverride("font_size", Mathf.Max(1, (int)Mathf.Round(11 * scale)));
            counterMargin.AddChild(_countdownLbl);
            
            // "X" close button
            _closeBtnNode = new Button();
            _closeBtnNode.CustomMinimumSize = new Vector2((int)Mathf.Round(24 * scale), (int)Mathf.Round(24 * scale));
            var xBtnStyle = new StyleBoxFlat { BgColor = new Color(0.2f, 0.2f, 0.2f, 0.8f) };
            xBtnStyle.CornerRadiusTopLeft = (int)Mathf.Round(12 * scale);
            xBtnStyle.CornerRadiusTopRight = (int)Mathf.Round(12 * scale);
            xBtnStyle.CornerRadiusBottomLeft = (int)Mathf.Round(12 * scale);
            xBtnStyle.CornerRadiusBottomRight = (int)Mathf.Round(12 * scale);
            _closeBtnNode.AddThemeStyleboxOverride("normal", xBtnStyle);
            _closeBtnNode.AddThemeStyleboxOverride("hover", xBtnStyle);
            _closeBtnNode.AddThemeStyleboxOverride("pressed", xBtnStyle);
            // An empty focus style stops the button from drawing a focus outline once it gains
            // focus.
            _closeBtnNode.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
            // Starts hidden; UpdateCountdownUi decides its visibility from the elapsed time and
            // the reward state.
            _closeBtnNode.Hide();
            rightControls.AddChild(_closeBtnNode);
            
            var xLabel = new Label { Text = "X", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            xLabel.AddThemeColorOverride("font_color", Colors.White);
            xLabel.AddThemeFontSizeOverride("font_size", Mathf.Max(1, (int)Mathf.Round(12 * scale)));
            xLabel.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            _closeBtnNode.AddChild(xLabel);
            
            // The handler is attached to each newly built button; the previous button goes away
            // with the old subtree.
            _closeBtnNode.Pressed += OnClosePressed;
            
            // 2. Middle Content Layer (occupies remaining vertical space)
            var middleMargin = new MarginContainer();
            // ExpandFill makes this area take all the vertical space the top bar leaves.
            middleMargin.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            middleMargin.AddThemeConstantOverride("margin_left", (int)Mathf.Round(16 * scale));
            middleMargin.AddThemeConstantOverride("margin_right", (int)Mathf.Round(16 * scale));
            middleMargin.AddThemeConstantOverride("margin_top", (int)Mathf.Round(8 * scale));
            middleMargin.AddThemeConstantOverride("margin_bottom", (int)Mathf.Round(24 * scale));
            vbox.AddChild(middleMargin);
            
            // A plain Control stacks the video screen and the end screen on top of each other,
            // both anchored full-rect. Only one is visible at a time, as chosen at the end of this
            // method and in OnRewardEarned.
            var middleStack = new Control();
            middleMargin.AddChild(middleStack);
            
            // ==========================================
            // VIDEO SCREEN
            // ==========================================
            _videoScreenNode = new VBoxContainer();
            _videoScreenNode.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            _videoScreenNode.AddThemeConstantOverride("separation", (int)Mathf.Round(16 * scale));
            middleStack.AddChild(_videoScreenNode);
            
            // App Details Card
            var appMargin = new PanelContainer();
            var transparentStyle = new StyleBoxEmpty();
            appMargin.AddThemeStyleboxOverride("panel", transparentStyle);
            _videoScreenNode.AddChild(appMargin);
            
            var appRow = new HBoxContainer();
            appRow.AddThemeConstantOverride("separation", (int)Mathf.Round(12 * scale));
            appMargin.AddChild(appRow);
            
            var icon = new TextureRect();
            icon.Texture = ResourceLoader.Load<Texture2D>("res://addons/admob/assets/icon-120.png");
            icon.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            icon.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
            icon.CustomMinimumSize = new Vector2((int)Mathf.Round(56 * scale), (int)Mathf.Round(56 * scale));
            appRow.AddChild(icon);
            
            var appInfo = new VBoxContainer();
            appInfo.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            appInfo.AddThemeConstantOverride("separation", (int)Mathf.Round(2 * scale));
            appRow.AddChild(appInfo);
            
            var appName = new Label { Text = "Google Ads" };
            appName.AddThemeColorOverride("font_color", Colors.White);
            appName.AddThemeFontSizeOverride("font_size", Mathf.Max(1, (int)Mathf.Round(16 * scale)));
            appInfo.AddChild(appName);
            
            var appTag = new Label { Text = "Congratulations!" };
            appTag.AddThemeColorOverride("font_color", new Color(0.7f, 0.7f, 0.7f));
            appTag.AddThemeFontSizeOverride("font_size", Mathf.Max(1, (int)Mathf.Round(12 * scale)));
            appInfo.AddChild(appTag);
            
            var gp = new HBoxContainer();
            gp.AddThemeConstantOverride("separation", (int)Mathf.Round(4 * scale));
            appInfo.AddChild(gp);
            
            var gpIcon = new TextureRect();
            gpIcon.Texture = ResourceLoader.Load<Texture2D>("res://addons/admob/assets/google_play_icon.svg");
            gpIcon.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            gpIcon.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
            gpIcon.CustomMinimumSize = new Vector2((int)Mathf.Round(10 * scale), (int)Mathf.Round(10 * scale));
            gp.AddChild(gpIcon);
            
            var gpLabel = new Label { Text = "Google Play" };
            gpLabel.AddThemeColorOverride("font_color", new Color(0.5f, 0.8f, 0.5f));
            gpLabel.AddThemeFontSizeOverride("font_size", Mathf.Max(1, (int)Mathf.Round(10 * scale)));
            gp.AddChild(gpLabel);
            
            // Ratings Row
            var rowLayout = new HBoxContainer();
            rowLayout.Alignment = BoxContainer.AlignmentMode.Center;
            rowLayout.AddThemeConstantOverride("separation", (int)Mathf.Round(24 * scale));
            _videoScreenNode.AddChild(rowLayout);
            
            // Rating column
            var ratingCol = new VBoxContainer();
            ratingCol.Alignment = BoxContainer.AlignmentMode.Center;
            var ratingHeader = new Label { Text = "RATINGS", HorizontalAlignment = HorizontalAlignment.Center };
            ratingHeader.AddThemeColorOverride("font_color", new Color(0.5f, 0.5f, 0.5f));
            ratingHeader.AddThemeFontSizeOverride("font_size", Mathf.Max(1, (int)Mathf.Round(9 * scale)));
            ratingCol.AddChild(ratingHeader);
            
            var ratingVal = new Label { Text = "4.4 ★★★★★", HorizontalAlignment = HorizontalAlignment.Center };
            ratingVal.AddThemeColorOverride("font_color", Colors.White);
            ratingVal.AddThemeFontSizeOverride("font_size", Mathf.Max(1, (int)Mathf.Round(11 * scale)));
            ratingCol.AddChild(ratingVal);
            rowLayout.AddChild(ratingCol);
            
            // Category column
            var catCol = new VBoxContainer();
            catCol.Alignment = BoxContainer.AlignmentMode.Center;
            var catHeader = new Label { Text = "CATEGORY", HorizontalAlignment = HorizontalAlignment.Center };
            catHeader.AddThemeColorOverride("font_color", new Color(0.5f, 0.5f, 0.5f));
            catHeader.AddThemeFontSizeOverride("font_size", Mathf.Max(1, (int)Mathf.Round(9 * scale)));
            catCol.AddChild(catHeader);
            
            var catVal = new Label { Text = "Business", HorizontalAlignment = HorizontalAlignment.Center };
            catVal.AddThemeColorOverride("font_color", Colors.White);
            catVal.AddThemeFontSizeOverride("font_size", Mathf.Max(1, (int)Mathf.Round(11 * scale)));
            catCol.AddChild(catVal);
            rowLayout.AddChild(catCol);
            
            // Developer column
            var devCol = new VBoxContainer();
            devCol.Alignment = BoxContainer.AlignmentMode.Center;
            var devHeader = new Label { Text = "DEVELOPER", HorizontalAlignment = HorizontalAlignment.Center };
            devHeader.AddThemeColorOverride("font_color", new Color(0.5f, 0.5f, 0.5f));
            devHeader.AddThemeFontSizeOverride("font_size", Mathf.Max(1, (int)Mathf.Round(9 * scale)));
            devCol.AddChild(devHeader);
            
            var devVal = new Label { Text = "Google LLC", HorizontalAlignment = HorizontalAlignment.Center };
            devVal.AddThemeColorOverride("font_color", Colors.White);
            devVal.AddThemeFontSizeOverride("font_size", Mathf.Max(1, (int)Mathf.Round(11 * scale)));
            devCol.AddChild(devVal);
            rowLayout.AddChild(devCol);
            
            // Center Art Placeholder
            var artPlaceholder = new Panel();
            artPlaceholder.CustomMinimumSize = new Vector2(1, 180 * scale);
            artPlaceholder.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            var artStyle = new StyleBoxFlat { BgColor = new Color(0.1f, 0.1f, 0.1f, 1f) };
            artPlaceholder.AddThemeStyleboxOverride("panel", artStyle);
            _videoScreenNode.AddChild(artPlaceholder);
            
            // Art background rows
            var artRow = new HBoxContainer();
            artRow.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            artRow.AddThemeConstantOverride("separation", 0);
            artPlaceholder.AddChild(artRow);
            
            // Seven equal-width color strips, each ExpandFill inside a zero-separation row, form
            // the backdrop behind the format image.
            Color[] artColors = { Colors.Yellow, Colors.Cyan, Colors.Green, Colors.Magenta, Colors.Red, Colors.Blue, Colors.DarkBlue };
            foreach (var c in artColors)
            {
                var colRect = new ColorRect { Color = c, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                artRow.AddChild(colRect);
            }
            
            // Added after the strip row, so it draws over the strips.
            var formatImageNode = new TextureRect();
            formatImageNode.Texture = ResourceLoader.Load<Texture2D>("res://addons/admob/assets/format-rewarded-interstitial.svg");
            formatImageNode.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            formatImageNode.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
            formatImageNode.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            artPlaceholder.AddChild(formatImageNode);
            
            var artIconAudio = new Label { Text = "🔊" };
            artIconAudio.AddThemeFontSizeOverride("font_size", Mathf.Max(1, (int)Mathf.Round(18 * scale)));
            // Absolute positions inside the art panel, scaled like everything else; at scale 2
            // both glyphs sit 32 pixels from the top, the audio glyph 32 pixels from the left and
            // the pause glyph 96.
            artIconAudio.Position = new Vector2(16 * scale, 16 * scale);
            artPlaceholder.AddChild(artIconAudio);
            
            var artIconPause = new Label { Text = "⏸" };
            artIconPause.AddThemeFontSizeOverride("font_size", Mathf.Max(1, (int)Mathf.Round(18 * scale)));
            artIconPause.Position = new Vector2(48 * scale, 16 * scale);
            artPlaceholder.AddChild(artIconPause);
            
            var desc = new Label { 
                Text = "The Google Ads mobile app helps you stay connected to your campaigns while on the go with your smartphone.", 
                HorizontalAlignment = HorizontalAlignment.Center, 
                AutowrapMode = TextServer.AutowrapMode.Word 
            };
            desc.AddThemeColorOverride("font_color", new Color(0.8f, 0.8f, 0.8f));
            desc.AddThemeFontSizeOverride("font_size", Mathf.Max(1, (int)Mathf.Round(11 * scale)));
            _videoScreenNode.AddChild(desc);
            
            var installBtn = new Button();
            // Width 1 is only a minimum; as a VBoxContainer child with the default fill flag, the
            // button spans the full width.
            installBtn.CustomMinimumSize = new Vector2(1, 36 * scale);
            var installBtnStyle = new StyleBoxFlat { BgColor = new Color(0.5f, 0.7f, 0.9f, 1f) };
            installBtnStyle.CornerRadiusTopLeft = (int)Mathf.Round(18 * scale);
            installBtnStyle.CornerRadiusTopRight = (int)Mathf.Round(18 * scale);
            installBtnStyle.CornerRadiusBottomLeft = (int)Mathf.Round(18 * scale);
            installBtnStyle.CornerRadiusBottomRight = (int)Mathf.Round(18 * scale);
            installBtn.AddThemeStyleboxOverride("normal", installBtnStyle);
            installBtn.AddThemeStyleboxOverride("hover", installBtnStyle);
            installBtn.AddThemeStyleboxOverride("pressed", installBtnStyle);
            installBtn.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
            _videoScreenNode.AddChild(installBtn);
            
            var installLabel = new Label { Text = "Install", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            installLabel.AddThemeColorOverride("font_color", new Color(0.1f, 0.1f, 0.1f));
            installLabel.AddThemeFontSizeOverride("font_size", Mathf.Max(1, (int)Mathf.Round(13 * scale)));
            installLabel.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            installBtn.AddChild(installLabel);
            
            // ==========================================
            // END SCREEN
            // ==========================================
            _endScreenNode = new VBoxContainer();
            // Centered vertically by the container's alignment, unlike the video screen, which
            // stacks from the top.
            _endScreenNode.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            _endScreenNode.Alignment = BoxContainer.AlignmentMode.Center;
            _endScreenNode.AddThemeConstantOverride("separation", (int)Mathf.Round(32 * scale));
            middleStack.AddChild(_endScreenNode);
            
            var endIcon = new TextureRect();
            endIcon.Texture = ResourceLoader.Load<Texture2D>("res://addons/admob/assets/icon-120.png");
            endIcon.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            endIcon.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
            endIcon.CustomMinimumSize = new Vector2(80 * scale, 80 * scale);
            endIcon.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            _endScreenNode.AddChild(endIcon);
            
            var endName = new Label { Text = "Google Ads", HorizontalAlignment = HorizontalAlignment.Center };
            endName.AddThemeColorOverride("font_color", Colors.White);
            endName.AddThemeFontSizeOverride("font_size", Mathf.Max(1, (int)Mathf.Round(22 * scale)));
            _endScreenNode.AddChild(endName);
            
            var endInstallBtn = new Button();
            // Unlike the video-screen button, this one uses ShrinkCenter with a 160-unit minimum
            // width, so it stays centered instead of spanning the width.
            endInstallBtn.CustomMinimumSize = new Vector2(160 * scale, 36 * scale);
            endInstallBtn.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            // Shares the same StyleBoxFlat instance as the video-screen install button, so
            // changing that style changes both buttons.
            endInstallBtn.AddThemeStyleboxOverride("normal", installBtnStyle);
            endInstallBtn.AddThemeStyleboxOverride("hover", installBtnStyle);
            endInstallBtn.AddThemeStyleboxOverride("pressed", installBtnStyle);
            endInstallBtn.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
            _endScreenNode.AddChild(endInstallBtn);
            
            var endInstallLabel = new Label { Text = "Install", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            endInstallLabel.AddThemeColorOverride("font_color", new Color(0.1f, 0.1f, 0.1f));
            endInstallLabel.AddThemeFontSizeOverride("font_size", Mathf.Max(1, (int)Mathf.Round(13 * scale)));
            endInstallLabel.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            endInstallBtn.AddChild(endInstallLabel);
            
            // ==========================================
            // CENTERED POPUP (Close Video?)
            // ==========================================
            _popupNode = new ColorRect { Color = new Color(0, 0, 0, 0.6f) };
            // Added to the container after the main vbox, so it draws over the whole ad, top bar
            // included, and its semi-transparent black dims what lies beneath. As a full-rect
            // control with the default mouse filter, it also keeps clicks from reaching the X
            // button underneath.
            _popupNode.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            container.AddChild(_popupNode);
            
            var popupBg = new Panel();
            // A Panel does not size itself from its children, so this minimum gives the box its
            // size; the center preset with two-way growth keeps the 250x150-unit box centered.
            popupBg.CustomMinimumSize = new Vector2(250 * scale, 150 * scale);
            popupBg.SetAnchorsPreset(Control.LayoutPreset.Center);
            popupBg.GrowHorizontal = Control.GrowDirection.Both;
            popupBg.GrowVertical = Control.GrowDirection.Both;
            var popupBgStyle = new StyleBoxFlat { BgColor = Colors.White };
            popupBgStyle.CornerRadiusTopLeft = (int)Mathf.Round(12 * scale);
            popupBgStyle.CornerRadiusTopRight = (int)Mathf.Round(12 * scale);
            popupBgStyle.CornerRadiusBottomLeft = (int)Mathf.Round(12 * scale);
            popupBgStyle.CornerRadiusBottomRight = (int)Mathf.Round(12 * scale);
            popupBg.AddThemeStyleboxOverride("panel", popupBgStyle);
            _popupNode.AddChild(popupBg);
            
            var popupMargin = new MarginContainer();
            popupMargin.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            popupMargin.AddThemeConstantOverride("margin_left", (int)Mathf.Round(16 * scale));
            popupMargin.AddThemeConstantOverride("margin_right", (int)Mathf.Round(16 * scale));
            popupMargin.AddThemeConstantOverride("margin_top", (int)Mathf.Round(16 * scale));
            popupMargin.AddThemeConstantOverride("margin_bottom", (int)Mathf.Round(16 * scale));
            popupBg.AddChild(popupMargin);
            
            var popupCol = new VBoxContainer();
            popupCol.Alignment = BoxContainer.AlignmentMode.Center;
            popupCol.AddThemeConstantOverride("separation", (int)Mathf.Round(12 * scale));
            popupMargin.AddChild(popupCol);
            
            var popupEmoji = new Label { Text = "🎁", HorizontalAlignment = HorizontalAlignment.Center };
            popupEmoji.AddThemeFontSizeOverride("font_size", Mathf.Max(1, (int)Mathf.Round(24 * scale)));
            popupCol.AddChild(popupEmoji);
            
            var popupTitle = new Label { Text = "Close Video?", HorizontalAlignment = HorizontalAlignment.Center };
            popupTitle.AddThemeColorOverride("font_color", new Color(0.1f, 0.1f, 0.1f));
            popupTitle.AddThemeFontSizeOverride("font_size", Mathf.Max(1, (int)Mathf.Round(15 * scale)));
            popupCol.AddChild(popupTitle);
            
            var popupDesc = new Label { Text = "You will lose your reward", HorizontalAlignment = HorizontalAlignment.Center };
            popupDesc.AddThemeColorOverride("font_color", new Color(0.4f, 0.4f, 0.4f));
            popupDesc.AddThemeFontSizeOverride("font_size", Mathf.Max(1, (int)Mathf.Round(11 * scale)));
            popupCol.AddChild(popupDesc);
            
            var popupButtons = new HBoxContainer();
            popupButtons.Alignment = BoxContainer.AlignmentMode.Center;
            popupButtons.AddThemeConstantOverride("separation", (int)Mathf.Round(16 * scale));
            popupCol.AddChild(popupButtons);
            
            var closeVideoBtn = new Button { Text = "CLOSE VIDEO" };
            closeVideoBtn.Flat = true;
            closeVideoBtn.AddThemeColorOverride("font_color", new Color(0.3f, 0.5f, 0.8f));
            closeVideoBtn.AddThemeFontSizeOverride("font_size", Mathf.Max(1, (int)Mathf.Round(11 * scale)));
            closeVideoBtn.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
            popupButtons.AddChild(closeVideoBtn);
            // Confirming here ends the ad with only the dismissed signal; resuming below keeps the
            // time already counted.
            closeVideoBtn.Pressed += OnCloseVideoConfirmed;
            
            var resumeVideoBtn = new Button { Text = "RESUME VIDEO" };
            var popupActionStyle = new StyleBoxFlat { BgColor = new Color(0.3f, 0.5f, 0.8f) };
            popupActionStyle.CornerRadiusTopLeft = (int)Mathf.Round(4 * scale);
            popupActionStyle.CornerRadiusTopRight = (int)Mathf.Round(4 * scale);
            popupActionStyle.CornerRadiusBottomLeft = (int)Mathf.Round(4 * scale);
            popupActionStyle.CornerRadiusBottomRight = (int)Mathf.Round(4 * scale);
            resumeVideoBtn.AddThemeStyleboxOverride("normal", popupActionStyle);
            resumeVideoBtn.AddThemeStyleboxOverride("hover", popupActionStyle);
            resumeVideoBtn.AddThemeStyleboxOverride("pressed", popupActionStyle);
            resumeVideoBtn.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
            resumeVideoBtn.AddThemeColorOverride("font_color", Colors.White);
            resumeVideoBtn.AddThemeFontSizeOverride("font_size", Mathf.Max(1, (int)Mathf.Round(11 * scale)));
            popupButtons.AddChild(resumeVideoBtn);
            resumeVideoBtn.Pressed += OnResumeVideoPressed;
            
            // Apply correct visibility for re-rendered state
            if (_rewardEarned)
            {
                // Visibility is set from state rather than left at defaults, so a resize after the
                // reward, or while the popup is open, rebuilds into the same screen.
                _videoScreenNode.Hide();
                _endScreenNode.Show();
            }
            else
            {
                _videoScreenNode.Show();
                _endScreenNode.Hide();
            }
            
            if (_popupVisible)
                _popupNode.Show();
            else
                _popupNode.Hide();
            
            // Fills in the label text and close-button visibility for the new nodes. Without it
            // the rebuilt label would stay empty until the next processed frame, and for good once
            // the reward is earned, because _Process then returns early.
            UpdateCountdownUi();
        }

        /// <summary>
        /// Starts the ad for uid: resets the shared countdown state, builds the layout, makes the
        /// container visible, emits the showed and impression signals, and turns on processing. An
        /// unknown uid or freed container does nothing and emits no signal. Showing a second uid
        /// moves all shared state to it; any container already showing stays visible but is no
        /// longer tracked.
        /// </summary>
        public void show(int uid)
        {
            if (_ads.TryGetValue(uid, out var ad) && ad.Ui != null && GodotObject.IsInstanceValid(ad.Ui))
            {
                _activeUid = uid;
                // Resets all four flags, so showing the same uid again starts a full eight-second
                // countdown.
                _timeElapsed = 0f;
                _timerActive = true;
                _rewardEarned = false;
                _popupVisible = false;
                
                // The layout is built before Show, so the container never appears empty.
                UpdateUi(uid);
                ad.Ui.Show();
                EmitSignal(SignalName.on_rewarded_ad_showed_full_screen_content, uid);
                EmitSignal(SignalName.on_rewarded_ad_impression, uid);
                SetProcess(true);
            }
        }

        public void set_server_side_verification_options(int uid, Godot.Collections.Dictionary options)
        {
        }

        /// <summary>
        /// Frees the ad's nodes and forgets its uid; an unknown uid is ignored, so a second destroy
        /// of the same uid has no further effect.
        /// </summary>
        public void destroy(int uid)
        {
            if (_ads.TryGetValue(uid, out var ad))
            {
                // Frees the CanvasLayer parent that create made, which takes the container and all
                // its content with it; QueueFree delays the actual deletion to the end of the
                // frame.
                if (ad.Ui != null && GodotObject.IsInstanceValid(ad.Ui))
                    ad.Ui.GetParent().QueueFree();
                    
                _ads.Remove(uid);
                // Only destroying the active ad resets _activeUid and processing; destroying any
                // other uid leaves a running countdown untouched.
                if (_activeUid == uid)
                {
                    _activeUid = -1;
                    SetProcess(false);
                }
            }
        }
        
        /// <summary>
        /// Returns a new dictionary of fixed placeholder values for any uid, including ones never
        /// created; the nested dictionaries are empty.
        /// </summary>
        public Godot.Collections.Dictionary get_response_info(int uid)
        {
            var info = new Godot.Collections.Dictionary();
            info.Add("response_id", "mock_response_id");
            info.Add("mediation_adapter_class_name", "MockAdapter");
            info.Add("adapter_responses", new Godot.Collections.Dictionary());
            info.Add("loaded_adapter_response_info", new Godot.Collections.Dictionary());
            info.Add("response_extras", new Godot.Collections.Dictionary());
            return info;
        }

        /// <summary>
        /// Per-ad record kept in _ads; the countdown state lives on the plugin itself, not here.
        /// </summary>
        private class AdData
        {
            /// <summary>
            /// The full-rect ColorRect from create, held as a Control; its parent is the
            /// CanvasLayer that destroy frees.
            /// </summary>
            public Godot.Control Ui;
            /// <summary>
            /// Null until load runs; get_ad_unit_id turns null into an empty string.
            /// </summary>
            public string AdUnitId;
        }
    }
}
