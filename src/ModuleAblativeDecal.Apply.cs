/*
 * Applies a finished tile build to the decal. In the editor it reuses tile hosts in place; in
 * flight it recreates them on the covered parts' own transforms. It then updates targets, covered
 * area, mass text and editor fields. In flight it rebuilds physics colliders, dropping boxes that
 * overlap landing-gear volumes, and makes physics ignore contacts between tiles and nearby parts.
 * Helpers pick the covered parts, drive editor highlighting and toggle colliders while another
 * part is held. RebuildColliders must run after Apply sets targets, because GearVolumes reads
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace AblatorDecals
{
	public partial class ModuleAblativeDecal : PartModule, IPartMassModifier, IPartCostModifier
	{
		void Apply(BuildJob job)
		{
			// A failed job is only logged, so the previous tiles, targets and colliders stay as
			// they were.
			if (job.Error != null)
			{
				Debug.LogError("[AblatorDecals] " + PartName + ": build failed: " + job.Error);
				return;
			}
			var sw = Stopwatch.StartNew();
			var result = job.Result;
			bool inFlight = HighLogic.LoadedSceneIsFlight;
			// Unless attached and on a surface, tile owners are ignored and every tile hangs off
			// decalRoot as a flat preview.
			bool wrapped = job.Attached && job.OnSurface;
			bool wasBlocked = blocked;
			blocked = job.Blocked;
			// Status text and the screen message change only when blocked flips, so repeated
			// builds do not re-post the message.
			if (blocked != wasBlocked && !inFlight)
			{
				status = blocked ? KSP.Localization.Localizer.Format("#LOC_AblatorDecals_occupied") : "";
				Fields["status"].guiActiveEditor = blocked;
				MonoUtilities.RefreshPartContextWindow(part);
				if (blocked)
					ScreenMessages.PostScreenMessage(
						KSP.Localization.Localizer.Format("#LOC_AblatorDecals_occupied_msg"), 4f, ScreenMessageStyle.UPPER_LEFT);
			}
			// Blocked overrides premade, so the occupied status is never replaced by the premade
			// text.
			bool nowPremade = job.Premade != null && !blocked;
			if (nowPremade != premadeShown && !inFlight)
			{
				premadeShown = nowPremade;
				foreach (var name in new[] { "tileSize", "patternAngle", "tileGap", "thickness" })
					if (Fields[name] != null) Fields[name].guiActiveEditor = !nowPremade;
				if (!blocked)
				{
					status = nowPremade ? KSP.Localization.Localizer.Format("#LOC_AblatorDecals_premade") : "";
					Fields["status"].guiActiveEditor = nowPremade;
				}
				MonoUtilities.RefreshPartContextWindow(part);
			}
			if (job.Attached && !job.OnSurface && !job.Blocked && part.parent != null)
				Debug.LogWarning("[AblatorDecals] " + PartName + ": no usable surface of " + part.parent.partInfo.name + " under the decal" +
					(inFlight ? ", no tiles" : ", showing flat preview"));
			if (result.HitTileLimit)
				Debug.LogWarning("[AblatorDecals] " + PartName + ": tile limit " + maxTiles + " reached, increase tile size");

			var changed = new List<Part>();
			bool hostsAdded = false;
			// Holders are captured before hosts change, so ResetHolders later gets both the old
			// and the new ones.
			var holders = inFlight ? new List<Part>() : HostHolders();
			// Old targets are kept so that parts which lost coverage are also passed to
			// NotifyYounger.
			var prev = new HashSet<Part>(targets);
			// In flight with exposure bins, the old hosts are copied before ClearHosts so
			// CarryExposure can receive them once the new hosts exist.
			var carry = inFlight && binExposure.Count > 0 ? new List<TileHost>(hosts) : null;
			// Flight never reuses hosts: all are cleared and rebuilt, after refreshing the old
			// target parts' highlighters.
			if (inFlight)
			{
				hostsAdded = hosts.Count > 0;
				foreach (var h in hosts)
					if (h.TargetPart != null) h.TargetPart.RefreshHighlighter();
				ClearHosts();
			}
			// In the editor, colliders are switched only when the held-part state differs from
			// othersHeld.
			if (!inFlight && NonDecalHeld() != othersHeld) SetColliders(othersHeld);
			var decalToWorld = part.partTransform.localToWorldMatrix;
			int i = 0;
			foreach (var pt in result.Parts)
			{
				// A negative or out-of-range owner index gives no body, so that tile stays on
				// decalRoot.
				Body b = wrapped && pt.Owner >= 0 && pt.Owner < job.Bodies.Length ? job.Bodies[pt.Owner] : null;
				Part owner = b != null ? b.Part : null;
				Transform hostParent = decalRoot.transform;
				int hostLayer = decalRoot.layer;
				Matrix4x4 toHost = hostParent.worldToLocalMatrix * decalToWorld;
				// All flight tiles, and editor tiles on gear or flaps, are parented to the body
				// transform so they move with it. A tile whose owner or transform is missing is
				// skipped and does not advance i.
				if (inFlight || b != null && (b.Gear || b.Flap))
				{
					if (owner == null || owner.partTransform == null || b.T == null)
						continue;
					hostParent = b.T;
					Transform ownerModel = owner.partTransform.Find("model");
					// Flaps use their own transform's layer; other parts use the layer of their
					// "model" child, or of the part object if there is none.
					hostLayer = b.Flap ? b.T.gameObject.layer : (ownerModel != null ? ownerModel.gameObject : owner.gameObject).layer;
					toHost = b.ToDecal.inverse;
				}
				TileHost host;
				// The editor reuses a live host at the same index, re-parenting it only when
				// needed; a dead host is destroyed and replaced at that index.
				if (!inFlight && i < hosts.Count && hosts[i].Alive)
				{
					host = hosts[i];
					if (host.Go.transform.parent != hostParent)
					{
						host.Go.transform.SetParent(hostParent, false);
						host.Go.layer = hostLayer;
						hostsAdded = true;
					}
				}
				else
				{
					host = new TileHost(this, owner, hostParent, hostLayer, "AblativeDecalTiles");
					if (!inFlight && i < hosts.Count)
					{
						hosts[i].Destroy();
						hosts[i] = host;
					}
					else
					{
						hosts.Add(host);
					}
					hostsAdded = true;
				}
				i++;
				host.Apply(pt, toHost, tileTemplate, jointTemplate, backTemplate);
				if (!inFlight)
					host.SetMeshCollider(b == null || (!b.Gear && !b.Flap), !othersHeld);
				if (owner != null && !changed.Contains(owner)) changed.Add(owner);
			}
			if (!inFlight)
			{
				// Hosts left over from a larger build are trimmed from the end; for example, 5
				// hosts and 3 parts destroy the last 2.
				while (hosts.Count > i)
				{
					hosts[hosts.Count - 1].Destroy();
					hosts.RemoveAt(hosts.Count - 1);
					hostsAdded = true;
				}
			}
			if (!inFlight && hostsAdded)
			{
				holders.Add(part);
				holders.AddRange(HostHolders());
				ResetHolders(holders);
			}
			if (inFlight)
			{
				foreach (var p in changed)
					p.RefreshHighlighter();
			}
			targets = changed.ToArray();
			frontal = new double[targets.Length];
			partsCovered = targets.Length;
			lastResult = result;
			if (inFlight)
				onTiles = PartsOnTiles();
			prev.UnionWith(changed);
			NotifyYounger(prev);
			PlaceAnchor();

			if (!inFlight)
			{
				// cockpitShape is shown only when the parent has cover planes. smoothHull is shown
				// when there is no cover or cockpitShape is off. The window refreshes only on
				// change.
				bool hasCover = job.Attached && part.parent != null && CoverPlanes(part.parent) != null;
				bool hideNose = !hasCover || !cockpitShape;
				if (Fields["cockpitShape"].guiActiveEditor != hasCover || Fields["smoothHull"].guiActiveEditor != hideNose)
				{
					Fields["cockpitShape"].guiActiveEditor = hasCover;
					Fields["smoothHull"].guiActiveEditor = hideNose;
					MonoUtilities.RefreshPartContextWindow(part);
				}
			}
			// An attached decal with no surface (flat preview) counts zero area, which also gives
			// zero tile mass.
			coveredArea = wrapped || !job.Attached ? result.CoveredArea : 0;
			tileCount = result.TileCount;
			if (carry != null)
				CarryExposure(carry);
			// Char is the used fraction of ablator in flight; for example, 30 left of 120 gives
			// 0.75. The editor, or no ablator, gives 0.
			ApplyChar(inFlight && ablator != null && ablator.maxAmount > 0 ? 1f - (float)(ablator.amount / ablator.maxAmount) : 0);
			lastJob = job;
			RebuildColliders(result, job, inFlight && wrapped);
			// Area times massPerArea times 1000, shown in kg; for example, 2 m² at 0.0005 gives
			// "1.0 kg".
			tileMass = (coveredArea * massPerArea * 1000).ToString("F1") + " kg";
			if (HighLogic.LoadedSceneIsEditor)
				UpdateAblatorAmount();
			nextRebuild = Time.realtimeSinceStartup + 0.1f;
			sw.Stop();
			// Every flight build is logged; editor builds at most once per second.
			if (inFlight || Time.realtimeSinceStartup >= nextEditorLog)
			{
				nextEditorLog = Time.realtimeSinceStartup + 1f;
				int binTotal = 0;
				foreach (var h in hosts)
					binTotal += h.BinCount;
				Debug.Log("[AblatorDecals] build " + HighLogic.LoadedScene + " " + PartName + " " +
					"parts=[" + string.Join(", ", targets.Select(p => p.partInfo.name)) + "] " +
					"onSurface=" + wrapped + " tiles=" + result.TileCount + " partial=" + result.PartialCount + " bins=" + binTotal + " colliders=" + result.Colliders.Length +
					" covered=" + coveredArea.ToString("F2") + "m2 " +
					"time=" + (job.Ms + sw.ElapsedMilliseconds) + "ms (core " + job.Ms + "ms) texture=" + (currentTexture != null ? currentTexture.name : "NONE") + " " +
					"shader=" + tileTemplate.shader.name + " glow=" + GlowName(tileTemplate) + " emissive=" + (currentGlow != null ? currentGlow.name : "none"));
			}
		}

		/// <summary>
		/// Colliders exist only in flight. Gear and inward bodies and boxes overlapping gear are
		/// dropped. Flap boxes go on the flap transform only when flaps is true; all others go on
		/// decalRoot.
		/// </summary>
		void RebuildColliders(TileResult r, BuildJob job, bool flaps)
		{
			ClearColliders();
			if (!HighLogic.LoadedSceneIsFlight)
				return;
			var gear = GearVolumes();
			foreach (var box in r.Colliders)
			{
				Body b = flaps && box.Owner >= 0 && box.Owner < job.Bodies.Length ? job.Bodies[box.Owner] : null;
				if (b != null && (b.Gear || b.Inward))
					continue;
				if (OnGear(box, gear))
					continue;
				if (b != null && b.Flap && b.T != null)
					AddCollider(box, b.T, b.ToDecal.inverse, b.T.gameObject.layer);
				else
					AddCollider(box, decalRoot.transform, Matrix4x4.identity, decalRoot.layer);
			}
			if (HighLogic.LoadedSceneIsFlight)
			{
				GameEvents.OnCollisionIgnoreUpdate.Fire();
				IgnoreTileCollisions();
			}
		}

		/// <summary>
		/// For each wheel child of a target, takes world bounds of enabled renderers and colliders
		/// plus the wheel centre ± (radius + suspension travel) along the host's up axis. Expand
		/// takes a total size, so 2 × gearMargin adds gearMargin on each side.
		/// </summary>
		List<Bounds> GearVolumes()
		{
			var v = new List<Bounds>();
			foreach (var t in targets)
			{
				if (t == null) continue;
				foreach (var c in t.children)
				{
					var wheel = c != null ? c.FindModuleImplementing<ModuleWheelBase>() : null;
					if (wheel == null) continue;
					var b = new Bounds(c.partTransform.position, Vector3.zero);
					foreach (var r in c.GetComponentsInChildren<Renderer>())
						if (r.enabled) b.Encapsulate(r.bounds);
					foreach (var col in c.GetComponentsInChildren<Collider>())
						if (col.enabled) b.Encapsulate(col.bounds);
					var host = wheel.wheelColliderHost;
					if (host != null)
					{
						var susp = c.FindModuleImplementing<ModuleWheels.ModuleWheelSuspension>();
						var center = host.TransformPoint(wheel.center);
						var tip = host.up * (wheel.radius + (susp != null ? susp.suspensionDistance : 0)) * host.lossyScale.y;
						b.Encapsulate(center + tip);
						b.Encapsulate(center - tip);
					}
					b.Expand(2f * gearMargin);
					v.Add(b);
				}
			}
			return v;
		}

		/// <summary>
		/// Builds a world-space axis-aligned box from the hull points, or otherwise from the eight
		/// box corners, and tests it against every gear volume.
		/// </summary>
		bool OnGear(TileBuilder.Box box, List<Bounds> gear)
		{
			if (gear.Count == 0)
				return false;
			var M = part.partTransform.localToWorldMatrix;
			Bounds wb;
			if (box.Hull != null && box.Hull.Length > 0)
			{
				wb = new Bounds(M.MultiplyPoint3x4(box.Hull[0]), Vector3.zero);
				for (int i = 1; i < box.Hull.Length; i++)
					wb.Encapsulate(M.MultiplyPoint3x4(box.Hull[i]));
			}
			else
			{
				// Up × Forward completes the box basis. Corner bits pick signs; for example, i = 5
				// gives +right, −up, +forward half-extents.
				var right = Vector3.Cross(box.Up, box.Forward);
				wb = new Bounds(M.MultiplyPoint3x4(box.Center), Vector3.zero);
				for (int i = 0; i < 8; i++)
				{
					var c = box.Center + 0.5f * (right * box.Size.x * ((i & 1) == 0 ? -1 : 1) + box.Up * box.Size.y * ((i & 2) == 0 ? -1 : 1) + box.Forward * box.Size.z * ((i & 4) == 0 ? -1 : 1));
					wb.Encapsulate(M.MultiplyPoint3x4(c));
				}
			}
			return gear.Any(g => g.Intersects(wb));
		}

		/// <summary>
		/// othersHeld is kept as the inverse of on, and AddCollider reads it for new colliders.
		/// </summary>
		void SetColliders(bool on)
		{
			othersHeld = !on;
			foreach (var g in colliderObjects)
				if (g != null) g.GetComponent<Collider>().enabled = on;
			foreach (var h in hosts)
				if (h.Alive) h.EnableCollider(on);
			if (anchor != null)
				anchor.GetComponent<Collider>().enabled = on;
		}

		/// <summary>
		/// The result is cached per frame in static fields, so all decal modules share one
		/// selection lookup each frame.
		/// </summary>
		static bool NonDecalHeld()
		{
			int f = Time.frameCount;
			if (f != heldCheckFrame)
			{
				heldCheckFrame = f;
				var p = EditorLogic.SelectedPart;
				heldNonDecalCached = p != null && p.FindModuleImplementing<ModuleAblativeDecal>() == null;
			}
			return heldNonDecalCached;
		}

		/// <summary>
		/// Returns false when nothing is held, or when the held part is this part or one of its
		/// ancestors.
		/// </summary>
		bool OtherPartHeld()
		{
			var held = EditorLogic.SelectedPart;
			if (held == null)
				return false;
			for (var p = part; p != null; p = p.parent)
				if (p == held)
					return false;
			return true;
		}

		/// <summary>
		/// Highlight level 2 (red) means blocked and attached; 1 means the context menu is open; 0
		/// means default. Part highlighting is touched only when the level changes.
		/// </summary>
		void UpdateFocus()
		{
			bool show = UIPartActionController.Instance != null && UIPartActionController.Instance.ItemListContains(part, false);
			if (anchorRenderer != null)
				anchorRenderer.enabled = show || HighlightAll || Mouse.HoveredPart == part;
			int want = blocked && part.parent != null && !detached ? 2 : (show ? 1 : 0);
			if (want == shownHighlight)
				return;
			shownHighlight = want;
			if (want == 0)
				part.SetHighlightDefault();
			else
			{
				part.SetHighlightType(Part.HighlightType.AlwaysOn);
				part.SetHighlightColor(want == 2 ? Color.red : Part.defaultHighlightPart);
				part.SetHighlight(true, false);
			}
		}

		/// <summary>
		/// Builds a hexagonal ring with outer vertices at radius 1 and inner ones at 0.65. Each of
		/// the six segments has two triangles per side, with reversed winding on the back, so it
		/// shows from both sides.
		/// </summary>
		static Mesh RingMesh()
		{
			const int n = 6;
			var v = new Vector3[n * 2];
			var tri = new List<int>();
			for (int i = 0; i < n; i++)
			{
				float a = 2f * Mathf.PI / n * i;
				v[i] = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
				v[i + n] = v[i] * 0.65f;
				int j = (i + 1) % n;
				tri.AddRange(new[] { i, i + n, j, j, i + n, j + n });
				// flip side
				tri.AddRange(new[] { i, j, i + n, j, j + n, i + n });
			}
			var m = new Mesh { name = "AblativeDecalAnchor", vertices = v, triangles = tri.ToArray() };
			m.RecalculateNormals();
			m.RecalculateBounds();
			return m;
		}

		/// <summary>
		/// Box centre and axes are mapped into parent space. On a foreign parent, scale cancels
		/// that parent's scale against the part's; for example, part 1 and parent 2 give 0.5.
		/// </summary>
		void AddCollider(TileBuilder.Box box, Transform parent, Matrix4x4 decalToParent, int layer)
		{
			var go = new GameObject("AblativeDecalCollider");
			go.layer = layer;
			var t = go.transform;
			t.SetParent(parent, false);
			t.localPosition = decalToParent.MultiplyPoint3x4(box.Center);
			t.localRotation = Quaternion.LookRotation(decalToParent.MultiplyVector(box.Forward), decalToParent.MultiplyVector(box.Up));
			if (parent != decalRoot.transform)
			{
				var ps = part.partTransform.lossyScale;
				var hs = parent.lossyScale;
				t.localScale = new Vector3(ps.x / hs.x, ps.y / hs.y, ps.z / hs.z);
			}
			Collider col;
			// Hulls of six or more points become convex mesh colliders, with points moved from
			// decal space into the collider's own local space. Otherwise a box is used, each side
			// at least 0.01.
			if (box.Hull != null && box.Hull.Length >= 6)
			{
				var m = ColliderHull.ToMesh(box.Hull, Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale).inverse * decalToParent);
				colliderMeshes.Add(m);
				var mc = go.AddComponent<MeshCollider>();
				mc.convex = true;
				mc.sharedMesh = m;
				col = mc;
			}
			else
			{
				var bc = go.AddComponent<BoxCollider>();
				bc.size = Vector3.Max(box.Size, Vector3.one * 0.01f);
				col = bc;
			}
			// A collider created while another part is held starts disabled.
			col.enabled = !othersHeld;
			colliderObjects.Add(go);
		}

		/// <summary>
		/// noCollide grows across calls, with destroyed parts pruned first. The walk then covers
		/// all descendants once, thanks to the skip set, and leaves out colliders of the decal part
		/// itself.
		/// </summary>
		void IgnoreTileCollisions()
		{
			var tiles = colliderObjects.Where(g => g != null).Select(g => g.GetComponent<Collider>()).Where(c => c != null).ToArray();
			noCollide.RemoveWhere(p => p == null);
			noCollide.UnionWith(part.children);
			noCollide.UnionWith(onTiles.Where(p => p != null));
			noCollide.UnionWith(targets.Where(t => t != null && t.FindModuleImplementing<ModuleWheelBase>() != null));
			if (tiles.Length == 0)
				return;
			var stack = new Stack<Part>(noCollide);
			var skip = new HashSet<Part>();
			while (stack.Count > 0)
			{
				var pt = stack.Pop();
				if (pt == null || !skip.Add(pt))
					continue;
				foreach (var c in pt.children)
					stack.Push(c);
				foreach (var col in pt.GetComponentsInChildren<Collider>(true))
				{
					var colliderPart = col.GetComponentInParent<Part>();
					if (colliderPart == part)
						continue;
					foreach (var tc in tiles)
						Physics.IgnoreCollision(tc, col);
				}
			}
		}

		/// <summary>
		/// Only sets ignoreFrames to 2; the handler does no collision work itself.
		/// </summary>
		void OnCollisionIgnoreUpdate()
		{
			ignoreFrames = 2;
		}

		/// <summary>
		/// Needs a non-null parent. The parent comes first, then its glued or shielded-port
		/// children, excluding this part and dyingPart.
		/// </summary>
		Part[] TargetParts()
		{
			var l = new List<Part> { part.parent };
			// children covered along with the parent: glued parts + ports that shield a docking node
			l.AddRange(part.parent.children.Where(c => c != null && c != part && c != dyingPart && (Glued(c) || ShieldedPort(c))));
			return l.ToArray();
		}

		/// <summary>
		/// Stack-attached part with exactly one stack node and a docking node with a non-negative
		/// deploy animation index, and with no decal child.
		/// </summary>
		static bool ShieldedPort(Part c)
		{
			if (c.attachMode != AttachModes.STACK)
				return false;
			if (c.attachNodes.Count(nd => nd.nodeType == AttachNode.NodeType.Stack) != 1)
				return false;
			var dock = c.FindModuleImplementing<ModuleDockingNode>();
			if (dock == null || dock.deployAnimationController < 0)
				return false;
			return !c.children.Any(k => k != null && k.FindModuleImplementing<ModuleAblativeDecal>() != null);
		}

		/// <summary>
		/// Surface-attached control surface or intake with no decal child of its own.
		/// </summary>
		static bool Glued(Part c)
		{
			if (c.attachMode != AttachModes.SRF_ATTACH)
				return false;
			if (c.FindModuleImplementing<ModuleControlSurface>() == null && c.FindModuleImplementing<ModuleResourceIntake>() == null)
				return false;
			return !c.children.Any(k => k != null && k.FindModuleImplementing<ModuleAblativeDecal>() != null);
		}
	}
}
