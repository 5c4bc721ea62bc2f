/*
 * Two static check suites drive live scene objects through scripted input at fixed 1/60 s steps,
 * and throw on the first failed expectation with a STAGE1 or STAGE2 prefix. The Stage 1 suite
 * suspends GameFlow and NightDirector, wakes a Stage1Demo and steps through the ready screen,
 * focus, early release, cancel, pause, both collision kinds, exit priority, a full three-ship win
 * and retry. The Stage 2 suite runs the director checks, a full scripted night and the tutorial,
 * in that order, and restarts the NightDirector between them. PlayNightOne replays its commands at
 * fixed step numbers, so the results depend on exact tick counts. Optional capture callbacks let
 * the caller record the scene at named moments.
 */
using System;
using UnityEngine;

namespace Lanravan {
public static class Stage1ScenarioChecks {
    private const float FixedStep = 1f / 60f;

    private static void Require(bool value, string message) { if (!value) throw new Exception("STAGE1: " + message); }

    private static void Advance(Stage1Demo demo, float seconds) {
        // Ticks ceil(seconds / FixedStep) times, so 2 s gives 120 ticks. A float quotient just
        // above a whole number adds one tick, unlike the Stage 2 Advance, which subtracts a
        // tolerance.
        for (var step = 0; step < Mathf.CeilToInt(seconds / FixedStep); step++) demo.Tick(FixedStep);
    }

