/*
 * Serializes a TileResult to a binary stream and reads it back, and copies one into another
 * coordinate space. Write and Read must walk the same order: header (magic, version, tile count,
 * partial count, covered area), then the parts, then the colliders. Read accepts version 1 or 2
 * and leaves a version-1 collider's owner at its default and its hull null. OnSurface and each
 * part's Owner are not stored, so Read and Transform set them to true and 0. Transform shares
 * unchanged arrays such as Uvs and the triangle lists with its input.
 */
using System;
using System.IO;
using UnityEngine;

namespace AblatorDecals
{
    // On-disk layout for the generated cover meshes: magic, version, then per part the little-
    // endian vertex / triangle counts and the raw arrays. Magic and version are checked first so
    // a bad file says what it is instead of raising something arbitrary.
    public static class CoverMesh
    {
        private const int Magic = 0x56434441;
        // Version 2 added each collider's owner and hull; version 1 is read without them.
        private const int Version = 2;

        /// <summary>
        /// BinaryWriter writes little-endian and is not disposed here, so the caller's stream stays
        /// open. Flush at the end pushes buffered bytes.
        /// </summary>
        public static void Write(Stream s, TileResult r)
        {
            var w = new BinaryWriter(s);
            w.Write(Magic);
            w.Write(Version);
            w.Write(r.TileCount);
            w.Write(r.PartialCount);
            w.Write(r.CoveredArea);
            w.Write(r.Parts.Length);
            foreach (var p in r.Parts)
            {
                // One count covers Vertices, Normals and Uvs, so Normals and Uvs must be at least
                // as long as Vertices. Each vertex takes 8 floats.
                w.Write(p.Vertices.Length);
                for (int i = 0; i < p.Vertices.Length; i++)
                {
                    V3(w, p.Vertices[i]); V3(w, p.Normals[i]);
                    w.Write(p.Uvs[i].x); w.Write(p.Uvs[i].y);
                }
                // Each bin is its length-prefixed index array, then its normal, then its area,
                // indexed in step with BinTriangles.
                w.Write(p.BinTriangles.Length);
                for (int i = 0; i < p.BinTriangles.Length; i++)
                {
                    Ints(w, p.BinTriangles[i]); V3(w, p.BinNormals[i]); w.Write(p.BinAreas[i]);
                }
                Ints(w, p.JointTriangles);
                Ints(w, p.BackTriangles);
                w.Write(p.TileAreaVectors.Length);
                foreach (var v in p.TileAreaVectors) V3(w, v);
                w.Write(p.CoveredArea);
            }
            // Each collider is four vectors (12 floats), then its owner and a hull point count
            // followed by that many points.
            w.Write(r.Colliders.Length);
            foreach (var b in r.Colliders)
            {
                V3(w, b.Center);
                V3(w, b.Forward);
                V3(w, b.Up);
                V3(w, b.Size);
                w.Write(b.Owner);
                // A null hull is written as count 0, and Read leaves Hull null for 0, so an empty
                // hull comes back as null.
                int n = b.Hull != null ? b.Hull.Length : 0;
                w.Write(n);
                for (int i = 0; i < n; i++) V3(w, b.Hull[i]);
            }
            w.Flush();
        }

