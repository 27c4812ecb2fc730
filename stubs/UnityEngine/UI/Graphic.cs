// Stand-in for UnityEngine.UI graphics: Graphic, MaskableGraphic, Image, RawImage, RectMask2D and
// LayoutRebuilder (the engine is not rebuilt; nothing is rendered, the components only hold their state).
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => GetComponent<RectTransform>();

        // Nothing is drawn, so there is no vertex or material data to rebuild.
        public virtual void SetAllDirty()
        {
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : MonoBehaviour
    {
    }

    public static class LayoutRebuilder
    {
        // No layout groups or fitters exist in this stand-in, so there is nothing to lay out.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}
