// Stand-in for Unity's UI (uGUI) graphics: not the real UnityEngine.UI.
namespace UnityEngine.UI
{
    public abstract partial class Graphic : MonoBehaviour
    {
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public bool raycastTarget { get; set; } = true;
        /// UI objects are made with a RectTransform (Unity requires one).
        public RectTransform rectTransform => transform as RectTransform;
    }

    public partial class Image : Graphic
    {
    }
}
