/*
 * Turns each simulation step into spoken lines through a Dialogue. Step first records the kind of
 * every non-Toby, non-invulnerable ship. It then plays each night's timed story lines and checks
 * for close pairs of ships while the night is running. Finally it maps each frame event to a line.
 * Three sets decide what can repeat: story lines once until Reset, near-miss pairs once until
 * Reset, and Once lines once per Step call. Reset is needed between nights, or those sets carry
 * over.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Lanravan
{
    // What a night has to say, and when: each night's story lines once, reactions to the
    // frame's events, and a warning for every close pair of ships.
    public sealed class NightSpeech
    {
        /// <summary>
        /// Counts distinct pairs warned about since the last Reset, not individual warnings.
        /// </summary>
        public int CloseCalls => close.Count;

        /// <summary>
        /// Extra distance on top of the two hull radii. With radii 1.0 and 0.5 the pair is close at
        /// a distance of 2.2 or less.
        /// </summary>
        public const float NearMissMargin = 0.7f;

        /// <summary>
        /// Holds every story id already played, so lines stay silent until Reset.
        /// </summary>
        private readonly HashSet<string> said = new();
        /// <summary>
        /// Holds the packed keys of ship pairs already warned about.
        /// </summary>
        private readonly HashSet<long> close = new();
        // What each ship was when it was last seen, so a save can be voiced after the
        // ship has left the list.
        private readonly Dictionary<int, ShipKind> kinds = new();
        /// <summary>
        /// Holds ids spoken by Once during the current Step. It is cleared at the start of each
        /// Step.
        /// </summary>
        private readonly HashSet<string> frame = new();
        /// <summary>
        /// These counters alternate between two lines. An even count picks the first line and an
        /// odd count picks the second.
        /// </summary>
        private int turnFlip;
        private int exitFlip;
        private int perfectFlip;

        /// <summary>
        /// The frame set is left alone here because Step clears it anyway.
        /// </summary>
        public void Reset()
        {
            said.Clear();
            close.Clear();
            kinds.Clear();
            turnFlip = exitFlip = perfectFlip = 0;
        }

        /// <summary>
        /// The events are expected to belong to the same step as sim, because ships are looked up
        /// by id in sim.Ships.
        /// </summary>
        public void Step(Dialogue talk, int night, NightSimulation sim, IReadOnlyList<NightEvent> events,
            bool tutorialBusy)
        {
            // Returning here also skips recording ship kinds, so a ship seen only while talk is
            // null cannot be voiced when saved.
            if (talk == null) { return; }
            foreach (var ship in sim.Ships)
            {
                if (!ship.IsToby && !ship.Invulnerable) { kinds[ship.Id] = ship.Kind; }
            }
            frame.Clear();
            // The timed story lines and near-miss checks run only in these phases; events are
            // handled in every phase.
            if (sim.Phase == NightPhase.Running || sim.Phase == NightPhase.Overtime)
            {
                // Each night's opening lines, once the night has run long enough.
                if (night == 1 && sim.Elapsed >= 7f) { Story(talk, "N01_RAD_01", "N01_RAD_02", "N01_RAD_03"); }
                if (night == 2 && sim.Elapsed >= 6f) { Story(talk, "N02_RAD_01", "N02_RAD_02", "N02_RAD_03"); }
                if (night == 5 && sim.Elapsed >= 5f) { Story(talk, "N05_RAD_01", "N05_RAD_02"); }
                NearMisses(talk, sim);
            }
            foreach (var ev in events)
            {
                var ship = Find(sim, ev.ShipId);
                switch (ev.Type)
                {
                    case NightEventType.ShipSpawned:
                        // Story itself keeps this from repeating, so a second large ship on night
                        // 2 stays silent.
                        if (night == 2 && ship != null && ship.Kind == ShipKind.Large && !ship.IsToby)
                        { Story(talk, "N02_RAD_04"); }
                        break;
                    case NightEventType.CourseAccepted:
                        // The explicit said check matters here. Once the story line has played,
                        // later large ships fall through to the ordinary turn reaction instead of
                        // getting no line at all.
                        if (night == 4 && ship != null && ship.Kind == ShipKind.Large && !ship.IsToby
                            && !said.Contains("N04_RAD_03")) { Story(talk, "N04_RAD_03"); }
                        else if (!tutorialBusy && ship != null && !ship.Invulnerable)
                        { talk.Say(turnFlip++ % 2 == 0 ? "MIC_REACT_01" : "MIC_REACT_03", SpeechKind.Reaction, 10f); }
                        break;
                    case NightEventType.ShipSaved:
                        // A saved ship may already be gone from sim.Ships, so its kind comes from
                        // the record. Toby and invulnerable ships were never recorded, so their
                        // saves get no line.
                        if (kinds.TryGetValue(ev.ShipId, out var savedKind))
                        {
                            // The perfect-save line is chosen only when ev.Value is at least 1. It
                            // goes through Once, so two perfect saves in one frame speak it once.
                            if (savedKind == ShipKind.Large && night == 5 && !said.Contains("N05_RAD_03"))
                            { Story(talk, "N05_RAD_03"); }
                            else if (ev.Value >= 1f)
                            { Once(talk, perfectFlip++ % 2 == 0 ? "MIC_PERFECT_01" : "MIC_PERFECT_02", SpeechKind.Story, 4f); }
                            else if (savedKind == ShipKind.Barge)
                            { talk.Say("CAP_REACT_01", SpeechKind.Reaction, 10f); }
                            else if (savedKind == ShipKind.Large)
                            { talk.Say("CAP_REACT_02", SpeechKind.Reaction, 10f); }
                            else
                            { talk.Say(exitFlip++ % 2 == 0 ? "MIC_REACT_02" : "MIC_REACT_04", SpeechKind.Reaction, 10f); }
                        }
                        break;
                    case NightEventType.ShipLost:
                        // ev.Value holds the failure cause. Any cause not listed falls to the
                        // generic loss line.
                        switch ((FailCause)ev.Value)
                        {
                            // Once keeps simultaneous losses of the same cause, such as two ships
                            // grounding in one frame, down to one line.
                            case FailCause.Grounded: Once(talk, "MIC_LOSS_01", SpeechKind.Warning, 10f); break;
                            case FailCause.ShipsCollided: Once(talk, "MIC_LOSS_02", SpeechKind.Warning, 10f); break;
                            case FailCause.WrongGate:  Once(talk, "MIC_LOSS_03", SpeechKind.Warning, 10f); break;
                            case FailCause.DeliveryLost: Once(talk, "MIC_CONTEXT_03", SpeechKind.Warning, 10f); break;
                            default: Once(talk, "MIC_LOSS_04", SpeechKind.Warning, 10f); break;
                        }
                        break;
                    case NightEventType.FuelLow: talk.Say("MIC_SYS_01", SpeechKind.Warning, 10f); break;
                    case NightEventType.FuelCritical: talk.Say("MIC_SYS_02", SpeechKind.Warning, 10f); break;
                    case NightEventType.FuelEmpty: talk.Say("MIC_SYS_03", SpeechKind.Warning, 10f); break;
                    case NightEventType.FuelRestored: talk.Say("MIC_SYS_08", SpeechKind.Story, 4f); break;
                    case NightEventType.TobyIncoming:
                        // The first Toby arrival on nights 3 and 4 plays that night's story. Every
                        // other arrival gets the generic line.
                        if (night == 3 && !said.Contains("N03_RAD_01"))
                        { Story(talk, "N03_RAD_01", "N03_RAD_02", "N03_RAD_03"); }
                        else if (night == 4 && !said.Contains("N04_RAD_01"))
                        { Story(talk, "N04_RAD_01", "N04_RAD_02"); }
                        else { talk.Say("TOB_SYS_01", SpeechKind.Story, 20f); }
                        break;
                    case NightEventType.TobyWrongApproach: talk.Say("TOB_SYS_05", SpeechKind.Refusal, 10f); break;
                    case NightEventType.DockingStarted: talk.Say("TOB_SYS_02", SpeechKind.Story, 8f); break;
                    case NightEventType.UnloadStarted:
                        if (!tutorialBusy) { talk.Say("TOB_SYS_03", SpeechKind.Story, 8f); }
                        break;
                    case NightEventType.CargoDelivered:
                        if (night == 4 && !said.Contains("N04_RAD_04")) { Story(talk, "N04_RAD_04"); }
                        else { talk.Say("TOB_SYS_04", SpeechKind.Story, 10f); }
                        break;
                    case NightEventType.Dawn:
                        // Both the dawn context line and the night 5 story can play on the same
                        // dawn. The story plays only if no large-ship save already used it.
                        if (sim.Delivery.Stage == DeliveryStage.Docking || sim.Delivery.Stage == DeliveryStage.Unloading)
                        { talk.Say("MIC_CONTEXT_02", SpeechKind.Story, 5f); }
                        else if (sim.AtSeaAtDawn > 0) { talk.Say("MIC_CONTEXT_01", SpeechKind.Story, 5f); }
                        if (night == 5) { Story(talk, "N05_RAD_03"); }
                        break;
                    case NightEventType.Won:
                        // Losing nothing, with Toby safe, gives the best result. Otherwise saves
                        // are compared with losses: 4 saved against 2 lost picks MIC_RESULT_03,
                        // and 1 against 3 picks MIC_RESULT_02.
                        talk.Say(sim.Lost == 0 && !sim.TobyLost ? "MIC_RESULT_01"
                            : sim.Saved >= sim.Lost ? "MIC_RESULT_03" : "MIC_RESULT_02", SpeechKind.Result, 10f);
                        break;
                }
            }
        }

        // Speaks a line at most once per simulation frame.
        private void Once(Dialogue talk, string id, SpeechKind kind, float maxWait = 10f) { if (frame.Add(id)) { talk.Say(id, kind, maxWait); } }

        private void Story(Dialogue talk, params string[] ids)
        {
            // Only the first id is checked, so a group counts as played once its opening line has
            // been said.
            if (said.Contains(ids[0])) { return; }
            foreach (var id in ids) { said.Add(id); talk.Say(id, SpeechKind.Story, 25f); }
        }

        // Each close pair is voiced once per night.
        private void NearMisses(Dialogue talk, NightSimulation sim)
        {
            var ships = sim.Ships;
            for (var a = 0; a < ships.Count; a++)
            {
                if (!Watched(ships[a])) { continue; }
                for (var b = a + 1; b < ships.Count; b++)
                {
                    if (!Watched(ships[b])) { continue; }
                    // A distance exactly equal to span still counts as close.
                    var span = ships[a].Specs.Radius + ships[b].Specs.Radius + NearMissMargin;
                    if (Vector2.Distance(ships[a].Motion.Position, ships[b].Motion.Position) > span)
                    { continue; }
                    // The smaller id goes in the high 32 bits and the larger in the low bits, so
                    // both orders of a pair give the same key. Ids 3 and 7 give 3·2³² + 7 =
                    // 12884901895.
                    long key = (long)Mathf.Min(ships[a].Id, ships[b].Id) << 32 | (uint)Mathf.Max(ships[a].Id, ships[b].Id);
                    if (!close.Add(key)) { continue; }
                    talk.Say("MIC_SYS_05", SpeechKind.Warning, 10f);
                    // Large ships take precedence, so a large ship passing a barge gets only the
                    // large-ship reaction.
                    if (ships[a].Kind == ShipKind.Large || ships[b].Kind == ShipKind.Large) { talk.Say("CAP_REACT_04", SpeechKind.Story, 3f); }
                    else if (ships[a].Kind == ShipKind.Barge || ships[b].Kind == ShipKind.Barge) { talk.Say("CAP_REACT_03", SpeechKind.Story, 3f); }
                }
            }
        }

        /// <summary>
        /// Ships not yet seen, resolved, moored or invulnerable are never warned about.
        /// </summary>
        private static bool Watched(ShipState ship) =>
            ship.HasBeenVisible && !ship.Resolved && !ship.Moored && !ship.Invulnerable;

        private static ShipState Find(NightSimulation sim, int id)
        {
            // A negative id returns no ship without searching.
            if (id < 0) { return null; }
            foreach (var ship in sim.Ships) { if (ship.Id == id) { return ship; } }
            return null;
        }
    }
}
