using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lanravan
{
    /// <summary>The steps of the guided beats, in order. None means no
    /// tutorial is running.</summary>
    public enum TutorialStep
    {
        None = 0,
        Aim = 1,
        Hold = 2,
        Direct = 3,
        Release = 4,
        OnYourOwn = 5,
        Delivery = 6,
        Unloading = 7,
        Dim = 8,
        /// <summary>
        /// Lines and CursorHints stop at Dim. Done has no entry and is never used as an index,
        /// since Active excludes it. A new step needs entries in both arrays.
        /// </summary>
        Done = 9,
    }

    /// <summary>
    /// The guided beats of the first night: a state machine that reads what
    /// the simulation has shown it and never touches the simulation. The
    /// caller runs <see cref="Update"/> once per tick; <see cref="Line"/> is
    /// the caption for the current step.
    /// </summary>
    public sealed class TutorialScript
    {
        /// <summary>
        /// The pointer must stay within the ship's radius plus 0.6 for this long.
        /// </summary>
        public const float AimSeconds = 0.5f;
        /// <summary>
        /// A step that stays unchanged this long repeats its prompt.
        /// </summary>
        public const float IdleRepeatSeconds = 8f;
        /// <summary>
        /// This is the minimum gap since the last spoken line before a repeat is spoken again.
        /// </summary>
        public const float VoiceRepeatSeconds = 20f;

        /// <summary>One line per step, in step order; index 0 is unused, so
        /// the array is indexed by the step.</summary>
        public static readonly string[] Lines =
        {
            "",
            "Поможешь? Давай наведём свет на этот кораблик",
            "Зажми левую кнопку на нём. Пусть капитан заметит сигнал",
            "Не отпускай. Теперь покажи курсором, куда ему идти",
            "Шкала полная. Отпускай — он повернёт!",
            "Получилось! А этого проведём сами?",
            "Это Тоби с жиром. Покажем ему проход к причалу",
            "Он разгружает. А мы пока присмотрим за морем",
            "Когда жира четверть, сигнал слабее. Подержим свет подольше",
        };

        /// <summary>The input each step asks of the player.</summary>
        static readonly string[] CursorHints =
        {
            "",
            "Наведи свет на кораблик",
            "ЛКМ — зажми на кораблике",
            "Не отпуская, веди курсор на воду",
            "Отпусти ЛКМ",
            "", "", "", "",
        };

        /// <summary>The ship the current beat is about; set when the beat
        /// starts.</summary>
        public int ShipId { get; private set; } = -1;

        public TutorialStep Step { get; private set; }

        /// <summary>How many times the prompt had to repeat.</summary>
        public int Repeats { get; private set; }

        /// <summary>Set when the UI should speak the current step's line;
        /// the UI clears it with <see cref="MarkVoicePlayed"/>.</summary>
        public bool VoiceDue { get; private set; }

        /// <summary>The Delivery line appears only once Toby is at sea or
        /// about to set out.</summary>
        bool Visible { get; set; } = true;

        float aimed;
        float idle;
        /// <summary>
        /// It starts at the full gap, so the first repeat may be spoken.
        /// </summary>
        float sinceVoice = VoiceRepeatSeconds;
        bool prologueDone;
        bool deliveryLearned;
        bool dimLearned;
        string dimHint = "";

        public bool Active => Step != TutorialStep.None && Step != TutorialStep.Done;

        /// <summary>True while a step of the prologue beat is on.</summary>
        public bool InPrologue => Step >= TutorialStep.Aim && Step <= TutorialStep.Release;

        /// <summary>True during the prologue or the dimming beat.</summary>
        public bool BeforeShift => InPrologue || Step == TutorialStep.Dim;

        /// <summary>True until the dimming beat has been learned.</summary>
        public bool NeedsDim => !dimLearned;
        public bool DimLearned => dimLearned;

        public bool PrologueDone => prologueDone;
        public bool NeedsPrologue => !prologueDone;

        /// <summary>The current step's caption, spoken by Мик; null while
        /// inactive or while the line is still hidden.</summary>
        public string Line =>
            !Active || !Visible ? null : "Мик: «" + Lines[(int) Step] + "»";

        /// <summary>The voice id the UI plays for the current step.</summary>
        public string VoiceId =>
            !Active ? null : "MIC_TUT_" + ((int) Step).ToString("00");
        /// <summary>
        /// Dim's hint comes from Update, and every other step reads CursorHints by its value.
        /// </summary>
        public string CursorHint => Active
            ? Step == TutorialStep.Dim ? dimHint : CursorHints[(int) Step]
            : "";

        public void BeginPrologue(int tutorialShipId)
        {
            ShipId = tutorialShipId;
            Enter(TutorialStep.Aim);
        }

        public void BeginDim(int tutorialShipId)
        {
            ShipId = tutorialShipId;
            Enter(TutorialStep.Dim);
        }

        /// <summary>
        /// Only the step is cleared; the learned flags, ShipId and VoiceDue stay as they are.
        /// </summary>
        public void Disable() =>
            Step = TutorialStep.None;

        public void MarkPrologueLearned() => prologueDone = true;

        /// <summary>A fresh story: every beat is to be learned again.</summary>
        public void ResetLearning()
        {
            prologueDone = false;
            deliveryLearned = false;
            dimLearned = false;
        }

        public void MarkVoicePlayed()
        {
            VoiceDue = false;
            sinceVoice = 0f;
        }

        /// <summary>A retry replays the delivery beat unless it has already
        /// been learned.</summary>
        public void BeginRetry() =>
            Enter(deliveryLearned ? TutorialStep.Done : TutorialStep.Delivery);

        /// <summary>Advance from what the simulation has shown. Returns true
        /// on the call where the prologue or the dimming beat has just been
        /// finished. Never touches the simulation.</summary>
        public bool Update(
            NightSimulation sim,
            Vector2 pointer,
            float dt,
            IReadOnlyList<NightEvent> events)
        {
            // No timer runs while inactive.
            if (!Active) return false;

            sinceVoice += dt;
            idle += dt;
            var now = Step;
            var finished = false;
            // A ship that has gone leaves ship null and the step unconnected.
            var ship = FindBoat(sim, ShipId);
            var shipConnected = ship != null && sim.Signal.FocusId == ShipId;

            switch (Step)
            {
                case TutorialStep.Aim:
                    // Connecting straight away skips Hold.
                    if (shipConnected)
                    {
                        Enter(TutorialStep.Direct);
                    }
                    else if (ship != null
                        && Vector2.Distance(pointer, ship.Motion.Position)
                            <= ship.Specs.Radius + 0.6f)
                    {
                        // Moving away resets this count, so the half second must be unbroken.
                        aimed += dt;
                        if (aimed >= AimSeconds) Enter(TutorialStep.Hold);
                    }
                    else aimed = 0f;
                    break;
                case TutorialStep.Hold:
                    if (shipConnected) Enter(TutorialStep.Direct);
                    break;
                case TutorialStep.Direct:
                    // Losing the light goes back to Hold, not Aim. Release needs a full signal and
                    // a waypoint the controller accepts.
                    if (!shipConnected) Enter(TutorialStep.Hold);
                    else if (ship.Signal >= 1f
                        && SignalController.ValidWaypoint(ship, pointer))
                        Enter(TutorialStep.Release);
                    break;
                case TutorialStep.Release:
                    // Only this tick's events count, and only those for the tutorial ship.
                    if (Has(events, NightEventType.CourseAccepted, ShipId))
                    {
                        prologueDone = true;
                        finished = true;
                        Enter(TutorialStep.OnYourOwn);
                    }
                    else if (!shipConnected) Enter(TutorialStep.Hold);
                    break;
                case TutorialStep.OnYourOwn:
                    // Passing -1 accepts any ship, and knowing of Toby is enough on its own to
                    // move on.
                    if (Has(events, NightEventType.ShipSaved, -1) || Known(sim))
                        Enter(TutorialStep.Delivery);
                    break;
                case TutorialStep.Dim:
                    // The hint stays until the ship is held in the light.
                    dimHint = !shipConnected
                        ? "ЛКМ — зажми на кораблике" : "";
                    // Unlike the prologue, this beat goes straight to Done.
                    if (Has(events, NightEventType.CourseAccepted, ShipId))
                    {
                        dimLearned = true;
                        finished = true;
                        Enter(TutorialStep.Done);
                    }
                    break;
                case TutorialStep.Delivery:
                    // Checking the stage as well lets the step advance even on a tick without the
                    // event.
                    if (Has(events, NightEventType.UnloadStarted, -1)
                        || sim.Delivery.Stage == DeliveryStage.Unloading)
                        Enter(TutorialStep.Unloading);
                    break;
                case TutorialStep.Unloading:
                    if (Has(events, NightEventType.CargoDelivered, -1)
                        || sim.Delivery.Stage == DeliveryStage.Complete)
                    {
                        deliveryLearned = true;
                        Enter(TutorialStep.Done);
                    }
                    break;
            }

            // This runs after the switch, so a step entered this tick can already turn visible. On
            // becoming visible, the idle clock restarts and the line is spoken.
            if (Step == TutorialStep.Delivery)
            {
                var wasVisible = Visible;
                Visible = Known(sim);
                if (Visible && !wasVisible) { idle = 0f; VoiceDue = true; }
            }

            // There is no repeat on the tick the step changed, nor while the line is hidden.
            if (Step == now && Active && Visible && idle >= IdleRepeatSeconds)
            {
                idle = 0f;
                Repeats++;
                // The spoken repeat keeps the 20 s gap after an ordinary
                // voice; the time-out itself still returns on schedule.
                if (sinceVoice >= VoiceRepeatSeconds) VoiceDue = true;
            }
            return finished;
        }

        void Enter(TutorialStep step)
        {
            Step = step;
            aimed = 0f;
            idle = 0f;
            Visible = step != TutorialStep.Delivery;
            // A new step speaks at once, regardless of the 20 s gap. Delivery waits until it
            // shows.
            VoiceDue = step != TutorialStep.Done
                && step != TutorialStep.None
                && Visible;
        }

        /// <summary>
        /// Toby counts as known once the delivery has left Expected or spawns within 10 s.
        /// </summary>
        static bool Known(NightSimulation sim) =>
            sim.Delivery.Stage != DeliveryStage.Expected
            || sim.Delivery.SecondsUntilSpawn <= 10f;

        /// <summary>
        /// A negative shipId matches events for any ship.
        /// </summary>
        static bool Has(IReadOnlyList<NightEvent> events, NightEventType type, int shipId)
        {
            foreach (var e in events)
                if (e.Type == type && (shipId < 0 || e.ShipId == shipId)) return true;
            return false;
        }

        static ShipState FindBoat(NightSimulation sim, int id)
        {
            foreach (var s in sim.Ships) if (s.Id == id) return s;
            return null;
        }

    }
}