    public static void Run(Stage1Demo demo, Action capture = null) {
        Require(demo != null && demo.Ships.Length == 3, "Three ships are required.");
        // The scene-wide controllers are suspended before the demo wakes, so only the demo's own
        // ticks move anything here.
        UnityEngine.Object.FindFirstObjectByType<GameFlow>()?.Suspend();
        UnityEngine.Object.FindFirstObjectByType<NightDirector>()?.Suspend();
        demo.Dormant = false;
        demo.ResetScenario();
        var hud = UnityEngine.Object.FindFirstObjectByType<GameplayHud>();
        Require(hud != null && !hud.SignalVisible, "Signal bar remained visible on the ready screen.");
        var readyPosition = demo.Ships[0].State.Motion.Position;
        // A one-second tick in Ready must not move ships, because Tick returns early outside
        // Running.
        demo.Tick(1f);
        Require(demo.Mode == DemoMode.Ready && demo.Ships[0].State.Motion.Position == readyPosition,
            "Ready screen advanced the simulation.");

        demo.Begin();
        // Two seconds of running let the ships move before the pointer tests.
        Advance(demo, 2f);
        var boat = demo.Ships[0]; var tanker = demo.Ships[1]; var large = demo.Ships[2];

        // A press at the exact ship centre is distance 0, well inside the pick radius.
        Require(demo.PointerDown(boat.State.Motion.Position), "Pointer could not select a visible ship.");
        Require(hud.SignalVisible, "Selected ship has no signal bar.");
        Advance(demo, 0.3f);
        // After 0.3 s the signal is not full, so the release must be refused.
        Require(!demo.PointerUp(new Vector2(-9f, 1f)), "An early release changed course.");
        demo.PointerDown(boat.State.Motion.Position);
        // With the boat held again, a press on the tanker must fail and leave focus on the boat.
        Require(!demo.PointerDown(tanker.State.Motion.Position) && demo.Focused == boat,
            "A second pointer press replaced focus.");

        demo.CancelSignal();
        Require(demo.Focused == null, "Cancel left a selected ship.");
        Require(!hud.SignalVisible, "Cancel left a visible signal bar.");

        demo.PointerDown(boat.State.Motion.Position);
        // Pausing with a ship held must cancel focus as well as stop motion.
        demo.TogglePause();
        var startPosition = boat.State.Motion.Position;
        Advance(demo, 2f);
        Require(demo.Mode == DemoMode.Paused && boat.State.Motion.Position == startPosition &&
            demo.Focused == null, "Pause did not freeze motion and cancel focus.");
        demo.TogglePause();

        // Left alone for 15 s, the ships must end in the ship-to-ship failure, whose message is
        // the one this text matches.
        Advance(demo, 15f);
        Require(demo.Mode == DemoMode.Failed && demo.Result.Contains("Корабли"),
            "Unassisted crossing did not collide.");
        var lockedPosition = boat.State.Motion.Position;
        // After a failure, ticks return early, so positions stay fixed.
        Advance(demo, 2f);
        Require(boat.State.Motion.Position == lockedPosition, "Failed scenario continued moving.");

        demo.ResetScenario(); demo.Begin();
        boat = demo.Ships[0]; tanker = demo.Ships[1];
        // Motion is overwritten directly, and the zero-length tick then runs the checks against
        // that placed position.
        boat.State.Motion = new ShipMotionState(new Vector2(-7f, -1.5f), 0f);
        demo.Tick(0f);
        Require(demo.Mode == DemoMode.Failed && demo.Result.Contains("скалами"),
            "Rock collision was missed.");

        demo.ResetScenario(); demo.Begin();
        foreach (var actor in new[] { boat, tanker }) {
            // Two ships share one point, face 180 and are flagged entered and visible, so a
            // collision and an exit fall in the same tick; Failed with Saved 0 proves collisions
            // are judged first.
            actor.State.Motion = new ShipMotionState(new Vector2(-10.3f, 0f), 180f);
            actor.State.HasEntered = actor.State.HasBeenVisible = true;
        }
        demo.Tick(0f);
        Require(demo.Mode == DemoMode.Failed && demo.Saved == 0,
            "Exit took priority over a same-frame collision.");

        demo.ResetScenario(); demo.Begin();
        Advance(demo, 2f);
        boat = demo.Ships[0]; large = demo.Ships[2];
        demo.PointerDown(boat.State.Motion.Position);
        // A 0.85 s hold gives the boat a full signal; capture is invoked after the aim so the
        // recorded moment includes the course preview.
        Advance(demo, 0.85f);
        var boatAim = new Vector2(-9.9f, 1.3f);
        demo.Aim(boatAim);
        capture?.Invoke();
        Require(demo.PointerUp(boatAim), "Ready fishing-boat command was rejected.");
        Advance(demo, 1f);

        Require(demo.PointerDown(large.State.Motion.Position), "Large ship could not be selected.");
        // The large ship needs a much longer hold, 2.55 s, before its release is accepted.
        Advance(demo, 2.55f);
        // The tanker is never steered, so the 55 s run below expects its own course to reach an
        // exit.
        Require(demo.PointerUp(new Vector2(-3f, 7.2f)), "Ready large-ship command was rejected.");
        Advance(demo, 55f);
        Require(demo.Mode == DemoMode.Won && demo.Saved == 3, "Three-ship route failed: " +
            demo.Mode + " / " + demo.Result);
        // Two more seconds after the win must leave Saved at 3, because ResolveOnce counts each
        // ship once.
        Advance(demo, 2f);
        Require(demo.Saved == 3, "A safe ship counted twice.");

        demo.ResetScenario();
        Require(demo.Mode == DemoMode.Ready && demo.Saved == 0 && demo.Result == "" &&
            !demo.Ships[0].State.Resolved, "Retry did not restore the initial scenario.");
        Debug.Log("STAGE1_SCENARIO_CHECKS_PASSED: focus, early release, cancel, pause, collisions, " +
            "exit priority, complete three-ship win and retry.");
    }
}

/// <summary>
/// Each suite finds its scene objects with FindFirstObjectByType and leaves the director restarted
/// or reset for the next one.
/// </summary>
public static class Stage2ScenarioChecks {
    private const float FixedStep = 1f / 60f;

    public static void Run(Action<string> capture = null) {
        // GameFlow is suspended so only these scripted ticks drive the night.
        UnityEngine.Object.FindFirstObjectByType<GameFlow>()?.Suspend();
        RunDirector(capture);
        RunFullNight(capture);
        RunTutorial(capture);
    }

