/*
 * Runs a small ship-steering scenario on a map, moving through the modes Ready, Running, Paused,
 * Failed and Won. Each fixed step, Tick advances the signal and every ship, checks for ground and
 * ship-to-ship collisions, and only then checks exits and counts saved ships. A left press picks
 * the nearest unresolved ship and starts holding a signal on it, and release hands the course
 * point to SignalController. Refresh redraws the ship views and the course preview, and marks the
 * preview as a hit when the path meets ground or another ship's projected track. OnGUI turns the
 * mouse and keys into these same public calls, and the Dormant flag silences everything.
 */
using System;
using UnityEngine;

namespace Lanravan {
public sealed class Stage1Demo : MonoBehaviour {
    [SerializeField] private Stage0MapPreview map;
    [SerializeField] private ShipActor[] ships;
    [SerializeField] private GameplayHud hud;
    [SerializeField] private CoursePreview preview;
    /// <summary>
    /// While true, FixedUpdate, Refresh and OnGUI do nothing, and the Dormant setter keeps the ship
    /// objects deactivated.
    /// </summary>
    [SerializeField] private bool dormant;
    private readonly SignalController signal = new SignalController();
    /// <summary>
    /// The last map-space pointer point. It is the course waypoint for the preview, and the aim
    /// when no ship is focused.
    /// </summary>
    private Vector2 pointer;

    private const float FixedStep = 1f / 60f;
    private const string InitialHint = "Мик: «Зажми корабль, подержи свет, укажи путь к прямоугольному выходу и отпусти»";
    public string Result { get; private set; } = "";
    public string Hint { get; private set; } = InitialHint;

    public bool Dormant {
        get => dormant;
        set {
            dormant = value;
            foreach (var ship in ships) if (ship != null) ship.gameObject.SetActive(!value);
            // Waking refreshes at once, so views match the state that built up while dormant.
            if (!value) Refresh();
        }
    }
    public ShipActor[] Ships => ships;
    public DemoMode Mode { get; private set; }
    public int Saved { get; private set; }
    /// <summary>
    /// Null unless a ship's Id matches the signal's focus and that ship is unresolved, so a ship
    /// that has exited drops focus on its own.
    /// </summary>
    public ShipActor Focused => Array.Find(ships, actor => actor.State.Id == signal.FocusId && !actor.State.Resolved);

    public void Configure(Stage0MapPreview sceneMap, ShipActor[] actors, GameplayHud gameplayHud, CoursePreview course) {
        map = sceneMap; ships = actors; hud = gameplayHud; preview = course; map.InteractivePreview = false; ResetScenario();
    }

    private void Awake() { if (map != null) map.InteractivePreview = false; }
    /// <summary>
    /// Losing window focus while running pauses, which also cancels any held signal.
    /// </summary>
    private void OnApplicationFocus(bool focused) { if (!dormant && !focused && Mode == DemoMode.Running) TogglePause(); }

    public void Begin() {
        // Only Ready moves to Running; from Paused, Failed or Won this call just refreshes.
        if (Mode == DemoMode.Ready) Mode = DemoMode.Running;
        Refresh();
    }

    public void TogglePause() {
        // Pausing cancels the signal, and resuming does not restore it, so the player must press
        // again.
        if (Mode == DemoMode.Running) { Mode = DemoMode.Paused; signal.Cancel(); }
        else if (Mode == DemoMode.Paused) Mode = DemoMode.Running;
        Refresh();
    }

    public void ResetScenario() {
        // Focus is cleared before ship states reset, and the preview is hidden, so no path from
        // the old run stays on screen.
        signal.Cancel(); Saved = 0; Result = ""; Hint = InitialHint; Mode = DemoMode.Ready; pointer = Vector2.zero;
        foreach (var actor in ships) actor.ResetState();
        preview.Hide(); Refresh();
    }

    private void FixedUpdate() { if (!dormant) Tick(Time.fixedDeltaTime); }

    public void Tick(float dt) {
        // Every mode other than Running freezes the simulation, including after a win or failure.
        if (Mode != DemoMode.Running) return;
        // All ships move before any check, so collisions and exits are judged on positions from
        // the same step.
        foreach (var actor in ships) { signal.Advance(actor.State, dt); actor.State.Advance(dt); }
        for (var index = 0; index < ships.Length; index++) {
            var state = ships[index].State;
            if (state.Resolved) continue;
            // Collision checks come before the exit pass, so a ship that crashes on the frame it
            // reaches an exit still fails.
            if (MarineRules.GroundCollision(state.Motion.Position, state.Specs.Radius)) { Fail("Корабль столкнулся со скалами или берегом"); break; }
            // Each pair is tested once because other starts after index. Its break leaves only
            // this inner loop, so the Mode test below stops the outer one.
            for (var other = index + 1; other < ships.Length; other++)
                if (MarineRules.ShipsCollide(state, ships[other].State)) { Fail("Корабли столкнулись"); break; }
            if (Mode == DemoMode.Failed) break;
        }
        if (Mode == DemoMode.Running) {
            foreach (var actor in ships) {
                // This pass runs only while still Running. Missed fails the run; Safe adds to
                // Saved only when ResolveOnce returns true.
                var exit = MarineRules.Exit(actor.State);
                if (exit == ExitVerdict.Missed) { Fail("Корабль ушёл мимо безопасного выхода"); break; }
                if (exit == ExitVerdict.Safe && actor.State.ResolveOnce()) Saved++;
            }
        }
        // With three ships, the third safe exit makes Saved 3, which ends the run as Won and drops
        // any held signal.
        if (Mode == DemoMode.Running && Saved == ships.Length) { Mode = DemoMode.Won; signal.Cancel(); }
        Refresh();
    }

