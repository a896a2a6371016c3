// Stand-in for the engine's UI toolkit (UnityEngine.UIElements): a tree of elements that keeps the
// style values set on it and runs the callbacks registered for an event sent to an element. No
// layout and no rendering.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Row }
    public enum Align { Center }
    public enum Justify { Center }

    public struct Length
    {
        public float value;
        public bool isPercent;

        public static Length Percent(float value) => new Length { value = value, isPercent = true };

        public static implicit operator Length(float value) => new Length { value = value };
    }

    public struct Translate
    {
        public Length x, y;

        public Translate(Length x, Length y)
        {
            this.x = x; this.y = y;
        }
    }

    public struct StyleBackground
    {
        public StyleBackground(Texture2D texture)
        {
            this.texture = texture;
        }

        public Texture2D texture { get; }
    }

    /// <summary>The inline style of an element: each value the plugin sets, kept as set.</summary>
    public sealed class Style
    {
        public Position position;
        public Length left, right, top, bottom, width, maxWidth, height, fontSize;
        public Length marginLeft, marginRight, paddingLeft, paddingRight, paddingTop, paddingBottom;
        public Length borderTopLeftRadius, borderTopRightRadius, borderBottomLeftRadius, borderBottomRightRadius;
        public float flexShrink, borderTopWidth, borderBottomWidth, borderLeftWidth, borderRightWidth;
        public int unitySliceLeft, unitySliceRight, unitySliceTop, unitySliceBottom;
        public Translate translate;
        public Color backgroundColor, color;
        public StyleBackground backgroundImage;
        public FontStyle unityFontStyleAndWeight;
        public TextAnchor unityTextAlign;
        public FlexDirection flexDirection;
        public Align alignItems;
        public Justify justifyContent;
    }

    public abstract class EventBase
    {
        public bool isPropagationStopped { get; private set; }

        public void StopPropagation() => isPropagationStopped = true;
    }

    public sealed class ClickEvent : EventBase { }
    public sealed class NavigationSubmitEvent : EventBase { }
    public sealed class PointerEnterEvent : EventBase { }
    public sealed class PointerLeaveEvent : EventBase { }

    public class VisualElement
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private readonly List<KeyValuePair<Type, Action<EventBase>>> _callbacks = new List<KeyValuePair<Type, Action<EventBase>>>();

        public string name { get; set; }
        public PickingMode pickingMode { get; set; }
        public Style style { get; } = new Style();
        public VisualElement parent { get; private set; }
        public int childCount => _children.Count;
        public VisualElement this[int index] => _children[index];

        public void Add(VisualElement child)
        {
            child.RemoveFromHierarchy();
            child.parent = this;
            _children.Add(child);
        }

        public void RemoveFromHierarchy()
        {
            parent?._children.Remove(this);
            parent = null;
        }

        internal void AddToClassList(string className) => _classes.Add(className);

        public void RemoveFromClassList(string className) => _classes.Remove(className);

        public void RegisterCallback<T>(Action<T> callback) where T : EventBase
        {
            _callbacks.Add(new KeyValuePair<Type, Action<EventBase>>(typeof(T), evt => callback((T)evt)));
        }

        /// <summary>Runs, in the order registered, each callback of this element for the event's type.</summary>
        public void SendEvent(EventBase evt)
        {
            // Only this element's callbacks for the exact event type run, at once, with no
            // trickle-down or bubble-up through parents, so StopPropagation only sets a flag here;
            // Unity instead dispatches the event through the element's panel along its ancestors,
            // where stopping propagation keeps later handlers from running.
            foreach (var callback in _callbacks.ToArray())
                if (callback.Key == evt.GetType()) callback.Value(evt);
        }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; }
    }

    public class Label : TextElement
    {
        public Label(string text)
        {
            this.text = text;
        }
    }

    public class Button : TextElement
    {
        /// <summary>A button that runs its action on a ClickEvent, and carries the class "unity-button".</summary>
        public Button(Action clickEvent)
        {
            AddToClassList("unity-button");
            RegisterCallback<ClickEvent>(_ => clickEvent?.Invoke());
        }
    }

    public static class UQueryExtensions
    {
        /// <summary>The first descendant, depth first, of type T with that name, or null.</summary>
        public static T Q<T>(this VisualElement element, string name) where T : VisualElement
        {
            for (var index = 0; index < element.childCount; index++)
            {
                var found = element[index] is T match && match.name == name ? match : element[index].Q<T>(name);
                if (found != null) return found;
            }
            return null;
        }
    }
}