    /// <summary>
    /// The afterTick flags use |= or a one-way guard, so each pier state needs to be seen on just
    /// one tick of the run.
    /// </summary>
    private static void RunFullNight(Action<string> capture) {
        var director = UnityEngine.Object.FindFirstObjectByType<NightDirector>();
        var result = UnityEngine.Object.FindFirstObjectByType<ResultView>();
        var overlay = UnityEngine.Object.FindFirstObjectByType<NightOverlay>();
        NightSimulation sim = director.Simulation;
        var docked = false; var unloading = false; var delivered = false; var dawn = false;

        PlayNightOne(director, () => {
            var stage = sim.Delivery.Stage;
            docked |= stage == DeliveryStage.Docking && overlay.Pier.StatusText.Contains("швартуется");
            if (stage == DeliveryStage.Unloading && !unloading && overlay.Pier.ProgressVisible &&
                overlay.Pier.StatusText.StartsWith("Разгрузка")) { unloading = true; capture?.Invoke("stage-2-unloading"); }
            delivered |= stage == DeliveryStage.Complete && overlay.Pier.StatusText.Contains("+35");
            dawn |= sim.Phase == NightPhase.Overtime || sim.Phase == NightPhase.Won;
        });
        Require(sim.Phase == NightPhase.Won, "Night 1 must be won with the proven commands: " +
            sim.Phase + " " + sim.Cause + " at " + sim.Elapsed);
        Require(docked && unloading && delivered && dawn,
            "The pier must show docking, unloading and the delivered cargo before dawn.");
        Require(result.Visible && result.Title.StartsWith("Рассвет") && result.Body.Contains("2 из 2") &&
            result.Body.Contains("+35"), "Dawn must show the result card: " + result.Body);
        capture?.Invoke("stage-2-dawn");
        Debug.Log("STAGE2_FULL_NIGHT_PASSED: night 1 won at " + sim.Elapsed.ToString("0.0") +
            " s with " + Mathf.CeilToInt(sim.Fuel.Amount) + "% oil.");
        // Restart leaves the director at the ready screen for the tutorial suite.
        director.Restart();
    }

    /// <summary>
    /// Plays up to 4800 steps, which is 80 s at 60 Hz, and stops early once the director is no
    /// longer Live. Commands are issued before the tick of their step, so step 252 is 4.2 s in, and
    /// its release at step 303 comes 51 steps, or 0.85 s, later.
    /// </summary>
    public static void PlayNightOne(NightDirector director, Action afterTick = null) {
        director.TutorialEnabled = false;
        director.Restart(); NightSimulation sim = director.Simulation;
        director.Begin();
        for (var fixedStep = 0; fixedStep < 4800 && director.Live; fixedStep++) {
            if (fixedStep == 252) Require(director.PointerDown(Target(sim, false).Motion.Position), "Could not select the first fisherman.");
            if (fixedStep == 303) Require(director.PointerUp(new Vector2(-9.9f, 1.8f)), "First fisherman's course was refused.");
            // Toby is held for 93 steps, 1.55 s, from step 1158 to step 1251.
            if (fixedStep == 1158) Require(director.PointerDown(Target(sim, true).Motion.Position), "Could not select Toby.");
            if (fixedStep == 1251) Require(director.PointerUp(new Vector2(6.3f, -7.9f)), "Toby's course was refused.");
            if (fixedStep == 2220) Require(director.PointerDown(Target(sim, false).Motion.Position), "Could not select the second fisherman.");
            if (fixedStep == 2271) Require(director.PointerUp(new Vector2(-9.9f, 0f)), "Second fisherman's course was refused.");
            director.Tick(FixedStep); director.Present();
            afterTick?.Invoke();
        }
    }

    /// <summary>
    /// Returns the first ship matching the Toby flag that is not moored, resolved or invulnerable.
    /// It throws with the sim time when there is none, because a fixed-step command would otherwise
    /// press on nothing.
    /// </summary>
    private static ShipState Target(NightSimulation sim, bool toby) {
        foreach (var ship in sim.Ships) if (ship.IsToby == toby && !ship.Moored && !ship.Resolved && !ship.Invulnerable) return ship;
        throw new Exception("STAGE2: no " + (toby ? "Toby" : "fisherman") + " to select at " + sim.Elapsed);
    }

