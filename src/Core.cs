using UnityEngine;

namespace BaseOutlines
{
    internal struct WorldRect
    {
        public float X0, Y0, X1, Y1;
    }

    /// <summary>One outlined wall (its footprint's longer horizontal axis).</summary>
    internal struct WallSeg
    {
        public int Prefab;
        public Vector2 A, B;
        /// <summary>Half-width across the longer axis (line thickness on map).</summary>
        public float HalfWidth;
        public bool Generated;
    }

    /// <summary>
    /// A circular area on the XZ plane with its radius and whether it is active.
    /// </summary>
    internal struct SpawnZone
    {
        public Vector2 Pos;
        public float Radius;
        public bool Active;
    }

    internal struct Quad
    {
        public Vector2 P0, P1, P2, P3;
        public Color32 Color;
    }
}
