// Left out of the build (see README.md, "Files left out of the build"): a part of Main.Startup.cs that
// nothing calls and that belongs to another version (MapInfo.Region/Tags/Difficulty,
// TutorialLesson.Map, I18n.Active/Pick); kept here as it was.
using System;
using System.Linq;
using Selmeza.Core;
using Godot;

namespace Selmeza.Native;

public partial class Main : Node2D
{
    private void AddSharedCatalog(bool tutorials)
    {
        if (tutorials)
        {
            foreach (var lesson in Tutorials.Lessons)
            {
                var card = Button(_panel, (_prefs.CompletedTutorials.Contains(lesson.Id) ? "✓ " : "") + lesson.Name, () => Start(new() { Map = lesson.Map }));
                card.TooltipText = lesson.Topic + "\n" + lesson.Summary;
            }
        }
        else
        {
            var search = Entry(_panel, "", Loc.T("godot.main.atlas.search"));
            var list = new VBoxContainer();
            _panel.AddChild(list);
            var maps = MapCatalog.Maps.Where(m => m.Kind != "procedural").ToArray();
            void Filter(string query)
            {
                Clear(list);
                foreach (var map in maps.Where(m => m.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || m.Region.Contains(query, StringComparison.OrdinalIgnoreCase) || m.Tags.Any(t => t.Contains(query, StringComparison.OrdinalIgnoreCase))))
                    Label(list, $"{map.Name} · {string.Join(' ', Enumerable.Repeat("★", Math.Clamp(map.Difficulty, 1, 5)))} · {(_multiplayer ? Loc.T("welcome.mode.disabled.online") : string.Format(new System.Globalization.CultureInfo(I18n.Active.Name), I18n.Pick("{0} moves", "{0} movimientos", "{0} Züge", "{0} mouvements"), _monetization.StartingCharges))}");
            }
            search.TextChanged += Filter;
            Filter("");
        }
    }
}