        public static TileResult Read(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var r = new BinaryReader(ms))
            {
                // Any other leading int rejects the data before anything else is parsed.
                if (r.ReadInt32() != Magic) throw new InvalidDataException("not an AblatorDecals cover file");
                int v = r.ReadInt32();
                // Files newer than Version are refused rather than misread.
                if (v < 1 || v > Version) throw new InvalidDataException(
                    string.Format("unsupported AblatorDecals cover version {0}", v));
                // Object initializers evaluate in written order, so these reads follow Write's
                // header order. Data that ends early surfaces as an EndOfStreamException from
                // BinaryReader.
                var result = new TileResult
                {
                    OnSurface = true,
                    TileCount = r.ReadInt32(), PartialCount = r.ReadInt32(), CoveredArea = r.ReadSingle(),
                    Parts = new PartTiles[r.ReadInt32()]
                };
                for (int k = 0; k < result.Parts.Length; k++)
                {
                    var p = new PartTiles { Owner = 0 };
                    int n = r.ReadInt32();
                    p.Vertices = new Vector3[n]; p.Normals = new Vector3[n]; p.Uvs = new Vector2[n];
                    for (int i = 0; i < n; i++)
                    {
                        p.Vertices[i] = V3(r); p.Normals[i] = V3(r);
                        p.Uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    }
                    int bins = r.ReadInt32();
                    p.BinTriangles = new int[bins][]; p.BinNormals = new Vector3[bins]; p.BinAreas = new float[bins];
                    for (int i = 0; i < bins; i++) { p.BinTriangles[i] = Ints(r); p.BinNormals[i] = V3(r); p.BinAreas[i] = r.ReadSingle(); }
                    p.JointTriangles = Ints(r);
                    p.BackTriangles = Ints(r);
                    p.TileAreaVectors = new Vector3[r.ReadInt32()];
                    for (int i = 0; i < p.TileAreaVectors.Length; i++) p.TileAreaVectors[i] = V3(r);
                    p.CoveredArea = r.ReadSingle();
                    result.Parts[k] = p;
                }
                result.Colliders = new TileBuilder.Box[r.ReadInt32()];
                for (int i = 0; i < result.Colliders.Length; i++)
                {
                    // Center, Forward, Up and Size are read in initializer order, matching Write.
                    var b = new TileBuilder.Box { Center = V3(r), Forward = V3(r), Up = V3(r), Size = V3(r) };
                    // Owner and Hull exist only from version 2 on.
                    if (v >= 2)
                    {
                        b.Owner = r.ReadInt32();
                        int n = r.ReadInt32();
                        if (n > 0)
                        {
                            b.Hull = new Vector3[n];
                            for (int j = 0; j < n; j++) b.Hull[j] = V3(r);
                        }
                    }
                    result.Colliders[i] = b;
                }
                return result;
            }
        }

        // Moves a cover mesh into another space by 'm': points are transformed, directions are
        // transformed and renormalized, area vectors are transformed as vectors.
        public static TileResult Transform(TileResult c, Matrix4x4 m)
        {
            // Size and the shared arrays are passed through unchanged, so any scale in m is not
            // applied to box sizes. Changing the result's Uvs or triangle arrays changes the
            // input's too.
            var r = new TileResult
            {
                OnSurface = true,
                TileCount = c.TileCount, PartialCount = c.PartialCount, CoveredArea = c.CoveredArea,
                Parts = new PartTiles[c.Parts.Length]
            };
            for (int i = 0; i < c.Parts.Length; i++)
            {
                var p = c.Parts[i];
                r.Parts[i] = new PartTiles
                {
                    Owner = 0,
                    Vertices = Array.ConvertAll(p.Vertices, v => m.MultiplyPoint3x4(v)),
                    Normals = Array.ConvertAll(p.Normals, v => m.MultiplyVector(v).normalized),
                    BinNormals = Array.ConvertAll(p.BinNormals, v => m.MultiplyVector(v).normalized),
                    TileAreaVectors = Array.ConvertAll(p.TileAreaVectors, v => m.MultiplyVector(v)),
                    Uvs = p.Uvs, BinTriangles = p.BinTriangles, BinAreas = p.BinAreas,
                    JointTriangles = p.JointTriangles, BackTriangles = p.BackTriangles,
                    CoveredArea = p.CoveredArea
                };
            }
            // Directions are renormalized after transforming. Hull points move as positions, like
            // Center.
            r.Colliders = Array.ConvertAll(c.Colliders, b => new TileBuilder.Box
            {
                Center = m.MultiplyPoint3x4(b.Center),
                Forward = m.MultiplyVector(b.Forward).normalized,
                Up = m.MultiplyVector(b.Up).normalized,
                Size = b.Size, Owner = b.Owner,
                Hull = b.Hull != null ? Array.ConvertAll(b.Hull, v => m.MultiplyPoint3x4(v)) : null
            });
            return r;
        }

        private static void V3(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        private static Vector3 V3(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
        /// <summary>
        /// Writes the length first so the Ints reader below can size its array.
        /// </summary>
        private static void Ints(BinaryWriter w, int[] a) { w.Write(a.Length); foreach (var i in a) w.Write(i); }
        private static int[] Ints(BinaryReader r)
        {
            var a = new int[r.ReadInt32()];
            for (int i = 0; i < a.Length; i++) a[i] = r.ReadInt32();
            return a;
        }
    }
}
