using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selmeza.Core;

/// <summary>
/// Обучающие миры из каталога библиотеки. Шкатулка перечисляет уроки, Advance продвигает
/// пройденные этапы, а ScriptedTurn разыгрывает ход противника по сценарию урока.
/// </summary>
public static class Tutorials
{
    // id и состав заданий остаются в tutorials.json, а имя, предмет, сводка и пояснение
    // шага берутся из перевода. Нет перевода — свой текст JSON.

    static TutorialLesson Localized(TutorialLesson l) =>
        new()
        {
            Id = l.Id,
            Name = Loc.Text($"content.tutorial.{l.Id}.name", l.Name),
            Topic = Loc.Text($"content.tutorial.{l.Id}.topic", l.Topic),
            Summary = Loc.Text($"content.tutorial.{l.Id}.summary", l.Summary),
            Tiles = l.Tiles,
            Bots = l.Bots,
            Steps = l.Steps.Select((s, i) => new TutorialInstruction
            {
                Title = Loc.Text($"content.tutorial.{l.Id}.step.{i}.title", s.Title),
                Text = Loc.Text($"content.tutorial.{l.Id}.step.{i}.text", s.Text),
                Highlights = s.Highlights,
                Focus = s.Focus,
                Action = s.Action,
            }).ToList(),
        };

    /// <summary>
    /// The catalog is parsed once, on first use, and shared by every later call.
    /// </summary>
    static readonly System.Lazy<List<TutorialLesson>> lessons = new(() =>
        JsonSerializer.Deserialize(MapCatalog.ReadResource("tutorials.json"), CoreJsonContext.Default.ListTutorialLesson)!);

    /// <summary>Все обучающие миры на языке текущего перевода.</summary>
    public static IReadOnlyList<TutorialLesson> Lessons => lessons.Value.Select(Localized).ToList();

    /// <summary>
    /// Each lookup returns a fresh translated copy, so changing the result never alters the cached
    /// catalog.
    /// </summary>
    public static TutorialLesson? Find(string id) =>
        lessons.Value.Find(l => l.Id == id) is { } lesson ? Localized(lesson) : null;

    /// <summary>Текущий шаг наблюдателя, либо null вне обучения и после его конца.</summary>
    public static TutorialInstruction? Step(GameState state) =>
        state.Tutorial is { } progress && Find(progress.Id) is { } lesson
            ? lesson.Steps.ElementAtOrDefault(progress.Step)
            : null;

    /// <summary>Новый мир шаблона привязан к выбранному уроку: его полю и двум участникам.</summary>
    internal static void Initialize(GameState state, TutorialLesson lesson)
    {
        state.Seed = lesson.Id;
        foreach (var spec in lesson.Tiles)
        {
            var q = spec["q"]!.GetValue<double>();
            var r = spec["r"]!.GetValue<double>();
            var key = GameEngine.TileKey(q, r);
            // A tile already present is kept and patched, so fields the spec leaves out survive.
            state.Tiles[key] = state.Tiles.GetValueOrDefault(key) ?? new Tile
            {
                Id = key,
                Q = q,
                R = r,
                Variation = (int)(Math.Abs(q * 7 + r) % 4),
            };
            // Every spec field overwrites the tile through its JSON form, including q and r.
            // Values are cloned so the shared catalog nodes are never attached to this state.
            var patched = JsonSerializer.SerializeToNode(state.Tiles[key], CoreJsonContext.Default.Tile)!.AsObject();
            foreach (var (name, value) in spec)
                patched[name] = value?.DeepClone();
            state.Tiles[key] = JsonSerializer.Deserialize(patched, CoreJsonContext.Default.Tile)!;
        }
        // The order is rebuilt after all tiles, so tiles added by the lesson are included.
        state.TileOrder = state.Tiles.Keys.ToList();
        state.Map = lesson.Id;
        state.MapName = lesson.Name;
        // The lesson keeps two players, the learner with Id 0 and one rival.
        state.Players = state.Players.Take(2).ToList();
        foreach (var p in state.Players)
        {
            p.Kind = p.Id == 0 ? "human" : "bot";
            if (p.Id != 0) p.Name = Loc.T("content.tutorial.rival_name");
        }
        state.Tutorial = new TutorialProgress { Id = lesson.Id };
        state.Log = [new JournalEntry { Key = "content.tutorial.intro_log",
            Args = [lesson.Name, lesson.Summary],
            Text = Loc.T("content.tutorial.intro_log", lesson.Name, lesson.Summary), Round = 1 }];
    }

    /// <summary>Запрет ученику действовать после конца урока и продолжать вне теоретического шага.</summary>
    public static string? ActionError(GameState state, int player, GameAction action) =>
        state.Tutorial is null || player != 0 || action.Type == "undo"
            ? null
            : Step(state) is not { } next || state.Tutorial.Completed
                ? "content.tutorial.error.complete"
                : action.Type == "tutorialContinue" && next.Action.Type != "tutorialContinue"
                    ? "content.tutorial.error.nothing_to_continue"
                    : null;

