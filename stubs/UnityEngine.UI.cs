// Stand-in for Unity UI (UnityEngine.UI, UnityEngine.EventSystems) and TextMeshPro (TMPro): the
// graphics the plug-in draws with. A graphic marked dirty has its mesh rebuilt into a VertexHelper
// at the end of the frame, while it is active; nothing is rendered.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    public class Graphic : EventSystems.UIBehaviour
    {
        private bool _verticesDirty = true;

        /// <summary>
        /// Setting color here does not mark the mesh dirty as Unity's Graphic does, so a colour
        /// change shows only after SetVerticesDirty.
        /// </summary>
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The mesh of the last rebuild (stand-in only: what would be rendered).</summary>
        public VertexHelper mesh { get; private set; }

        public void SetVerticesDirty() => _verticesDirty = true;

        internal void Rebuild()
        {
            if (!_verticesDirty)
            {
                return;
            }
            _verticesDirty = false;
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            mesh = vh;
        }

        /// <summary>
        /// This base leaves the mesh empty; Unity's Graphic fills one quad over the rect in its
        /// colour.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public class MaskableGraphic : Graphic
    {
    }

    public sealed class RawImage : MaskableGraphic
    {
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public sealed class RectMask2D : EventSystems.UIBehaviour
    {
    }

    public sealed class VertexHelper
    {
        public readonly List<Vector3> Positions = new List<Vector3>();
        public readonly List<Color32> Colors = new List<Color32>();
        public readonly List<int> Indices = new List<int>();

        public int currentVertCount => Positions.Count;

        public void Clear()
        {
            Positions.Clear();
            Colors.Clear();
            Indices.Clear();
        }

        /// <summary>
        /// uv0 is dropped here; Unity's VertexHelper stores it.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
        {
            Positions.Add(position);
            Colors.Add(color);
        }

        public void AddTriangle(int a, int b, int c)
        {
            Indices.Add(a);
            Indices.Add(b);
            Indices.Add(c);
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Center,
    }

    public enum TextWrappingModes
    {
        NoWrap,
    }

    public enum TextOverflowModes
    {
        Overflow,
    }

    public sealed class TMP_FontAsset : UnityEngine.Object
    {
    }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; }
        public TMP_FontAsset font { get; set; }
        public UnityEngine.Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
