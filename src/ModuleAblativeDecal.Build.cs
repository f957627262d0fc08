/*
 * Gathers the inputs for a decal build and runs it, on a worker thread or at once. Cover planes,
 * regions and windows are read from the game database once into static dictionaries keyed by part
 * name, and pre-made cover meshes are read from disk once per file path. Keep-out boxes and the
 * tile centres that older decals already placed are gathered in this part's local space, where
 * older means a lower persistentId. RequestBuild runs Work on the thread pool and keeps one job in
 * flight, Receive applies its result and starts another if inputs changed, and BuildNow does both
 * steps at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace AblatorDecals
{
	public partial class ModuleAblativeDecal : PartModule, IPartMassModifier, IPartCostModifier
	{
		/// <summary>
		/// Moves a plane stored as (normal, w), with normal·x + w = 0, into the pose's space: it
		/// takes the plane point -w·n, transforms that point and the normal, then rebuilds w.
		/// Example: normal (0,1,0) and w = -2 is the plane y = 2; with a pose that shifts by
		/// (0,3,0), the point (0,2,0) becomes (0,5,0), giving w = -5, the plane y = 5.
		/// </summary>
		private static Vector4 ToDecal(Vector4 plane, Matrix4x4 pose)
		{
			Vector3 n = new Vector3(plane.x, plane.y, plane.z);
			Vector3 nd = pose.MultiplyVector(n).normalized;
			// -w·n lies on the plane only for a unit normal, which CoverPlanes and ParseRegion
			// give by normalizing.
			Vector3 pd = pose.MultiplyPoint3x4(-plane.w * n);
			return new Vector4(nd.x, nd.y, nd.z, -Vector3.Dot(nd, pd));
		}

		/// <summary>
		/// The first call fills the static covers table from every ABLATORDECAL_COVER node, and
		/// later calls only look parts up.
		/// </summary>
		private static Cover CoverPlanes(Part p)
		{
			if (covers == null)
			{
				covers = new Dictionary<string, Cover>();
				foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("ABLATORDECAL_COVER"))
				{
					string name = n.GetValue("part");
					if (string.IsNullOrEmpty(name))
					{
						continue;
					}
					List<Vector4> clip = new List<Vector4>();
					List<Vector4> cut = new List<Vector4>();
					bool keepRcs;
					foreach (ConfigNode plane in n.GetNodes("PLANE"))
					{
						// A plane missing normal or point is skipped. Each one is stored as (n,
						// -n·point), so n·x + w is the signed distance from it.
						if (!plane.HasValue("normal") || !plane.HasValue("point"))
						{
							continue;
						}
						Vector3 nrm = ConfigNode.ParseVector3(plane.GetValue("normal")).normalized;
						Vector3 pt = ConfigNode.ParseVector3(plane.GetValue("point"));
						bool isCut;
						// If cut is absent or unparsable, isCut stays false and the plane goes to
						// the clip list.
						bool.TryParse(plane.GetValue("cut"), out isCut);
						(isCut ? cut : clip).Add(new Vector4(nrm.x, nrm.y, nrm.z, -Vector3.Dot(nrm, pt)));
					}
					bool.TryParse(n.GetValue("keepRcs"), out keepRcs);
					float side;
					// Parsed with the invariant culture; a missing or bad value leaves side at 0.
					float.TryParse(n.GetValue("ceramicSideDeg"), System.Globalization.NumberStyles.Float,
						System.Globalization.CultureInfo.InvariantCulture, out side);
					// ceramicAll forces 90°, which passes the ≥ 89.5 test in the return below even
					// when the cover has no planes or regions.
					if (bool.TryParse(n.GetValue("ceramicAll"), out bool all) && all)
					{
						side = 90f;
					}
					Cover c = new Cover {
						Clip = clip.ToArray(),
						Cut = cut.ToArray(),
						KeepRcs = keepRcs,
						CeramicSideDeg = side,
						CeramicAxis = bool.TryParse(n.GetValue("ceramicAxis"), out bool axis) && axis,
						Regions = n.GetNodes("REGION").Select(ParseRegion).Where(r => r != null).ToArray()
					};
					// The key is trimmed with underscores turned into dots, so it matches
					// partInfo.name. A later node for the same part replaces an earlier one.
					covers[name.Trim().Replace('_', '.')] = c;
				}
			}
			// A cover with no planes, no regions and a side angle under 89.5° is stored but
			// reported as null.
			return p.partInfo != null && covers.TryGetValue(p.partInfo.name, out Cover found) && (found.Clip.Length + found.Cut.Length + found.Regions.Length > 0 || found.CeramicSideDeg >= 89.5f) ? found : null;
		}

		/// <summary>
		/// A loop value reads as "x y, x y, ...". A point that is not exactly two numbers is
		/// dropped, and a loop left with fewer than three points is dropped. Null comes back when
		/// no loop survives or u or v is missing, and the caller's Where filters those out.
		/// </summary>
		private static CoverRegion ParseRegion(ConfigNode rn)
		{
			List<Vector2[]> loops = new List<Vector2[]>();
			foreach (string line in rn.GetValues("loop"))
			{
				List<Vector2> v = new List<Vector2>();
				foreach (string pt in line.Split(','))
				{
					string[] xy = pt.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
					float x, y;
					if (xy.Length == 2 && float.TryParse(xy[0], System.Globalization.NumberStyles.Float,
						System.Globalization.CultureInfo.InvariantCulture, out x)
						&& float.TryParse(xy[1], System.Globalization.NumberStyles.Float,
							System.Globalization.CultureInfo.InvariantCulture, out y))
					{
						v.Add(new Vector2(x, y));
					}
				}
				if (v.Count >= 3) loops.Add(v.ToArray());
			}
			if (loops.Count == 0 || !rn.HasValue("u") || !rn.HasValue("v")) return null;
			List<Vector4> domain = new List<Vector4>();
			foreach (string line in rn.GetValues("domain"))
			{
				// Each domain line needs six numbers, a normal and then a point. A line with a
				// wrong count or any unparsable entry is skipped.
				float[] n = line.Split(',').Select(s => float.TryParse(s.Trim(),
					System.Globalization.NumberStyles.Float,
					System.Globalization.CultureInfo.InvariantCulture, out float q) ? q : float.NaN).ToArray();
				if (n.Length == 6 && !n.Any(float.IsNaN))
				{
					Vector3 nm = new Vector3(n[0], n[1], n[2]).normalized;
					domain.Add(new Vector4(nm.x, nm.y, nm.z, -Vector3.Dot(nm, new Vector3(n[3], n[4], n[5]))));
				}
			}
			// origin defaults to zero, and u and v are normalized.
			return new CoverRegion {
				O = rn.HasValue("origin") ? ConfigNode.ParseVector3(rn.GetValue("origin")) : Vector3.zero,
				A = ConfigNode.ParseVector3(rn.GetValue("u")).normalized,
				B = ConfigNode.ParseVector3(rn.GetValue("v")).normalized,
				Loops = loops.ToArray(),
				Domain = domain.ToArray()
			};
		}

		/// <summary>
		/// Origin, axes and domain planes move into the pose. Loops are 2D coordinates along A and
		/// B, so the same array is reused rather than transformed.
		/// </summary>
		private static CoverRegion ToDecal(CoverRegion r, Matrix4x4 pose) => new CoverRegion {
			O = pose.MultiplyPoint3x4(r.O),
			A = pose.MultiplyVector(r.A).normalized,
			B = pose.MultiplyVector(r.B).normalized,
			Loops = r.Loops,
			Domain = r.Domain.Select(d => ToDecal(d, pose)).ToArray()
		};

		/// <summary>
		/// Only Hex and Square shapes have files, named after the part with dots turned back into
		/// underscores. A null result is cached too, so a missing or unreadable file is checked
		/// only once per path.
		/// </summary>
		private static TileResult PremadeCover(Part p, TileShape shape)
		{
			if (p?.partInfo == null || shape != TileShape.Hex && shape != TileShape.Square) return null;
			string path = System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "AblatorDecals",
				"Covers", p.partInfo.name.Replace('.', '_') + "_" + shape + ".bin");
			if (premadeCovers.TryGetValue(path, out TileResult r)) return r;
			try {
				r = System.IO.File.Exists(path) ? CoverMesh.Read(System.IO.File.ReadAllBytes(path)) : null;
			} catch (Exception x) {
				Debug.LogWarning("[AblatorDecals] cover file " + path + " unreadable, building instead: " + x.Message);
				r = null;
			}
			if (r != null)
				Debug.Log($"[AblatorDecals] pre-made cover {System.IO.Path.GetFileName(path)}: {r.TileCount} tiles, {r.CoveredArea:F2} m2");
			premadeCovers[path] = r;
			return r;
		}

		/// <summary>
		/// Younger decals, on parts with a higher persistentId, place around older ones, so each
		/// one whose last targets include a touched part must rebuild. In flight it does so now,
		/// and in the editor it is marked pending.
		/// </summary>
		private void NotifyYounger(HashSet<Part> touched)
		{
			foreach (ModuleAblativeDecal other in ShipDecals())
			{
				if (other.part.persistentId > part.persistentId
					&& other.lastTargets.Any(touched.Contains))
				{
					if (HighLogic.LoadedSceneIsFlight) other.rebuildNow = true; else other.rebuildPending = true;
				}
			}
		}

		/// <summary>
		/// Windows come from both node types, and sizes are halved into half extents. Several nodes
		/// for one part add to the same list.
		/// </summary>
		private static List<(Vector3 center, Vector3 half)> Windows(Part p)
		{
			if (windows == null)
			{
				windows = new Dictionary<string, List<(Vector3, Vector3)>>();
				foreach (string type in new[] { "ABLATORDECAL_WINDOWS", "ABLATORDECAL_COVER" })
				foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes(type))
				{
					string name = n.GetValue("part");
					if (string.IsNullOrEmpty(name)) continue;
					name = name.Trim().Replace('_', '.');
					foreach (ConfigNode w in n.GetNodes("WINDOW"))
					{
						if (!w.HasValue("center") || !w.HasValue("size")) continue;
						if (!windows.TryGetValue(name, out var list)) windows[name] = list = new List<(Vector3, Vector3)>();
						list.Add((ConfigNode.ParseVector3(w.GetValue("center")), ConfigNode.ParseVector3(w.GetValue("size")) / 2f));
					}
				}
			}
			return p.partInfo != null && windows.TryGetValue(p.partInfo.name, out var found) ? found : null;
		}

		/// <summary>
		/// CoverPlanes is called only to load the table. The table is read directly because
		/// CoverPlanes returns null for a cover that sets keepRcs but has no planes.
		/// </summary>
		private static bool KeepRcs(Part p)
		{
			CoverPlanes(p);
			return p.partInfo != null && covers.TryGetValue(p.partInfo.name, out Cover c) && c.KeepRcs;
		}

		/// <summary>
		/// Uses the vessel's parts in flight and the edited ship's parts in the editor. Only the
		/// first decal module on each part is taken.
		/// </summary>
		private IEnumerable<ModuleAblativeDecal> ShipDecals()
		{
			List<Part> ps = HighLogic.LoadedSceneIsFlight ? vessel?.parts : EditorLogic.fetch?.ship?.parts;
			return ps == null ? Enumerable.Empty<ModuleAblativeDecal>() : ps.Where(p => p != null).Select(p => p.FindModuleImplementing<ModuleAblativeDecal>()).Where(m => m != null);
		}

		/// <summary>
		/// Returns four vectors per box, a centre and then three half-axis vectors, all in this
		/// part's local space, or null when there are none.
		/// </summary>
		private Vector3[] KeepOut(Part[] parts)
		{
			List<Vector3> keep = new List<Vector3>();
			Matrix4x4 toPart = part.partTransform.worldToLocalMatrix;
			int r = 0, h = 0, w = 0;

			void Add(Vector3 ctr, Vector3 a, Vector3 b, Vector3 c)
			{
				keep.Add(toPart.MultiplyPoint3x4(ctr));
				keep.Add(toPart.MultiplyVector(a));
				keep.Add(toPart.MultiplyVector(b));
				keep.Add(toPart.MultiplyVector(c));
			}

			foreach (Part p in parts)
			{
				// Thrusters are kept clear only on parts whose cover sets keepRcs. Each thruster
				// gets a cube of half size rcsKeepOut along its own axes.
				if (KeepRcs(p)) foreach (ModuleRCS rcs in p.FindModulesImplementing<ModuleRCS>())
				{
					if (string.IsNullOrEmpty(rcs.thrusterTransformName)) continue;
					foreach (Transform t in p.FindModelTransforms(rcs.thrusterTransformName))
					{
						Add(t.position, t.right * rcsKeepOut, t.up * rcsKeepOut, t.forward * rcsKeepOut);
						r++;
					}
				}
				foreach (Collider c in keepHatches ? p.FindModelComponents<Collider>() : new List<Collider>())
				{
					// Only colliders tagged Airlock count, and only when keepHatches is on.
					if (c == null || !c.CompareTag("Airlock")) continue;
					if (c is BoxCollider box)
					{
						Transform t = box.transform;
						// The half-axes come from the collider's transform, so they carry its
						// rotation and scale. HatchKeepHalf resizes their lengths and keeps their
						// directions.
						Vector3 ax = t.TransformVector(box.size.x / 2f, 0, 0);
						Vector3 ay = t.TransformVector(0, box.size.y / 2f, 0);
						Vector3 az = t.TransformVector(0, 0, box.size.z / 2f);
						Vector3 hk = TileBuilder.HatchKeepHalf(new Vector3(ax.magnitude, ay.magnitude, az.magnitude));
						Add(t.TransformPoint(box.center),
							ax.normalized * hk.x,
							ay.normalized * hk.y,
							az.normalized * hk.z);
					}
					else
					{
						// Other collider types use the world axis-aligned bounds, so their axes
						// are world X, Y and Z.
						Bounds b = c.bounds;
						Vector3 hk = TileBuilder.HatchKeepHalf(b.extents);
						Add(b.center,
							new Vector3(hk.x, 0, 0),
							new Vector3(0, hk.y, 0),
							new Vector3(0, 0, hk.z));
					}
					h++;
				}
				foreach (var win in keepWindows ? Windows(p)
					?? new List<(Vector3 center, Vector3 half)>() : new List<(Vector3 center, Vector3 half)>())
				{
					Vector3 h0 = TileBuilder.WindowKeepHalf(win.half);
					Transform t = p.partTransform;
					// Window centre and size are in part space and pass through that part's
					// transform before going into this part's space.
					Add(t.TransformPoint(win.center),
						t.TransformVector(h0.x, 0, 0), t.TransformVector(0, h0.y, 0), t.TransformVector(0, 0, h0.z));
					w++;
				}
			}
			// Logs at most once every 5 seconds of real time.
			if (keep.Count > 0 && Time.realtimeSinceStartup >= nextKeepOutLog)
			{
				nextKeepOutLog = Time.realtimeSinceStartup + 5f;
				Debug.Log($"[AblatorDecals] {PartName} keep-out: " +
					$"rcs={r} hatches={h} windows={w} on [{string.Join(", ", parts.Select(q => q.partInfo?.name))}]");
			}
			return keep.Count > 0 ? keep.ToArray() : null;
		}

		/// <summary>
		/// The tile centres the older decals on these parts already placed, in this part's local
		/// space. A tile's back face is a fan of its own over the hull, so each connected set of
		/// back triangles is one tile, centred at the mean of its corners. Returns null when there
		/// are none.
		/// </summary>
		private Vector3[] Occupied(Part[] parts)
		{
			List<Vector3> centres = new List<Vector3>();
			foreach (ModuleAblativeDecal m in ShipDecals())
			{
				// Only older decals that have a result and share a target part with this build
				// count.
				if (m.part.persistentId >= part.persistentId || m.lastResult == null
					|| !(m.targets ?? m.lastTargets).Intersect(parts).Any()) continue;
				// Maps the other decal part's local space into this part's local space.
				Matrix4x4 toPart = part.partTransform.worldToLocalMatrix * m.part.partTransform.localToWorldMatrix;
				foreach (PartTiles pt in m.lastResult.Parts)
				{
					// Union-find over vertex indices with path compression, so every vertex linked
					// through back triangles ends with one root.
					int[] root = Enumerable.Range(0, pt.Vertices.Length).ToArray();
					int Find(int i) => root[i] == i ? i : root[i] = Find(root[i]);
					int[] back = pt.BackTriangles;
					for (int i = 0; i + 2 < back.Length; i += 3)
					{
						root[Find(back[i + 1])] = Find(back[i]);
						root[Find(back[i + 2])] = Find(back[i]);
					}
					// Each root group is one tile. Example: two tiles with separate fans give two
					// groups and two centres.
					foreach (IGrouping<int, int> tile in back.Distinct().GroupBy(Find))
						centres.Add(toPart.MultiplyPoint3x4(tile.Aggregate(Vector3.zero, (c, v) => c + pt.Vertices[v]) / tile.Count()));
				}
			}
			return centres.Count > 0 ? centres.ToArray() : null;
		}

		/// <summary>
		/// Takes the first older decal on another source part that has a result, overlaps these
		/// targets, and whose part holds exactly one more decal module than it has symmetry
		/// counterparts.
		/// </summary>
		private ModuleAblativeDecal Blocker(Part[] parts) =>
			ShipDecals().FirstOrDefault(m =>
				m != this
				&& m.part.persistentId < part.persistentId
				&& m.part.GetSource() != part.GetSource()
				&& m.part.Modules.GetModules<ModuleAblativeDecal>().Count == 1 + m.part.symmetryCounterparts.Count
				&& m.lastResult != null
				&& (m.targets ?? m.lastTargets).Intersect(parts).Count() > 0);

		/// <summary>
		/// Compares squared distances in part space: a point counts when any tile vertex is within
		/// tileSize of it.
		/// </summary>
		private bool OnTiles(Vector3 world)
		{
			if (lastResult == null) return false;
			Vector3 local = part.partTransform.InverseTransformPoint(world);
			float r2 = tileSize * tileSize;
			foreach (PartTiles pt in lastResult.Parts)
				foreach (Vector3 v in pt.Vertices) if ((v - local).sqrMagnitude <= r2) return true;
			return false;
		}

		/// <summary>
		/// Finds surface-attached children of the targets that are not this part, not targets
		/// themselves and carry no decal, and whose attach point lies near a tile.
		/// </summary>
		private List<Part> PartsOnTiles() =>
			targets
				.Where(t => t != null)
				.SelectMany(t => t.children)
				.Where(c => c != null
					&& c != part
					&& c.attachMode == AttachModes.SRF_ATTACH
					&& !targets.Contains(c)
					&& c.FindModuleImplementing<ModuleAblativeDecal>() == null
					&& OnTiles(AttachPoint(c)))
				.ToList();

		/// <summary>
		/// The surface node position is part-local, so it is moved into world space. Without a
		/// node, the part origin is used.
		/// </summary>
		private static Vector3 AttachPoint(Part p) =>
			p.srfAttachNode != null ? p.partTransform.TransformPoint(p.srfAttachNode.position) : p.partTransform.position;

		private void RequestBuild()
		{
			if (destroyed || decalRoot == null) return;
			// While a build runs, the request only marks dirty and cancels the active job. Receive
			// then starts a fresh one, so at most one worker runs per module.
			if (running) { dirty = true; if (activeJob != null) activeJob.Cancelled = true; return; }
			// dirty is cleared before MakeJob takes its snapshot, so any change after that
			// snapshot calls for another round.
			running = true; dirty = false;
			BuildJob job = MakeJob(); activeJob = job;
			// The worker hands the job back through finished, guarded by gate.
			ThreadPool.QueueUserWorkItem(_ => { Work(job); lock (gate) finished = job; });
		}

		private void BuildNow()
		{
			// Runs on the calling thread and does nothing for a part with no parent.
			if (destroyed || decalRoot == null || part.parent == null) return;
			BuildJob job = MakeJob();
			Work(job);
			Apply(job);
		}

		/// <summary>
		/// Exceptions are caught into job.Error. The cases run in order: a blocked build gives an
		/// empty result, then a pre-made cover, then a surface build with overlays, then a flat
		/// panel when nothing lands on the surface.
		/// </summary>
		private static void Work(BuildJob job)
		{
			try
			{
				if (job.Cancelled) return;
				Stopwatch sw = Stopwatch.StartNew();
				TileResult result = null;
				if (job.Blocked)
				{
					job.Result = new TileResult { Parts = Array.Empty<PartTiles>(), Colliders = Array.Empty<TileBuilder.Box>() };
					return;
				}
				if (job.Premade != null)
				{
					result = CoverMesh.Transform(job.Premade, job.PremadePose);
					job.OnSurface = true;
				}
				bool overlayFlow = false;
				if (job.Premade == null && job.Surface != null)
				{
					Vector3[] pos = job.Surface.Pos;
					int[] tri = job.Surface.Tri;
					int[] own = job.Surface.Owner;
					// When a smooth hull is built, it replaces the mesh and forces FillHull.
					SurfaceIndex.SmoothHullResult sh = job.SmoothHull ? SurfaceIndex.BuildSmoothHull(pos, tri, own, 0, job.Settings.TankAxis, job.Settings.TankCenter, true) : null;
					if (sh != null)
					{
						pos = sh.Pos; tri = sh.Tri; own = sh.Owner;
						job.Settings.FillHull = true;
					}
					SurfaceIndex surface = new SurfaceIndex(pos, tri, Vector3.zero, job.Reach, job.Cell, job.Smooth, own);
					if (job.Cancelled) return;
					result = TileBuilder.Build(surface, job.Settings, Vector3.zero, job.N, job.U, job.V);
					job.OnSurface = result.OnSurface && result.TileCount > 0;
					if (sh != null && job.OnSurface && sh.ProtrusionTri.Length != 0)
					{
						// Every cut plane with positive w is negated, so the origin lies on or
						// behind each plane passed to the skin.
						Vector4[] cuts = job.Settings.CutPlanes?.Select(c => c.w > 0f ? -c : c).ToArray();
						PartTiles skin = TileBuilder.BuildVisualSkin(sh.ProtrusionPos, sh.ProtrusionTri, 0,
							job.Settings, job.N, cuts, Vector3.zero, job.U, job.V);
						if (skin != null) result.Parts = result.Parts.Append(skin).ToArray();
					}
					if (!job.OnSurface)
					{
						if (job.Surface.Overlays.Any(o => o.IsParentMoving))
						{
							if (!job.Settings.LimitedTank)
							{
								// Searches for the triangle centre nearest the origin within 3 m
								// (best starts at 3² = 9) that is not an obstacle and faces N
								// within about 69.5° (dot > 0.35). Example: a centre 2 m away
								// gives 4, which is accepted, while one 3.5 m away gives 12.25,
								// which is rejected.
								float best = 9f;
								Vector3 centre = Vector3.zero;
								bool found = false;
								for (int i = 0; i < own.Length; i++)
								{
									int si = own[i];
									if (job.Settings.Obstacle != null && si >= 0 && si < job.Settings.Obstacle.Length && job.Settings.Obstacle[si]) continue;
									Vector3 a = pos[tri[3 * i]], b = pos[tri[3 * i + 1]], c = pos[tri[3 * i + 2]];
									Vector3 nt = Vector3.Cross(b - a, c - a);
									if (nt.sqrMagnitude < 1e-16f || Vector3.Dot(nt.normalized, job.N) <= 0.35f) continue;
									Vector3 ctr = (a + b + c) / 3f;
									if (ctr.sqrMagnitude < best) { best = ctr.sqrMagnitude; centre = ctr; found = true; }
								}
								if (found)
								{
									if (job.Cancelled) return;
									result = TileBuilder.Build(surface, job.Settings, centre, job.N, job.U, job.V);
								}
							}
							result = result ?? new TileResult { Parts = Array.Empty<PartTiles>(), Colliders = Array.Empty<TileBuilder.Box>() };
							if (result.Parts == null) result.Parts = Array.Empty<PartTiles>();
							if (result.Colliders == null) result.Colliders = Array.Empty<TileBuilder.Box>();
							// cover is built from result.Parts at this point, for the reach tests
							// below.
							TileResult cover = new TileResult { Parts = result.Parts };
							for (int i = 0; i < job.Surface.Overlays.Length && i < job.OverlaySettings.Length; i++)
							{
								if (job.Cancelled) return;
								OverlayInput oi = job.Surface.Overlays[i];
								// Overlays on a moving parent are always built. Others are built
								// only when the cover comes within two tile sizes plus 5 cm of
								// their footprint, for example 0.65 m for 0.3 m tiles.
								if (!oi.IsParentMoving && !TileBuilder.CoverReaches(cover, OverlayFoot(oi), 2f * job.Settings.TileSize + 0.05f)) continue;
								AddOverlay(result, TileBuilder.BuildOverlay(oi.Pos, oi.Tri, oi.Owner,
									oi.Obstacle, oi.Inward, job.OverlaySettings[i], null), oi);
							}
							overlayFlow = true;
							if (result.TileCount > 0)
							{
								job.OnSurface = true;
								result.OnSurface = true;
							}
						}
					}
				}
				if (job.Surface != null && !overlayFlow && job.OnSurface)
				{
					TileResult placed = new TileResult { Parts = result.Parts };
					for (int i = 0; i < job.Surface.Overlays.Length && i < job.OverlaySettings.Length; i++)
					{
						if (job.Cancelled) return;
						OverlayInput oi = job.Surface.Overlays[i];
						// Pre-made covers skip the reach test.
						if (job.Premade == null && !TileBuilder.CoverReaches(placed, OverlayFoot(oi),
							2f * job.Settings.TileSize + 0.05f)) continue;
						AddOverlay(result, TileBuilder.BuildOverlay(oi.Pos, oi.Tri, oi.Owner,
							oi.Obstacle, oi.Inward, job.OverlaySettings[i], null), oi);
					}
				}
				if (!job.OnSurface && !job.Flight)
				{
					// In the editor, an off-surface preview is clamped to 4 × 4.
					job.Settings.Width = job.Width = Mathf.Min(job.Width, 4f);
					job.Settings.Height = job.Height = Mathf.Min(job.Height, 4f);
				}
				if (!job.OnSurface)
				{
					if (job.Cancelled) return;
					// With nothing on the surface, flight gets an empty result and the editor gets
					// tiles on a flat panel.
					result = job.Flight ? new TileResult { Parts = Array.Empty<PartTiles>(), Colliders = Array.Empty<TileBuilder.Box>() } : TileBuilder.Build(Flat(job), job.Settings, Vector3.zero, job.N, job.U, job.V);
				}
				job.Result = result;
				job.Ms = sw.ElapsedMilliseconds;
			}
			catch (Exception e) { job.Error = e; }
		}

		/// <summary>
		/// Collects the corners of non-obstacle triangles in decal space. A shared vertex is added
		/// once for each triangle that uses it.
		/// </summary>
		private static List<Vector3> OverlayFoot(OverlayInput oi)
		{
			var v = new List<Vector3>();
			for (int i = 0; i < oi.Owner.Length; i++)
				if (!oi.Obstacle[oi.Owner[i]])
					for (int k = 0; k < 3; k++)
						v.Add(oi.ToDecal.MultiplyPoint3x4(oi.Pos[oi.Tri[3 * i + k]]));
			return v;
		}

		private static SurfaceIndex Flat(BuildJob job)
		{
			// The rectangle grows by one tile on each side. Example: width 2 with 0.5 m tiles
			// gives a half width of 1.5.
			Vector3 r = job.U * (job.Width / 2f + job.Settings.TileSize), u = job.V * (job.Height / 2f + job.Settings.TileSize);
			Vector3[] c = new[] { -r - u, r - u, r + u, -r + u };
			// The winding is chosen so the quad's face normal points along N.
			int[] t = Vector3.Dot(Vector3.Cross(c[1]-c[0], c[2]-c[0]), job.N) >= 0 ? new[] { 0, 1, 2, 0, 2, 3 } : new[] { 0, 2, 1, 0, 3, 2 };
			return new SurfaceIndex(c, t, Vector3.zero, r.magnitude + u.magnitude + 1, job.Cell, job.Smooth, null);
		}

		private void Receive(BuildJob job)
		{
			// running is cleared first so RequestBuild can start the follow-up build. A cancelled
			// job's result is discarded.
			running = false;
			if (destroyed) return;
			if (!job.Cancelled) Apply(job);
			if (dirty) RequestBuild();
		}
	}
}