    /// <summary>
    /// The step counts only when the action itself produced the result. Continue and undo must
    /// match the action type, and end of turn must change TurnId. Any other kind needs a target
    /// tile that exists after the action.
    /// </summary>
    static bool Reached(GameState before, GameState after, TutorialInstruction step, GameAction action)
    {
        var target = step.Action;
        switch (target.Type)
        {
            case "tutorialContinue":
                return action.Type == "tutorialContinue";
            case "undo":
                return action.Type == "undo";
            case "endTurn":
                return after.TurnId != before.TurnId;
        }
        if (target.To is null)
            return false;
        var was = System.Collections.Generic.CollectionExtensions.GetValueOrDefault(before.Tiles, target.To);
        var tile = System.Collections.Generic.CollectionExtensions.GetValueOrDefault(after.Tiles, target.To);
        if (tile is null)
            return false;
        // Шаг засчитывает только новое исполнение: клетка, уже бывшая такой до действия, не в счёт.
        return target.Type switch
        {
            "move" or "recruit" or "dread" or "land" =>
                tile.Owner == 0 && tile.Unit is not null && tile.Unit.Level >= target.Level
                && (was is null || was.Owner != 0 || was.Unit is null || tile.Unit.Level > was.Unit.Level),
            "tower" or "town" =>
                tile.Owner == 0 && tile.Building == target.Type && was?.Building != target.Type,
            "present" =>
                tile.Objects.Any(o => o.Type == "present")
                && (was is null || !was.Objects.Any(o => o.Type == "present")),
            _ => false,
        };
    }

    /// <summary>Шаг уже исполнен на поле: его действие движок больше не принимает, а клетка
    /// уже в нужном виде.</summary>
    static bool Overtaken(GameState after, TutorialInstruction step) =>
        after.ActivePlayer == 0 && step.Action.Type is not ("tutorialContinue" or "undo" or "endTurn")
        && step.Action.To is not null
        && GameEngine.ActionError(after, 0, step.Action) is not null
        && System.Collections.Generic.CollectionExtensions.GetValueOrDefault(after.Tiles, step.Action.To) is { } tile
        && step.Action.Type switch
        {
            "move" or "recruit" or "dread" or "land" =>
                tile.Owner == 0 && tile.Unit is not null && tile.Unit.Level >= step.Action.Level,
            "tower" or "town" => tile.Owner == 0 && tile.Building == step.Action.Type,
            "present" => tile.Objects.Any(o => o.Type == "present"),
            _ => false,
        };

    /// <summary>Принятое движком действие продвигает указатель урока: действие ученика
    /// засчитывает текущий шаг и пропускает уже исполненные, а ход скриптованного
    /// противника отмечает его место в сценарии (BotTurnId/BotActionIndex).</summary>
    internal static GameState Advance(GameState before, GameState after, int player, GameAction action)
    {
        if (before.Tutorial is not { } progress || progress.Completed)
            return after;
        if (player != 0)
        {
            // A bot action records the turn it belongs to and counts actions taken so far in that
            // turn; a later turn restarts the count from 1. Its end of turn clears both, so
            // ScriptedTurn replays the next round's script from the start.
            after.Tutorial!.BotTurnId = action.Type != "endTurn" ? before.TurnId : null;
            after.Tutorial.BotActionIndex = action.Type != "endTurn"
                ? (progress.BotTurnId == before.TurnId ? progress.BotActionIndex : 0) + 1
                : 0;
            return after;
        }
        // An undo only counts toward progress when the current step asks for one; any other undo
        // leaves the pointer where it was.
        if (action.Type == "undo" && Step(before)?.Action.Type is not "undo")
            return after;
        var lesson = Find(progress.Id)!;
        var step = progress.Step;
        if (step < lesson.Steps.Count && Reached(before, after, lesson.Steps[step], action))
            step++;
        // Шаги, уже исполненные на поле, пропускаются.
        while (step < lesson.Steps.Count && Overtaken(after, lesson.Steps[step]))
            step++;
        // Bot bookkeeping is copied from the earlier progress so that a learner action never
        // shifts the opponent's place in its script.
        after.Tutorial = new TutorialProgress
        {
            Id = progress.Id,
            Step = step,
            Completed = step == lesson.Steps.Count,
            BotTurnId = progress.BotTurnId,
            BotActionIndex = progress.BotActionIndex,
        };
        return after;
    }

    /// <summary>Ход скриптованного противника в текущем круге: остаток его сценария с места,
    /// где он остановился, без команд, которые движок не принимает, и с завершающим концом
    /// хода. Вне обучения — null.</summary>
    public static List<GameAction>? ScriptedTurn(GameState state)
    {
        if (state.Tutorial is not { } progress || Find(progress.Id) is not { } lesson)
            return null;
        // A round with no script still yields a turn that only ends.
        var script = lesson.Bots.GetValueOrDefault(state.Round) ?? [new GameAction { Type = "endTurn" }];
        // The skip count applies only in the turn where the bot stopped; in a new turn the script
        // is read from its first action.
        var remaining = script.Skip(progress.BotTurnId == state.TurnId ? progress.BotActionIndex : 0)
            .Select(a => GameEngine.CopyAction(a));
        // Команды, которые движок уже не принимает, пропускаются.
        var actions = new List<GameAction>();
        // Each command is checked against the state produced by the commands kept before it, so a
        // rejected one is dropped without breaking those after it.
        var simulated = state;
        foreach (var action in remaining)
        {
            // A scripted end of turn stops the replay; exactly one end of turn is appended below
            // whether or not the script has one.
            if (action.Type == "endTurn") break;
            if (GameEngine.ActionError(simulated, simulated.ActivePlayer, action) is not null) continue;
            actions.Add(action);
            simulated = GameEngine.ApplyAction(simulated, simulated.ActivePlayer, action);
        }
        actions.Add(new GameAction { Type = "endTurn" });
        return actions;
    }
}
