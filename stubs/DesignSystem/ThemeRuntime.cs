// Stand-in for the DesignSystem UI theme package (a plain stand-in): a theme asset (USS classes, variables and a
// font held as data) and an applier that adds the classes and the font to an element. No USS is parsed.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace DesignSystem.Runtime.Theme.Data
{
    public class ThemeData : ScriptableObject
    {
        [Serializable]
        public class Variable
        {
            public string name;
            public string value;
        }

        public List<string> classes = new List<string>();
        public List<Variable> variables = new List<Variable>();
        // Resources path of the theme's font (a legacy Font), e.g. "Fonts/SomeFont".
        public string font;
    }
}

namespace DesignSystem.Runtime.Theme.Applier
{
    public static class ThemeRuntime
    {
        // Adds the theme's classes and sets its font as the inherited font of the target. The
        // variables have no USS engine to feed here and are only held. A null theme or target is a no-op.
        public static void Apply(VisualElement target, DesignSystem.Runtime.Theme.Data.ThemeData theme)
        {
            if (target == null || theme == null) return;
            target.AddToClassList("ds-theme");
            if (theme.classes != null)
                foreach (var cls in theme.classes) target.AddToClassList(cls);
            if (!string.IsNullOrEmpty(theme.font))
            {
                var font = Resources.Load<Font>(theme.font);
                if (font != null) target.style.unityFont = font;
            }
        }
    }
}
