/*
 * When its config loads, calls SettingsLoaded on the part's ModuleAblativeDecal, if one exists,
 * and saves a finish string.
 */
using UnityEngine;

namespace AblatorDecals
{
    public class ModuleAblativeDecalFinish : PartModule
    {
        public override void OnLoad(ConfigNode node)
        {
            if (part == null) return;
            var decal = part.FindModuleImplementing<ModuleAblativeDecal>();
            if (decal != null) decal.SettingsLoaded();
        }

        [KSPField(isPersistant = true)]
        public string finish = "Black";
    }
}
