/*
 * Copies the journal to the clipboard and lays out HUD controls: placing each at an explicit
 * position, sized by default to its combined minimum size, right-aligning against the layout width
 * and capping the cards strip at a width limit. MeasureNatural sizes labels from their font and
 * text, and horizontal boxes from their measured children. TerritoryBar draws one proportional
 * coloured segment per nonzero share, with a gold marker under the owner's. CommandContextKey
 * gathers screen, panel, locale and room values into one record struct.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Selmeza.Contracts;
using Selmeza.Core;
using Godot;

namespace Selmeza.Native;

[Godot.ScriptPathAttribute("res://Scripts/Main.cs")]
public partial class Main : Node2D
{
    /// <summary>
    /// Nothing is copied when Current is null; without a room clock mode, the localized multiplayer
    /// title is used.
    /// </summary>
    private void CopyJournalToClipboard() { var state = Current; if(state is not null) DisplayServer.ClipboardSet(GamePresentation.JournalText(state,_multiplayer ? _network.Room?.Clock.Mode ?? Loc.T("godot.main.multiplayer.title") : Loc.T("godot.main.single_player"))); }
    internal static Vector2 MinSize(Control c) { return c.GetCombinedMinimumSize(); }
    /// <summary>
    /// A negative width or height falls back to the minimum size, so w=-1 with a 120x30 minimum
    /// gives width 120.
    /// </summary>
    internal static void PlaceControl(Control c,float x,float y,float w=-1,float h=-1) { if(c is null) return; var d=MinSize(c); c.Position=new(x,y); c.Size=new(w<0?d.X:w,h<0?d.Y:h); }
    /// <summary>
    /// A null control yields 0; otherwise the right edge sits r pixels inside the layout, e.g. 800
    /// wide, r=10, minimum 100 gives 690.
    /// </summary>
    private float RightAlignedX(Control? c,float r,ref HudLayoutScope layout) => c is null?0:layout.size.X-r-MinSize(c).X;
    /// <summary>
    /// The strip never grows wider than the limit; when the row overflows in the portrait form, eight extra
    /// pixels of height are reserved below the cards.
    /// </summary>
    private void FitHudCards(float limit,ref HudLayoutScope layout) { if(_hudCards is null||_hudCardsRow is null) return; var rowSize=MinSize(_hudCardsRow); bool overflow=rowSize.X>limit; _hudCards.CustomMinimumSize=new(Mathf.Max(0,Mathf.Min(rowSize.X,limit)),rowSize.Y+(overflow&&layout.form==HudForm.Portrait?8:0)); }
    internal static Vector2 MeasureNatural(Control control)
    {
        if(control is Label label)
        {
            var font = label.GetThemeFont("font");
            int size = label.GetThemeFontSize("font_size");
            var measured = font.GetStringSize(label.Text,HorizontalAlignment.Left,-1,size);
            // The height is the font's line height rounded up, so empty text still measures one
            // line tall.
            measured.Y = Mathf.Ceil(font.GetHeight(size));
            return measured;
        }
        if(control is HBoxContainer box)
        {
            var children = box.GetChildren().OfType<Control>().Select(MeasureNatural).ToArray();
            // With widths 40 and 60 and separation 4, the width is 104; the height is the tallest
            // child's.
            return new(children.Sum(v=>v.X)+Math.Max(0,children.Length-1)*box.GetThemeConstant("separation"),children.Length==0?0:children.Max(v=>v.Y));
        }
        return control.GetCombinedMinimumSize();
    }
    private class TerritoryBar : Control
    {
        public (Color Color,int Count,bool Owner)[] Shares=Array.Empty<(Color,int,bool)>();
        public override void _Draw()
        {
            var shares=Shares.Where(s=>s.Count>0).ToArray(); if(shares.Length==0) return;
            // Two pixels per gap are removed before splitting, so width 100 with counts 1 and 3
            // gives 98 available and segments of 24.5 and 73.5.
            int total=shares.Sum(s=>s.Count); float available=Size.X-2*(shares.Length-1), x=0;
            foreach(var share in shares)
            {
                float width=available*share.Count/total; DrawRect(new(x,0,width,5),share.Color);
                // The triangle's tip is at y=8 and its base at y=13, just below the 5-pixel bar.
                if(share.Owner) { float center=x+width/2; DrawColoredPolygon(new Vector2[]{new(center-4,13),new(center+4,13),new(center,8)},Ui.GoldHi); }
                x+=width+2;
            }
        }
        /// <summary>
        /// Segment widths depend on Size.X, so a resize needs a redraw.
        /// </summary>
        public override void _Notification(int what) { if(what==NotificationResized) QueueRedraw(); }
    }
    /// <summary>
    /// Record struct equality compares every field, so two keys are equal only when all of these
    /// values match.
    /// </summary>
    private readonly record struct CommandContextKey(string Screen,bool Menu,string? Selected,string? Province,string Tool,int Level,
        bool RecruitExpanded,bool EconomyOpen,bool CoachOpen,bool HostControlsOpen,bool RoomChatOpen,bool Muted,string Locale,int ResponsiveBucket,int Viewer,
        bool Acting,bool Pending,bool Leader,string? Address,string? RoomId,string? RoomStatus,string? Mode,bool? Paused,int? TurnSeconds);
}