    private void Fail(string cause) { Mode = DemoMode.Failed; Result = cause; signal.Cancel(); preview.Hide(); }

    public bool PointerDown(Vector2 point) {
        pointer = point;
        if (Mode != DemoMode.Running) return false;
        ShipActor nearest = null; var distance = float.MaxValue;
        foreach (var actor in ships) if (!actor.State.Resolved) {
            var d = Vector2.Distance(point, actor.State.Motion.Position);
            // The pick radius is the ship radius plus 0.12. With radius 0.5, a press 0.6 away
            // still selects, and of several ships in reach the closest wins.
            if (d <= actor.State.Specs.Radius + 0.12f && d < distance) { nearest = actor; distance = d; }
        }
        // Hold decides whether focus is taken; the checks expect it to refuse a second ship while
        // one is held.
        var accepted = nearest != null && signal.Hold(nearest.State);
        Refresh(); return accepted;
    }
    public void Aim(Vector2 point) { pointer = point; Refresh(); }
    public bool PointerUp(Vector2 point) {
        if (Mode != DemoMode.Running) { signal.Cancel(); return false; }
        var focused = Focused;
        // With no focused ship, Release is given a null state.
        var accepted = Mode == DemoMode.Running && signal.Release(focused?.State, point);
        Hint = accepted ? "Мик: «Повернул! Проведём остальных к выходам»" : "Мик: «Дождись полного сигнала и укажи точку чуть дальше корабля»";
        preview.Hide(); Refresh(); return accepted;
    }
    public void CancelSignal() { signal.Cancel(); preview.Hide(); Refresh(); }

    private void Refresh() {
        if (map == null || ships == null || dormant) return;
        foreach (var actor in ships) actor.RefreshView(map.MapCamera);
        var focused = Focused;
        // The map aim follows the focused ship, or the pointer when none is held.
        var aim = focused != null ? focused.State.Motion.Position : pointer;
        map.SetAim(MarineMap.ToWorld(aim.x, aim.y, 0f));
        if (focused != null && Mode == DemoMode.Running) {
            var waterTarget = SignalController.ValidWaypoint(focused.State, pointer);
            // This is the time left until the signal is full. For example, Signal 0.4 with
            // SignalSeconds 2.5 gives 1.5 seconds of predicted path.
            var remaining = (1f - focused.State.Signal) * focused.State.Specs.SignalSeconds;
            var path = ShipMotion.Predict(focused.State, pointer, remaining);
            var willHit = !waterTarget;
            for (var step = 0; step < path.Length; step++)
                if (MarineMap.Contains(MarineMap.ToWorld(path[step].x, path[step].y, 0f)) && MarineRules.GroundCollision(path[step], focused.State.Specs.Radius)) willHit = true;
            foreach (var other in ships) {
                if (other == focused || other.State.Resolved) continue;
                var otherState = other.State.Motion;
                var minimum = focused.State.Specs.Radius + other.State.Specs.Radius;
                for (var step = 0; step < path.Length; step++) {
                    // Sample 0 is compared with the other ship's current position, and each later
                    // sample first moves that ship six fixed steps, or 0.1 s.
                    if (step > 0) for (var sub = 0; sub < 6; sub++) otherState = ShipMotion.Advance(otherState, other.State.Specs, FixedStep);
                    if (MarineMap.Contains(MarineMap.ToWorld(path[step].x, path[step].y, 0f)) && Vector2.Distance(otherState.Position, path[step]) <= minimum) willHit = true;
                }
            }
            preview.Show(path, willHit);
            Hint = focused.State.Signal >= 1f ? "Мик: «Сигнал готов. Отпускай — он повернёт!»" : "Мик: «Не отпускай. Покажи курсором, куда ему идти»";
        } else preview.Hide();
        if (hud != null) hud.Refresh(this, focused);
    }

    private void OnGUI() {
        if (map == null || dormant) return;
        var current = Event.current;
        if (current.type == EventType.KeyDown) {
            if (current.keyCode == KeyCode.Return) Begin();
            if (current.keyCode == KeyCode.R) ResetScenario();
            if (current.keyCode == KeyCode.Escape) TogglePause();
        }
        // IMGUI measures y downward while screen rays measure it upward, so y is flipped.
        var screen = new Vector3(current.mousePosition.x, Screen.height - current.mousePosition.y, 0f);
        var inMap = MarineMap.TryProject(map.MapCamera.ScreenPointToRay(screen), out var world);
        var point = MarineMap.ToMap(world);
        // A left press counts only inside the map, a right press cancels anywhere, and a left
        // release is forwarded wherever it happens.
        if (current.type == EventType.MouseDown && current.button == 0 && inMap && MarineMap.Contains(world)) PointerDown(point);
        if (current.type == EventType.MouseDown && current.button == 1) CancelSignal();
        if (current.type == EventType.MouseUp && current.button == 0) PointerUp(point);
        if (inMap) Aim(point);
    }
}
}