    private static void RunDirector(Action<string> capture) {
        var director = UnityEngine.Object.FindFirstObjectByType<NightDirector>();
        var hud = UnityEngine.Object.FindFirstObjectByType<GameplayHud>();
        var nightHud = UnityEngine.Object.FindFirstObjectByType<NightHud>();
        var map = UnityEngine.Object.FindFirstObjectByType<Stage0MapPreview>();
        var pool = UnityEngine.Object.FindFirstObjectByType<ShipViewPool>();
        var overlay = UnityEngine.Object.FindFirstObjectByType<NightOverlay>();
        var demo = UnityEngine.Object.FindFirstObjectByType<Stage1Demo>();
        var result = UnityEngine.Object.FindFirstObjectByType<ResultView>();
        Require(director != null && hud != null && nightHud != null && map != null && pool != null && overlay != null,
            "Night director is missing; run Tools/Unity.ps1 -Task Setup.");
        // The Stage1Demo must be dormant, and its Dormant setter deactivates the ship objects this
        // check reads.
        Require(demo != null && demo.Dormant && !demo.Ships[0].gameObject.activeSelf,
            "Stage 1 demo must sleep in the Stage 2 scene.");
        Require(result != null && !result.Visible, "Result card must exist and start hidden.");
        director.enabled = true; director.TutorialEnabled = false; director.Restart();
        var sim = director.Simulation;
        Require(sim.Phase == NightPhase.Ready && hud.ResultText.Contains("Enter"),
            "Ready screen must invite to start the shift.");
        // A one-second tick on the ready screen must leave Elapsed at 0 and the clock at 60 s.
        director.Tick(1f); director.Present();
        Require(sim.Elapsed == 0f && Mathf.Approximately(nightHud.State.RemainingSeconds, 60f),
            "Ready screen must not spend the night.");

        director.Begin();
        Require(sim.Phase == NightPhase.Running && hud.ResultText == "", "Enter must start the shift.");

        Advance(director, 1f);
        Require(overlay.Entries.VisibleCount == 1, "The first arrival must be marked before it enters.");

        // After one second, the remaining time must be 59 s within 0.05 s, and oil must have
        // started to burn.
        Require(Mathf.Abs(nightHud.State.RemainingSeconds - 59f) < 0.05f &&
            nightHud.State.FuelPercent < 100f, "Gauges must follow the night clock and oil.");

        // By 4.5 s in, the first sea ship must have entered with a pooled view, and its arrival
        // mark must be gone.
        Advance(director, 3.5f);
        var ship = FirstSeaShip(sim);
        Require(ship != null && pool.Active.ContainsKey(ship.Id) && overlay.Entries.VisibleCount == 0,
            "An arrived ship must have a view and no arrival mark.");
        Require(director.PointerDown(ship.Motion.Position), "Pointer must select the fishing boat.");
        director.Aim(new Vector2(-9.9f, 1.8f)); director.Present();
        Require(director.PreviewShown && hud.FocusText.Contains("%"), "Selection must show the course preview and signal.");
        // Pausing must clear the focus id to a negative value.
        director.TogglePause(); Require(director.Paused && sim.Signal.FocusId < 0 && hud.ResultText.StartsWith("Пауза"),
            "Pause must cancel focus and say so.");
        director.TogglePause();
        Advance(director, 1.5f);
        Require(director.PointerDown(ship.Motion.Position), "Pointer must select the fishing boat again.");
        Advance(director, 0.3f);
        Require(!director.PointerUp(new Vector2(-9.9f, 1.8f)) && director.Hint.Contains("Рано"),
            "Early release must be refused with Lanravan's hint.");

        director.PointerDown(ship.Motion.Position);
        // The same 0.85 s hold that the Stage 1 demo accepts must give a ready command here.
        Advance(director, 0.85f);
        director.Aim(new Vector2(-9.9f, 1.8f));
        Require(director.PointerUp(new Vector2(-9.9f, 1.8f)), "A ready command must be accepted.");
        Advance(director, 12f);
        // Twelve seconds later, the boat must be saved through its gate and counted perfect, and
        // its view must be returned to the pool.
        Require(sim.Phase == NightPhase.Running && sim.Saved == 1 && sim.Perfect == 1 && !pool.Active.ContainsKey(ship.Id),
            "The steered boat must leave through its own west gate, perfect, and free its view: " +
            sim.Phase + " lost " + sim.Lost);
        Require(hud.ScoreText.StartsWith("Проведено 1"), "Score must count the saved boat.");

        ShipState toby = null;
        // The loop keeps the last ship flagged as Toby.
        foreach (var candidate in sim.Ships) if (candidate.IsToby) toby = candidate;
        Require(toby != null && pool.Toby != null && overlay.TobyName.gameObject.activeSelf,
            "Toby must appear with his name.");
        Require(overlay.Pier.CorridorActive && overlay.Pier.StatusText.Contains("Тоби"),
            "The pier must show Toby's approach.");

        capture?.Invoke("stage-2-night");
        // The fuel is ticked for the time it takes, at burnPerSecond, to go from the current
        // amount down to 20. For example, 95 units at 1.5 per second gives 50 s.
        sim.Fuel.Tick((sim.Fuel.Amount - 20f) / sim.Config.burnPerSecond);
        Advance(director, FixedStep);
        Require(Mathf.Approximately(map.BeamStrength, 0.5f) && director.Hint.Contains("четверть"),
            "Low oil must dim the beam and warn.");

        // Toby is placed at (9.5, -7) heading 0, and on the next step the wreck must be counted
        // while the shift keeps running.
        toby.Motion = new ShipMotionState(new Vector2(9.5f, -7f), 0f);
        Advance(director, FixedStep);
        Require(sim.Phase == NightPhase.Running && sim.TobyLost && !result.Visible &&
            overlay.LastFlash.Length > 0 && sim.Delivery.Stage == DeliveryStage.Lost,
            "A wreck must be counted and the shift must go on: " + overlay.LastFlash);
        capture?.Invoke("stage-2-failed");
        // Running the remaining time plus 0.1 s carries the night past dawn to the result card.
        Advance(director, sim.Remaining + 0.1f);
        Require(sim.Phase == NightPhase.Won && result.Visible && result.Body.Contains("Тоби не дошёл"),
            "Dawn must count the lost delivery: " + result.Body);
        // The retry is driven through the button's onClick, as a click would be.
        result.Retry.onClick.Invoke();
        Require(sim.Phase == NightPhase.Ready && sim.Ships.Count == 0 && pool.Active.Count == 0 &&
            !overlay.Pier.StatusVisible && !result.Visible && Mathf.Approximately(map.BeamStrength, 1f),
            "The retry button must restore the start of the night.");

        // The dawn card lists the night: ships through, cargo, and the oil that was left.
        result.ShowWon(2, 2, 35f, 87f, null);
        // Values passed in here must appear in the card text as "2 из 2", "+35" and "87%".
        Require(result.Visible && result.Body.Contains("2 из 2") && result.Body.Contains("+35") &&
            result.Body.Contains("87%"), "The dawn card must list ships, cargo and oil.");
        result.Hide();
        Debug.Log("STAGE2_DIRECTOR_PASSED: start, arrival mark, gauges, selection, pause, early release, saved exit, " +
            "Toby, low oil, wreck counted, dawn card and retry.");
    }

