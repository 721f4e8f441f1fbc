// Stand-in for the engine's UI (UnityEngine.UI, UnityEngine.EventSystems) and the TextMeshPro package (TMPro):
// the members the scripts use, holding their state with no drawing.
using System;
using UnityEngine;

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        float fill = 1;
        public Sprite sprite;

        public float fillAmount
        {
            get => fill;
            set => fill = Math.Clamp(value, 0f, 1f);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        void OnEnable() => current = this;
    }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}

namespace TMPro
{
    public class TMP_TextInfo
    {
        public int characterCount;
    }

    public class TMP_Text : MonoBehaviour
    {
        public string text = "";
        public int maxVisibleCharacters = 99999;
        // Built as the mesh is: at the end of each frame in which the text is active, or by ForceMeshUpdate.
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();
        public void ForceMeshUpdate() => textInfo.characterCount = text?.Length ?? 0;
        protected void LateUpdate() => ForceMeshUpdate();
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : MonoBehaviour
    {
        public enum ContentType { Standard, Password }
        public string text = "";
        public ContentType contentType;
    }
}
