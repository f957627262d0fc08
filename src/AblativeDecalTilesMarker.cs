using System;
using UnityEngine;

namespace AblatorDecals
{
    public class AblativeDecalTilesMarker : MonoBehaviour
    {
        /// <summary>
        /// Never copied with the object, so a copy starts without an owner and removes itself.
        /// </summary>
        [NonSerialized]
        private PartModule owner;

        public void SetOwner(PartModule module)
        {
            owner = module;
        }

        // A marker without an owning module detaches and destroys itself, then resets
        // the renderer caches of the part it was under.
        void Start()
        {
            if (owner != null)
            {
                return;
            }
            var part = GetComponentInParent<Part>();
            // Destroy takes effect only at frame end, so unparenting first keeps the cache reset
            // from finding this marker under the part.
            transform.SetParent(null, false);
            Destroy(gameObject);
            if (part != null)
            {
                TileHost.ResetRendererCaches(part);
            }
        }
    }
}