    /// <summary>
    /// The tutorial is walked one step at a time, and each step's hint text and script step are
    /// checked before the next input.
    /// </summary>
    private static void RunTutorial(Action<string> capture) {
        var director = UnityEngine.Object.FindFirstObjectByType<NightDirector>();
        var overlay = UnityEngine.Object.FindFirstObjectByType<NightOverlay>();
        var pool = UnityEngine.Object.FindFirstObjectByType<ShipViewPool>();
        director.TutorialEnabled = true; director.Restart();
        NightSimulation sim = director.Simulation;
        TutorialScript script = director.Tutorial;

        director.Begin();
        Require(sim.Phase == NightPhase.Tutorial && script.Step == TutorialStep.Aim &&
            director.Hint.Contains("наведём") && director.LastVoice == "MIC_TUT_01",
            "Enter must open the tutorial with Lanravan's first line and voice cue.");
        var boat = sim.Ships[0];
        Require(boat.Invulnerable && pool.Active.ContainsKey(boat.Id), "The tutorial boat must be shown and safe.");

        // Aiming 3 units right of the boat must not advance the first step, and 8 more idle
        // seconds must repeat the request at least once.
        director.Aim(boat.Motion.Position + new Vector2(3f, 0f));
        Advance(director, 1f);
        Require(script.Step == TutorialStep.Aim, "Aiming away must not advance step 1.");
        Advance(director, 8f);
        Require(script.Repeats >= 1, "Eight idle seconds must repeat the request.");

        director.Aim(boat.Motion.Position);
        Advance(director, 0.6f);
        // Keeping the aim on the boat for 0.6 s moves the tutorial to the Hold step.
        Require(script.Step == TutorialStep.Hold && director.Hint.Contains("Зажми") &&
            overlay.CursorHintText.Contains("ЛКМ"), "Holding the light on the boat must lead to step 2 with a cursor hint.");

        capture?.Invoke("stage-2-tutorial");
        Require(director.PointerDown(boat.Motion.Position), "The tutorial boat must accept focus.");
        // One fixed step after focus is taken, the tutorial must be on the Direct step.
        Advance(director, FixedStep);
        Require(script.Step == TutorialStep.Direct && director.Hint.Contains("Не отпускай"),
            "Focus must lead to step 3.");

        var waypoint = boat.Motion.Position + new Vector2(0f, 3f);
        director.Aim(waypoint);
        // A release after 0.2 s is early and sends the tutorial back to Hold without starting the
        // shift.
        Advance(director, 0.2f);
        director.PointerUp(waypoint);
        Require(script.Step == TutorialStep.Hold && sim.Phase == NightPhase.Tutorial,
            "An early release must return to step 2.");

        director.PointerDown(boat.Motion.Position);
        director.Aim(waypoint);
        Advance(director, 1f);
        // A one-second hold reaches Release while Elapsed stays 0 and fuel stays at 100, so the
        // tutorial must hold the clock and oil still.
        Require(script.Step == TutorialStep.Release && director.Hint.Contains("Отпускай") &&
            sim.Elapsed == 0f && Mathf.Approximately(sim.Fuel.Amount, 100f),
            "A full signal must lead to step 4 while the clock and oil stand still.");
        Require(director.PointerUp(waypoint), "The tutorial command must be accepted.");
        // The accepted course starts the shift, and the boat continues as the director's Ghost
        // with a pooled view.
        Require(sim.Phase == NightPhase.Running && script.Step == TutorialStep.OnYourOwn &&
            director.Hint.Contains("Получилось"), "The first course must start the shift and step 5.");
        Require(director.Ghost != null && pool.Active.ContainsKey(director.Ghost.Id),
            "The tutorial boat must sail away after the shift starts.");
        Advance(director, 9f);
        Require(script.Step == TutorialStep.Delivery && (director.Hint.Contains("Тоби") || director.Hint.Contains("сами")),
            "Toby on the radio must lead to step 6: " + director.Hint);

        director.Restart();
        director.Begin();
        // After Restart and Begin, the night must go straight to Running at the Delivery step, so
        // the learned steps carry over across Restart.
        Require(sim.Phase == NightPhase.Running && script.Step == TutorialStep.Delivery,
            "A retry must skip the learned steps 1–5 and keep the delivery lesson.");
        director.Restart();
        Debug.Log("STAGE2_TUTORIAL_PASSED: steps 1–5 with cursor hints, idle repeat, early release, clock hold, " +
            "sailing boat, step 6 and retry.");
    }

    // Steps the director through a whole number of fixed steps, so script timing is exact.
    public static void Advance(NightDirector director, float seconds) {
        // The 0.0001 tolerance keeps float error from adding a tick, so FixedStep gives exactly 1
        // step and 0.85 s gives 51; Present runs once, after the last tick.
        var steps = Mathf.CeilToInt(seconds / FixedStep - 0.0001f);
        for (var step = 0; step < steps; step++) director.Tick(FixedStep);
        director.Present();
    }

    private static ShipState FirstSeaShip(NightSimulation sim) {
        // Returns null when no sea ship is present, and the caller's Require then reports it.
        foreach (var ship in sim.Ships) if (!ship.IsToby && !ship.Invulnerable) return ship;
        return null;
    }

    private static void Require(bool condition, string message) {
        if (!condition) throw new Exception("STAGE2: " + message);
    }
}
}
