/*
 * Wraps a game session that is replaced, never edited, for a native front end. Human moves enter
 * through Dispatch, while Tick drives non-human turns: it clones the state, plans on a background
 * task, then replays the planned actions one per delay. Planner results reach the caller's thread
 * only through a concurrent queue that Tick drains first, so Tick must be called regularly.
 * Session replacements call Invalidate, which bumps a generation counter so late results are
 * dropped. Changed fires after each change with the applied action or null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Selmeza.Core;

namespace Selmeza.Native;

public sealed class CoreSession {
  /// <summary>
  /// Each entry carries the generation and state hash captured when planning began, plus either a
  /// plan or an error message and the elapsed milliseconds.
  /// </summary>
  readonly ConcurrentQueue<(long Generation, string Hash, BotPlan? Plan, string? Error, double Seconds)> _results = new();
  readonly Queue<GameAction> _playback = new();
  /// <summary>
  /// Caps the gap between replayed actions at 2.5 seconds divided by the plan length, so a
  /// 10-action plan waits at most 0.25 seconds per step.
  /// </summary>
  double _planCap = double.MaxValue;
  long _generation;
  double _untilAction;
  bool _enabled = true;
  public NativeAnalytics? Analytics { get; set; }
  /// <summary>
  /// Any exception thrown by analytics is swallowed, so reporting cannot break play.
  /// </summary>
  void Observe(Action<NativeAnalytics> action) { try { if (Analytics is {} analytics) action(analytics); } catch { } }
  public GameSession Session { get; private set; } = null!;
  public GameState State => Session?.State;
  public bool Planning { get; private set; }
  public bool RivalAction { get; private set; }
  public bool BotsActive => _enabled && State is { Winner: null } state && state.Tutorial?.Completed != true && state.Players[state.ActivePlayer].Kind != "human";
  public bool Hurry { get; set; }
  public double LastBotMilliseconds { get; private set; }
  public int LastBotCandidates { get; private set; }
  public event Action<GameAction?>? Changed;
  public event Action<string>? Error;
  public string Difficulty { get; set; } = "standard";
  public void SetEnabled(bool enabled) => _enabled = enabled;
  /// <summary>
  /// Raising the generation makes every queued or running plan stale. Clearing playback stops
  /// actions that were planned against the old session.
  /// </summary>
  void Invalidate() { _generation++; Planning = false; _playback.Clear(); }
  public void New(GameOptions options, bool restarted = false, int charges = 3) { Invalidate(); Session = GameEngine.CreateSession(options, true); if (charges != 3) Session = TimelineEngine.WithCharges(Session, charges); Observe(a => a.Start(Session, options, restarted)); Changed?.Invoke(null); }
  public void Restart(GameOptions options, int charges) { if (Session is null) return; Invalidate(); Session = GameEngine.RestartSession(Session); if (charges != 3) Session = TimelineEngine.WithCharges(Session, charges); Observe(a => a.Start(Session, options, true)); Changed?.Invoke(null); }
  public void Load(string json) { var loaded = GameEngine.RecoverSavedSession(CoreJson.DeserializeSession(json)); Invalidate(); Session = loaded; Changed?.Invoke(null); }
  /// <summary>
  /// Returns false without calling Apply while a plan is pending or replaying, or when the active
  /// player is not human.
  /// </summary>
  public bool Dispatch(GameAction action) { if (Session is null || !_enabled || Planning || _playback.Count > 0 || Session.State.Players[Session.State.ActivePlayer].Kind != "human") return false; return Apply(action); }
  /// <summary>
  /// Unlike Apply, this acts for the given player rather than the active one and does not catch
  /// engine exceptions.
  /// </summary>
  public void Surrender(int player) { if (Session is null) return; var next = GameEngine.Dispatch(Session, player, new GameAction { Type = "surrender" }); Invalidate(); Session = next; Observe(a => a.Accepted(next, player, new GameAction { Type = "surrender" })); Changed?.Invoke(new GameAction { Type = "surrender" }); }
  /// <summary>
  /// Only argument and invalid-operation exceptions are treated as rejected moves and reported
  /// through Error. Other exceptions propagate.
  /// </summary>
  bool Apply(GameAction action) { try { var actor = Session.State.ActivePlayer; Session = GameEngine.Dispatch(Session, actor, action); Observe(a => a.Accepted(Session, actor, action)); Changed?.Invoke(action); return true; } catch (Exception e) when (e is ArgumentException or InvalidOperationException) { Error?.Invoke(e.Message); return false; } }
  /// <summary>
  /// A rewind is reported to analytics only when the session being rewound was not already a
  /// replay.
  /// </summary>
  public void Restore(int index) { if (Session is null) return; var beforeReplay = Session; var restored = TimelineEngine.Restore(Session, index); if (beforeReplay.Rewind?.Replay != true) Observe(a => a.Rewound(beforeReplay, restored)); Invalidate(); Session = restored; Changed?.Invoke(null); }
  /// <summary>
  /// Does not invalidate, so a plan in progress keeps running.
  /// </summary>
  public void AddCharge(string funding) { if (Session is null) return; Session = TimelineEngine.AddCharge(Session); Observe(a => a.ChargeAdded(Session, funding)); Changed?.Invoke(null); }
  public void Rename(string name) { if (Session is null) return; Invalidate(); Session = GameEngine.RenamePlayer(Session, 0, name); Changed?.Invoke(null); }
  /// <summary>
  /// Reuses the cached position when the session is unchanged and the index does not move
  /// backwards. Previewing 3 and then 5 advances from 3 to 5, but previewing 2 afterwards rebuilds
  /// from the timeline.
  /// </summary>
  public GameState Preview(int index) { var timeline = Session?.Rewind; if (timeline is null) return State; _previewPosition = ReferenceEquals(_previewSource, Session) && _previewPosition is not null && index >= _previewIndex ? TimelineEngine.Advance(timeline, _previewPosition, _previewIndex, index) : TimelineEngine.Position(timeline, index); _previewSource = Session; _previewIndex = index; return _previewPosition.State; }
  GameSession? _previewSource;
  GameSession? _previewPosition;
  int _previewIndex;
  public void Tick(double delta, bool reducedMotion, bool fastRivals = false) {
    // Stale generations are skipped without clearing Planning. A hash mismatch means the state
    // changed after cloning. An error disables bots. A plan is queued only if its turn, player and
    // hash match the current state.
    while (_results.TryDequeue(out var result)) { if (result.Generation != _generation || State is null) continue; Planning = false; if (result.Hash != CoreJson.StateHash(State)) continue; LastBotMilliseconds = result.Seconds; if (result.Error is not null) { _enabled = false; Error?.Invoke("Bot planning stopped: " + result.Error); continue; } if (result.Plan is not { } plan || plan.SourceTurnId != State.TurnId || plan.SourcePlayer != State.ActivePlayer || plan.SourceHash != result.Hash) continue; LastBotCandidates = plan.Candidates; _planCap = 2.5 / Math.Max(1, plan.Actions.Count); foreach (var action in plan.Actions) _playback.Enqueue(action); }
    if (!_enabled || State is null || State.Winner.HasValue || State.Tutorial?.Completed == true) return;
    // Once player 0 is defeated, rival activity stops.
    if (GameEngine.IsDefeated(State, 0)) { Invalidate(); return; }
    _untilAction -= delta;
    // On failure of a replayed action, the rest of the plan is dropped and bots are disabled. The
    // next delay is zero when hurrying, otherwise 0.03 or 0.32 seconds, capped by _planCap.
    if (_playback.Count > 0) { if (_untilAction > 0) return; RivalAction = true; try { if (!Apply(_playback.Dequeue())) { Invalidate(); _enabled = false; return; } } finally { RivalAction = false; } _untilAction = Hurry || fastRivals ? 0 : Math.Min(reducedMotion ? 0.03 : 0.32, _planCap); return; }
    if (State.Players[State.ActivePlayer].Kind == "human") Hurry = false;
    if (Planning || State.Players[State.ActivePlayer].Kind == "human") return;
    Planning = true;
    var generation = _generation;
    // The background task works on a clone, and the hash is taken from that same clone so the
    // result can later be matched to this state.
    var state = CoreJson.Clone(State);
    var hash = CoreJson.StateHash(state);
    var difficulty = Difficulty;
    Task.Run(() => { var watch = Stopwatch.StartNew(); try { var plan = BotPlanner.PlanTurn(state, difficulty); _results.Enqueue((generation, hash, plan, null, watch.Elapsed.TotalMilliseconds)); } catch (Exception exception) { _results.Enqueue((generation, hash, null, exception.Message, watch.Elapsed.TotalMilliseconds)); } });
  }
  /// <summary>
  /// Shields group the fortified tile ids that exist in the state by the owner of each tile.
  /// </summary>
  public static BoardPosition Present(GameState state, PresentationSnapshot? presentation = null) {
    presentation ??= GameEngine.Presentation(new GameSession { State = state });
    var fortified = presentation.FortifiedTiles;
    return new(state.Tiles.Values.Select(t => new CellView(t.Id, t.Q, t.R, t.Owner, t.Terrain, t.Building, t.Unit?.Level ?? 0, GameEngine.UnitType(state, t.Unit), t.Unit?.Moved == true, t.Gold, presentation.Defense.GetValueOrDefault(t.Id), t.Feature, t.Objects.Any(static o => o.Type is "present" or "chest"), t.Variation)).ToArray(), fortified.Keys.Where(state.Tiles.ContainsKey).GroupBy(id => state.Tiles[id].Owner).Select(g => new ShieldView($"owner-{g.Key}", g.ToArray())).ToArray(), presentation.ReadyColonyIds.ToArray(), presentation.ReadyUnitIds.ToHashSet(), presentation.VoidThreats.ToArray());
  }
}
