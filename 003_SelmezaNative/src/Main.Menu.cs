/*
 * Builds the title menu and lays it out. ShowMenu saves, turns off local play, hides the board,
 * refills the panel with operations, rebuilds the footer row and then calls Layout. LayoutTitle
 * places the brand, footer, card shell, chart and backdrop using the UI size and safe insets, and
 * does nothing more unless the screen is "menu".
 */
using Godot;
using System.Linq;
using Selmeza.Core;

namespace Selmeza.Native;

public partial class Main : Node2D {
	void FooterLink(Node parent, string glyph, string text, System.Action action, bool arrow = false) {
		// Hover and pressed styleboxes are transparent and the text and icon colors are muted, so
		// the link looks flat in every state.
		var b=Ui.Style(new Button { Text=text.ToUpper(), Icon=Ui.Glyph(glyph), CustomMinimumSize=new(0,40), MouseDefaultCursorShape=Control.CursorShape.PointingHand }, Ui.Tone.Icon);
		b.AddThemeStyleboxOverride("hover",Ui.Flat(Colors.Transparent));b.AddThemeStyleboxOverride("pressed",Ui.Flat(Colors.Transparent));b.AddThemeStyleboxOverride("hover_pressed",Ui.Flat(Colors.Transparent));b.AddThemeFontOverride("font",Ui.Face(600,85,1,0));b.AddThemeFontSizeOverride("font_size",13);
		b.AddThemeConstantOverride("icon_max_width",16);b.AddThemeConstantOverride("h_separation",9);
		foreach(var color in new[] { "font_color","font_focus_color","icon_normal_color","icon_focus_color" }) b.AddThemeColorOverride(color,Ui.Muted);
		b.Pressed+=action;
		parent.AddChild(b);
		// The arrow tail only appears on screens wider than 800. The minimum width grows by 25 to
		// make room for the 16-wide tail at the right edge, and hovering tints the tail with the
		// ink color.
		if(arrow && UiSize.X>800) {
			var tail=Ui.GlyphRect(b,"ArrowRight",16,Ui.Muted);tail.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterRight);tail.OffsetLeft=-16;tail.OffsetRight=0;tail.OffsetTop=-8;tail.OffsetBottom=8;
			b.AddThemeConstantOverride("h_separation",9);b.CustomMinimumSize=new(b.GetCombinedMinimumSize().X+25,40);b.Alignment=HorizontalAlignment.Left;
			b.MouseEntered+=()=>tail.Modulate=Ui.Ink;b.MouseExited+=()=>tail.Modulate=Ui.Muted;
		}
	}

	void ShowMenu() {
		// When returning to the editor, this jumps straight there and skips the save and all menu
		// setup.
		if(_editorReturn) { ShowEditor();return; }
		Save();
		_menu=true;
		_timeline = _playing = false;
		_local.SetEnabled(false);
		_board.Visible=false;
		SetSurface("menu");
		Clear(_panel);
		_panel.AddThemeConstantOverride("separation",2);
		Brand(true);
		// A save counts if there is live local state or a stored save file, and Continue is
		// offered only then.
		var hasSave=_local.State!=null || _storage.Read(SaveFile)!=null;
		_menuHasSave=hasSave;
		if(hasSave) Operation("Timewarp",Loc.T("godot.game.menu.continue.title"),Continue,true);
		Operation("Cluster",Loc.T("godot.game.menu.uncharted.title"),ShowGenerator);
		Operation("Constellation",Loc.T("godot.game.atlas.title"),ShowAtlas);
		Operation("res://Assets/UI/versus.svg",Loc.T("godot.game.menu.multiplayer.title"),ShowMultiplayer);
		Operation("Ship",Loc.T("godot.game.training.title"),ShowTraining);
		Clear(_bottom);
		var links=new HBoxContainer { SizeFlagsHorizontal=Control.SizeFlags.ExpandFill };
		links.AddThemeConstantOverride("separation",UiSize.X<=800 ? 16 : 25);
		_bottom.AddChild(links);
		FooterLink(links,"Ship",Loc.T("godot.game.common.field_guide"),ShowHelp,true);FooterLink(links,"Settings",Loc.T("godot.game.common.settings"),ShowSettings);
		if(CanQuit && UiSize.X>800) FooterLink(links,"X",Loc.T("godot.game.common.quit"),()=>{ Save();_storage.SavePreferences(_prefs);GetTree().Quit(); });
		// This expanding spacer ignores the mouse and pushes the language choice to the right end
		// of the row.
		links.AddChild(new Control { SizeFlagsHorizontal=Control.SizeFlags.ExpandFill,MouseFilter=Control.MouseFilterEnum.Ignore });
		LanguageChoice(links,false);
		Layout();
	}
	void LayoutTitle() {
		_menuShade.Visible=_menuFloor.Visible=_screen=="menu";
		if(_screen!="menu") return;
		var size=UiSize;bool phone=size.X<=800;var insets=SafeInsets();
		float sideX=phone ? 16 : Mathf.Clamp(size.X*0.04f,25,78);
		// On phones the top is Max(16, insets.Top) minus insets.Top. With a 10 inset this gives 6,
		// so the brand sits 16 from the physical edge; with an inset of 16 or more it gives 0.
		float top=phone ? Mathf.Max(16,insets.Top)-insets.Top : CompactLandscape ? 18 : 30;
		float bottomPad=phone ? Mathf.Max(12,insets.Bottom)-insets.Bottom : 20;
		_brand.Position=new(sideX,top);
		// The footer height is at least 44, or the first child's minimum height if that is larger.
		float linksH=_bottom.GetChildCount()>0 && _bottom.GetChild(0) is Control child ? Mathf.Max(44,child.GetCombinedMinimumSize().Y) : 44;_bottom.Position=new(sideX,size.Y-bottomPad-linksH);_bottom.Size=new(size.X-sideX*2,linksH);
		float gap=phone ? 12 : CompactLandscape ? 14 : 28,cardW=phone ? size.X-sideX*2 : Mathf.Min(410,size.X-sideX*2),cardH=_panel.GetCombinedMinimumSize().Y;
		var topLimit=top+_brand.Size.Y+gap+(phone||CompactLandscape?0:22);var bottomLimit=_bottom.Position.Y-gap-(phone||CompactLandscape?0:14);
		// A portrait phone pins the card to the bottom of the free space; otherwise it is
		// centered. With availableH 500 and cardH 300, the offset is 200 or 100. Max(0) stops a
		// tall card from rising above topLimit.
		float availableH=Mathf.Max(44,bottomLimit-topLimit);_shell.Position=new(sideX,topLimit+Mathf.Max(0,phone && size.Y>size.X ? availableH-cardH : (availableH-cardH)/2));_shell.Size=new(cardW,Mathf.Min(availableH,cardH));
		_menuChart.Visible=_screen=="menu" && size.X>760;
		var chartW=Mathf.Min(1000,size.X*0.8f);
		_menuChart.Position=new(size.X*0.32f,size.Y*0.1f);_menuChart.Size=new(chartW,size.Y*0.85f);_menuChart.Modulate=new(1,1,1,.8f);
		var screen=GetViewport().GetVisibleRect().Size/InterfaceScale;
		// Shade and floor are moved back by the insets so they cover the whole visible screen,
		// measured in interface-scaled units.
		_menuShade.Position=-new Vector2(insets.Left,insets.Top);_menuShade.Size=screen;
		_menuFloor.Position=-new Vector2(insets.Left,insets.Top);_menuFloor.Size=screen;
	}
}
