using UnityEngine;
using System.Collections.Generic;

namespace Lanravan
{
    /// Ship view pool. Binds pooled ShipActor instances to ship IDs frame by frame; ships that are
    /// not shown again in a frame go back to the idle pool of their template.
    public sealed class ShipViewPool : MonoBehaviour
    {
        public const int TobyTemplate = 3;

        /// <summary>
        /// The template index must stay within 0..3, the number of idle lists, and Configure must
        /// keep that order.
        /// </summary>
        [SerializeField] private ShipActor[] templates = new ShipActor[4];   // one per ShipKind, [3] Toby
        private readonly Dictionary<int, ShipActor> active = new Dictionary<int, ShipActor>();
        private readonly Dictionary<ShipActor, int> templateOf = new Dictionary<ShipActor, int>();
        private readonly List<ShipActor>[] idle = {
            new List<ShipActor>(), new List<ShipActor>(), new List<ShipActor>(), new List<ShipActor>()};
        private readonly HashSet<int> shown = new HashSet<int>();
        private readonly List<int> stale = new List<int>();

        public IReadOnlyDictionary<int, ShipActor> Active { get { return active; } }
        public ShipActor Toby { get; private set; }

        public void Configure(ShipActor[] prefabs) { templates = prefabs; }

        /// Start a frame. Ships not shown before EndFrame are released.
        public void BeginFrame()
        {
            shown.Clear();
        }

        /// Bind or reuse the actor for this ship in this frame. kind picks the template,
        /// unless the ship is Toby.
        public ShipActor Show(ShipState ship, ShipKind kind, bool toby, Camera camera)
        {
            int t = toby ? TobyTemplate : (int)kind;
            ShipActor actor;
            // A ship already bound in this frame keeps its actor. Only a change of template, for
            // example becoming Toby, swaps it.
            if (active.TryGetValue(ship.Id, out actor) && templateOf[actor] != t)
            {
                // The template changed: release the old actor and take one of the new template.
                Release(ship.Id);
                actor = null;
            }
            if (actor == null)
            {
                actor = Take(t);
                active[ship.Id] = actor;
            }
            actor.Bind(ship);
            actor.RefreshView(camera);
            if (toby) Toby = actor;
            shown.Add(ship.Id);
            return actor;
        }

        public void EndFrame()
        {
            stale.Clear();
            foreach (var kv in active)
                if (!shown.Contains(kv.Key)) stale.Add(kv.Key);
            // Ids are collected first because Release removes entries from active, which cannot
            // happen while active is being enumerated.
            foreach (int id in stale) Release(id);
        }

        public void Clear()
        {
            shown.Clear();
            // With nothing marked as shown, every active actor goes back to its idle list. None
            // are destroyed.
            EndFrame();
        }

        private ShipActor Take(int template)
        {
            var pool = idle[template];
            if (pool.Count > 0)
            {
                // Taken from the end, so removal never shifts the list.
                var a = pool[pool.Count - 1];
                pool.RemoveAt(pool.Count - 1);
                return a;
            }
            var fresh = Instantiate(templates[template], transform);
            // Copies the template name, so instances do not carry the clone suffix.
            fresh.name = templates[template].name;
            // Only fresh instances are recorded. Reused actors keep their entry, so templateOf
            // spans both active and idle actors.
            templateOf[fresh] = template;
            return fresh;
        }

        private void Release(int id)
        {
            var actor = active[id];
            active.Remove(id);
            // Toby is cleared so it never points at an idle actor.
            if (actor == Toby) Toby = null;
            actor.Unbind();
            idle[templateOf[actor]].Add(actor);
        }
    }
}
