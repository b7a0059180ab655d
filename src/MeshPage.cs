using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BaseOutlines
{
    /// A chunk of a huge quad set as raw UI mesh.
    /// Quads are carried in fixed pages of QuadsPerPage so that each mesh stays below
    /// 65,535 vertices.
    internal class MeshPage : MaskableGraphic
    {
        /// <summary>
        /// 15000 quads times 4 vertices is 60000, under the 65,535 limit of 16-bit indices.
        /// </summary>
        public const int QuadsPerPage = 15000;
        public List<Quad> Source;
        public int First, Count;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (Source == null) return;
            // Clamps the page to the list, so a final partial page or a shrunk Source draws only
            // what exists.
            int end = Mathf.Min(First + Count, Source.Count);
            for (int i = First; i < end; i++)
            {
                var q = Source[i];
                int b = vh.currentVertCount;
                vh.AddVert(q.P0, q.Color, Vector2.zero);
                vh.AddVert(q.P1, q.Color, Vector2.zero);
                vh.AddVert(q.P2, q.Color, Vector2.zero);
                vh.AddVert(q.P3, q.Color, Vector2.zero);
                // Two triangles per quad; P0..P3 are expected in winding order around the quad.
                vh.AddTriangle(b, b + 1, b + 2);
                vh.AddTriangle(b + 2, b + 3, b);
            }
        }
    }
}
