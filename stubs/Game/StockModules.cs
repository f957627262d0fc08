// Stand-in for the game's API (the stock part modules the plug-in looks for), not the game: each
// holds only the settings the plug-in reads, loaded from its MODULE node like the game's own.
using System.Collections.Generic;
using UnityEngine;

public class ModuleAnimateGeneric : PartModule
{
    [KSPField] public string animationName;
}

public class ModuleCargoBay : PartModule
{
    [KSPField] public int DeployModuleIndex;
    [KSPField] public float closedPosition;
}

public class ModuleDockingNode : PartModule
{
    // -1: the port has no deploy animation.
    [KSPField] public int deployAnimationController = -1;
    [KSPField] public float deployAnimationTarget = 1f;
}

public class ModuleControlSurface : PartModule
{
    [KSPField] public string transformName;
}

public class ModuleResourceIntake : PartModule
{
    [KSPField] public string intakeTransformName;
}

public class ModuleRCS : PartModule
{
    [KSPField] public string thrusterTransformName;
}

public class ModuleInventoryPart : PartModule
{
    // The names of the parts stored.
    public List<string> storedParts = new List<string>();

    public bool ContainsPart(string partName) => storedParts.Contains(partName);

    public bool RemoveNPartsFromInventory(string partName, int partsToRemove, bool playSound)
    {
        for (int i = 0; i < partsToRemove; i++)
            if (!storedParts.Remove(partName)) return false;
        return true;
    }
}

public class ModuleWheelBase : PartModule
{
    [KSPField] public Vector3 center;
    [KSPField] public float radius;
    // Set by the game from the model.
    public Transform wheelColliderHost;
}

namespace ModuleWheels
{
    public class ModuleWheelDeployment : PartModule
    {
        [KSPField] public string animationStateName, animationTrfName;
        [KSPField] public float deployedPosition = 1f;
    }

    public class ModuleWheelSuspension : PartModule
    {
        [KSPField] public float suspensionDistance;
    }
}
