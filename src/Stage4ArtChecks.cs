using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Lanravan
{
    /// <summary>
    /// The painted night: the sea and shore render behind the UI, the lantern
    /// stands on the lamp point, ships are painted boats floating on the sea in
    /// depth order, the storm dims the painting. The old map shapes stay
    /// hidden beneath it.
    /// </summary>
    public static class Stage4ArtChecks
    {
        /// <summary>The layers of the hand-painted night, in depth order.</summary>
        public static readonly string[] Layers =
        {
            "Sea painting", "Lamp on the water", "West rocks", "East rocks",
            "Island", "Pier boards", "Lighthouse", "Lanravan on the gallery", "Lamp glow"
        };

        public static void Run(Action<string> capture = null)
        {
            NightArt art = Object.FindFirstObjectByType<NightArt>();
            Stage0MapPreview map = Object.FindFirstObjectByType<Stage0MapPreview>();
            GameFlow flow = Object.FindFirstObjectByType<GameFlow>();
            NightDirector director = Object.FindFirstObjectByType<NightDirector>();
            ShipViewPool pool = Object.FindFirstObjectByType<ShipViewPool>();
            GameplayHud hud = Object.FindFirstObjectByType<GameplayHud>();
            Require(art != null && map != null && flow != null && director != null && pool != null && hud != null, "The painted night is missing; run Tools/Unity.ps1 -Task Setup.");
            Camera camera = map.MapCamera;

            // Night 1 hides the rock layers; with rocks on, the painting
            // shows them.
            art.SetRocks(false);
            foreach (string layer in NightArt.RockLayers)
            {
                Require(art.Find(layer) != null && !art.Find(layer).enabled, "Night 1 must hide " + layer + ".");
            }
            art.SetRocks(true);

            foreach (string layer in Layers)
            {
                Require(art.Find(layer) != null && art.Find(layer).enabled && art.Find(layer).sprite != null, "Layer " + layer + " is missing.");
            }
            foreach (SpriteRenderer layer in art.Layers)
            {
                // Every painted layer must sort below 20.
                Require(layer.sortingOrder < 20, "World layers stay under the interface: " + layer.name);
            }
            foreach (Renderer renderer in map.GetComponentsInChildren<Renderer>(true))
            {
                // Only renderers named in the block-out list must be hidden; other map renderers
                // are left as they are.
                if (Array.IndexOf(NightArt.Blockout, renderer.name) >= 0)
                {
                    Require(!renderer.enabled, "Block-out " + renderer.name + " must be hidden under the painting.");
                }
            }
            Require(art.SeaCovers(), "The sea painting must fill the frame.");

            // The map is gone: what was drawn as four colour gates is now four
            // dashed exits on the painted water, and Toby's corridor is dashes
            // too rather than the old frame.
            Require(art.GateLines.Count == 4, "Each of the four exits must be a dashed line on the water: " + art.GateLines.Count);
            foreach (FloatingDashes exit in art.GateLines)
            {
                Require(exit.Shown && exit.Dashes >= 3, "A gate line must be drawn in dashes: " + exit.name + " " + exit.Dashes);
            }
            // The pier's dashes are the corridor; its old frame is hidden.
            PierView pier = Object.FindFirstObjectByType<PierView>();
            // The pier's dashes must be the very same object as the art's corridor, and the pier's
            // old frame must be off.
            Require(art.Corridor != null && pier.Dashes == art.Corridor
                && !pier.Corridor.enabled && art.Corridor.Dashes >= 8,
                "Toby's corridor must be floating dashes, not a frame.");

            // The painted lantern covers the lamp point.
            Vector3 lamp = camera.WorldToViewportPoint(art.PointOn(art.Find("Lighthouse"), new Vector2(0.5f, 0.21f)));
            Vector3 expectedLamp = camera.WorldToViewportPoint(MarineMap.Lamp);
            // 0.002 of the viewport is about 4 px on a 1920-pixel-wide frame.
            Require(Mathf.Abs(lamp.x - expectedLamp.x) < 0.002f && Mathf.Abs(lamp.y - expectedLamp.y) < 0.002f, "The painted lantern must sit on the lamp point: " + lamp + " / " + expectedLamp);

            // The flow is suspended so its screens do not step the director while the night is set
            // up by hand.
            flow.Suspend();
            director.enabled = true;
            director.LoadNight(3, true);
            director.Begin();
            // Night 3 runs until two fishermen, a barge and a large ship are
            // on the sea at once.
            List<ShipState> sailing = new List<ShipState>();
            ShipState barge = null;
            ShipState largeShip = null;
            // 4200 steps of 1/60 s give at most 70 s to gather the ships.
            for (int step = 0; step < 4200; step++)
            {
                director.Tick(1f / 60f);
                sailing.Clear();
                // The lists are rebuilt on every step, so a ship that left earlier is never kept.
                largeShip = barge = null;
                foreach (ShipState candidate in director.Simulation.Ships)
                {
                    // Resolved ships, Toby and ships not yet on the sea are not counted.
                    if (candidate.Resolved || candidate.IsToby || !candidate.HasEntered) continue;
                    if (candidate.Kind == ShipKind.Fishing) sailing.Add(candidate);
                    else if (candidate.Kind == ShipKind.Barge) barge = candidate;
                    else largeShip = candidate;
                }
                if (sailing.Count >= 2 && barge != null && largeShip != null) break;
            }
            Require(sailing.Count >= 2 && barge != null && largeShip != null,
                "Night 3 must have two fishermen, a barge and a large ship at once.");
            // The beam takes the near fisherman before it is moved, so the held ship is the one
            // the label must follow.
            Require(director.PointerDown(sailing[0].Motion.Position), "The beam must hold the near fisherman.");
            director.Tick(0.3f);

            Require(!sailing[0].Resolved && !sailing[1].Resolved && !barge.Resolved && !largeShip.Resolved, "The ships must still be on the sea.");
            // The ships are set by hand: the two fishermen close enough to
            // overlap, the barge behind the tower.
            Set(sailing[0], new Vector2(-2.5f, 0.1f), 45f);
            Set(sailing[1], new Vector2(-2.22f, 0.5f), 315f);
            Set(largeShip, new Vector2(-6.4f, 5.1f), 315f);
            Set(barge, new Vector2(8.2f, -4.6f), 135f);
            // The night HUD is prepared for rendering before the picture.
            NightHud nightHud = Object.FindFirstObjectByType<NightHud>();
            // The night HUD may be absent, so the call is skipped when none is found.
            nightHud?.PrepareForRender();
            director.Aim(sailing[0].Motion.Position);
            // Present moves the ship views to the hand-set positions before their drawing order is
            // read.
            director.Present();
            foreach (ShipActor view in pool.Active.Values)
            {
                Require(view.Painted && view.ShownSprite != null && !view.ModelVisible
                    && view.DrawingOrder < 0, "Ship " + view.State.Id + " must be painted under the interface.");
            }
            // The two in the water hide one another; the nearer is drawn over.
            ShipActor near = pool.Active[sailing[0].Id];
            ShipActor far = pool.Active[sailing[1].Id];
            ShipActor bargeView = pool.Active[barge.Id];
            Require(near.DrawingOrder > far.DrawingOrder, "The nearer of two overlapping ships is drawn over the farther.");
            Require(near.GateFlag != null && near.GateTint == NightArt.GateColors[sailing[0].Gate]
                && bargeView.GateFlag != null && bargeView.GateTint == NightArt.GateColors[barge.Gate],
                "A ship must fly its gate's colour.");
            Require(art.Find("Gate 0") != null && art.Find("Light pool") != null && art.Find("Light pool").color.a > 0.1f,
                "The gates carry their shapes and the beam lights a pool on the water.");
            Require(bargeView.DrawingOrder < art.Find("Lighthouse").sortingOrder, "A barge behind the tower goes behind it.");
            Require(far.DrawingOrder > art.Find("Island").sortingOrder && far.DrawingOrder > art.Find("Pier boards").sortingOrder,
                "Ships stay over the island and the pier boards.");
            // The label and the signal bar stand above the held ship's drawing.
            float drawingTop = camera.WorldToScreenPoint(near.DrawingTop).y;
            Require(hud.SignalVisible && hud.FocusBottom >= drawingTop - 1f,
                "The label and the signal bar must stand above the held ship's drawing: " + hud.FocusBottom + " / " + drawingTop);
            // Toby, moored at the pier, has his own painted barge.
            ShipState toby = new ShipState(990, ShipKind.Barge, new Vector2(6.25f, -7.45f), 225f, true)
            {
                Moored = true,
                HasBeenVisible = true,
                HasEntered = true
            };
            ShipActor tobyView = pool.Show(toby, ShipKind.Barge, true, camera);
            Require(tobyView.Painted && tobyView.ShownSprite != null && tobyView.ShownSprite != bargeView.ShownSprite
                && !tobyView.Markers.gameObject.activeSelf, "Toby is recognised by his own painted barge.");
            Require(tobyView.DrawingOrder > art.Find("Pier boards").sortingOrder, "Toby is drawn over the pier.");
            if (capture != null) capture("stage-4-night");

            // The cursor lands on the sea in the corners of the frame.
            foreach (Vector3 probe in MarineMap.ProbePoints)
            {
                Vector3 screen = camera.WorldToViewportPoint(probe);
                // Each probe must lie strictly inside the frame, with no point on the edge.
                Require(screen.x > 0f && screen.x < 1f && screen.y > 0f && screen.y < 1f, "Probe " + probe + " must be on screen.");
                // The ray through the probe's own screen point must land back on the sea within
                // 0.01 of it.
                Require(MarineMap.TryProject(camera.ViewportPointToRay(screen), out Vector3 landed) && Vector3.Distance(landed, probe) < 0.01f,
                    "The cursor must land on the sea at " + probe);
            }

            // A stormy night dims the painted sea; a calm one brings the colour back.
            director.LoadNight(4, true);
            StormView storm = director.Storm;
            Require(storm != null && storm.Active && art.Stormy && art.SeaTint == NightArt.StormSea, "The storm must dim the painted sea.");
            // The rain is drawn over the painting.
            Require(storm.RainOrder > art.Find("Lighthouse").sortingOrder + 10, "The rain falls over the painting.");
            director.Begin();
            // 480 steps of 1/60 s run the storm for 8 s before the picture.
            for (int step = 0; step < 480; step++)
            {
                director.Tick(1f / 60f);
                storm.Advance(1f / 60f);
            }
            if (capture != null) capture("stage-4-night-storm");
            // Loading a calm night must restore the white sea tint and leave night 1 for later
            // checks.
            director.LoadNight(1, false);
            Require(!art.Stormy && art.SeaTint == Color.white, "A calm night brings the sea colour back.");

            Debug.Log("STAGE4_ART_PASSED: the night painted with " + art.Layers.Count + " layers under the interface, lantern on the lamp, overlapping pair in depth order, barge behind the tower, Toby over the pier, label above the drawing, cursor in the corners, storm sea.");
        }

        private static void Set(ShipState ship, Vector2 position, float heading)
        {
            ship.Motion = new ShipMotionState(position, heading);
            // UpdateEntry is called after the motion is replaced, so the entry state follows the
            // new position.
            ship.UpdateEntry();
        }

        private static void Require(bool condition, string message)
        {
            if (!condition) throw new Exception("STAGE4: " + message);
        }
    }
}
