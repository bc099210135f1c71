/*
 * Hides UnityEngine.GUILayout inside RepoMenu, so existing Button and HorizontalSlider calls pick
 * up the theme without being changed. When the theme is on, buttons go through Silly entirely;
 * sliders always use the stock control for input and layout and are painted over afterwards.
 */
using UnityEngine;

namespace RepoMenu
{
    // Inside the namespace, GUILayout.Button and HorizontalSlider resolve here
    // and draw the circus theme when it is on.
    internal class GUILayout : UnityEngine.GUILayout
    {
        public new static bool Button(string text, params GUILayoutOption[] options)
        {
            if (!Silly.On) return UnityEngine.GUILayout.Button(text, options);
            // Uses GUI.skin.button, the style the stock text overload would use.
            return Silly.Button(new GUIContent(text), GUI.skin.button, options);
        }
        public new static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            if (!Silly.On) return UnityEngine.GUILayout.Button(text, style, options);
            return Silly.Button(new GUIContent(text), style, options);
        }
        public new static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            if (!Silly.On) return UnityEngine.GUILayout.Button(content, style, options);
            return Silly.Button(content, style, options);
        }

        // The stock slider handles the input; the theme paints over it on repaint.
        public new static float HorizontalSlider(float value, float min, float max, params GUILayoutOption[] options)
        {
            // The stock slider runs in every pass, so the layout and the input stay consistent.
            value = UnityEngine.GUILayout.HorizontalSlider(value, min, max, options);
            // Paints over the slider's last layout rect only during Repaint.
            if (Silly.On && Event.current.type == EventType.Repaint)
                Silly.DrawSlider(GUILayoutUtility.GetLastRect(), value, min, max);
            return value;
        }
    }
}
