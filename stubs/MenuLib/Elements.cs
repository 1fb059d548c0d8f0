// Stand-in for MenuLib's MonoBehaviors and Structs: buttons, labels and popup pages as GameObjects holding their text.
using System;
using System.Collections.Generic;
using MenuLib.Structs;
using TMPro;
using UnityEngine;

namespace MenuLib.MonoBehaviors
{
    public abstract class REPOElement : MonoBehaviour
    {
        public RectTransform rectTransform;
    }

    public sealed class REPOButton : REPOElement
    {
        public TextMeshProUGUI labelTMP;
        public MenuButton menuButton;
        public Action onClick;
        public Vector2? overrideButtonSize;

        private void Update()
        {
            if (labelTMP != null) rectTransform.sizeDelta = overrideButtonSize ?? labelTMP.GetPreferredValues();
        }
    }

    public sealed class REPOLabel : REPOElement
    {
        public TextMeshProUGUI labelTMP;
    }

    public sealed class REPOPopupPage : REPOElement
    {
        public enum PresetSide { Left, Right }

        /// <summary>The pages open now, bottom first.</summary>
        public static readonly List<REPOPopupPage> OpenPages = new List<REPOPopupPage>();

        public TextMeshProUGUI headerTMP;
        public RectTransform scrollView;
        public PresetSide presetSide;
        public bool cachePage, pageDimmerVisibility;
        public float spacing;
        public Padding maskPadding;
        private float _contentHeight;

        /// <summary>Builds an element on the page itself.</summary>
        public void AddElement(Action<Transform> builder) => builder(transform);

        /// <summary>Builds an element in the scroll view, stacked under the ones before with the given paddings.</summary>
        public void AddElementToScrollView(Func<Transform, RectTransform> builder, float topPadding = 0f, float bottomPadding = 0f)
        {
            var rt = builder(scrollView);
            if (rt == null) return;
            _contentHeight += topPadding;
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, -_contentHeight);
            _contentHeight += rt.sizeDelta.y + bottomPadding + spacing;
        }

        /// <summary>Opens the page; unless on top of the others, the pages open before it close.</summary>
        public void OpenPage(bool openOnTop)
        {
            if (!openOnTop) foreach (var page in OpenPages.ToArray()) page.ClosePage(false);
            if (!OpenPages.Contains(this)) OpenPages.Add(this);
            gameObject.SetActive(true);
        }

        /// <summary>Closes the page (and the pages opened on top of it when asked); an uncached page is destroyed.</summary>
        public void ClosePage(bool closePagesAddedOnTop)
        {
            int i = OpenPages.IndexOf(this);
            if (i < 0) return;
            if (closePagesAddedOnTop) for (int j = OpenPages.Count - 1; j > i; j--) OpenPages[j].ClosePage(false);
            OpenPages.Remove(this);
            if (cachePage) gameObject.SetActive(false);
            else Destroy(gameObject);
        }
    }
}

namespace MenuLib.Structs
{
    public struct Padding
    {
        public float left, top, right, bottom;
        public Padding(float left, float top, float right, float bottom) { this.left = left; this.top = top; this.right = right; this.bottom = bottom; }
    }

    /// <summary>MenuLib's colour set (only named by an alias in the plug-in).</summary>
    public struct Colors { }
}
