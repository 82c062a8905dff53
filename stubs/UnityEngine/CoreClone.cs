// Stand-in for the Unity engine: Instantiate's deep copy. Scripts get their serialized fields copied (public and
// [SerializeField], by value for [Serializable] data); built-in components get all their fields copied; references to
// objects inside the copied hierarchy are re-pointed to the copies; Awake/OnEnable run once the copy is placed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine.StandIn
{
    internal static class CoreClone
    {
        const BindingFlags kFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly s_Engine = typeof(Object).Assembly;
        static readonly MethodInfo s_MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static Object Clone(Object original, Transform parent, bool hasParent, bool setWorld, Vector3 pos, Quaternion rot, bool usePose = false)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) return CloneAsset(original);

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            GameObject root = Build(srcGo, map, pairs);
            root.name = srcGo.name + "(Clone)";
            root.m_ActiveSelf = false; // keep the copy quiet until it is placed
            foreach (var (src, dst) in pairs) CopyComponent(src, dst, map);

            Transform rt = root.m_Transform, st = srcGo.m_Transform;
            if (hasParent && parent != null)
            {
                rt.SetParent(parent, false);
                if (usePose) { rt.position = pos; rt.rotation = rot; }
                else if (setWorld) { rt.position = st.position; rt.rotation = st.rotation; }
            }
            else
            {
                rt.m_LocalPosition = usePose ? pos : st.position;
                rt.m_LocalRotation = usePose ? rot : st.rotation;
            }
            root.m_ActiveSelf = srcGo.m_ActiveSelf;
            if (root.activeInHierarchy) CoreLifecycle.Activate(root);
            return original is GameObject ? root : (Object)map[original];
        }

        static GameObject Build(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, src.m_Transform.GetType());
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.layer = src.layer; go.tag = src.tag; go.hideFlags = src.hideFlags; go.isStatic = src.isStatic;
            map[src] = go;
            map[src.m_Transform] = go.m_Transform;
            pairs.Add((src.m_Transform, go.m_Transform));
            foreach (var c in src.m_Components)
            {
                if (c.m_Destroyed || c is Transform) continue;
                var copy = CoreLifecycle.CreateComponent(c.GetType(), go);
                go.m_Components.Add(copy);
                SceneRegistry.Register(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var ch in src.m_Transform.m_Children)
            {
                if (ch.m_Destroyed) continue;
                var child = Build(ch.m_GameObject, map, pairs);
                SceneRegistry.s_Roots.Remove(child.m_Transform);
                child.m_Transform.m_Parent = go.m_Transform;
                go.m_Transform.m_Children.Add(child.m_Transform);
            }
            return go;
        }

        static bool IsEngineBase(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform);

        static void CopyComponent(Component src, Component dst, Dictionary<object, object> map)
        {
            if (src is Transform st)
            {
                var dt = (Transform)dst;
                dt.m_LocalPosition = st.m_LocalPosition; dt.m_LocalRotation = st.m_LocalRotation; dt.m_LocalScale = st.m_LocalScale;
            }
            if (src is Behaviour sb) ((Behaviour)dst).m_Enabled = sb.m_Enabled;
            for (Type t = src.GetType(); t != null && !IsEngineBase(t); t = t.BaseType)
            {
                bool builtIn = t.Assembly == s_Engine;
                foreach (var f in t.GetFields(kFields))
                {
                    // Backing fields of auto-properties are always skipped for scripts, so a
                    // [field: SerializeField] property is not copied. Unity serializes such
                    // backing fields.
                    if (f.IsLiteral || f.IsDefined(typeof(CompilerGeneratedAttribute), false) && !builtIn) continue;
                    if (builtIn)
                    {
                        if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                        object v = f.GetValue(src);
                        if (v is UnityEventBase) { CopyField(f, dst, CopyEvent(v)); continue; }
                        CopyField(f, dst, CopyBuiltIn(v, map));
                    }
                    else
                    {
                        if (f.IsInitOnly || f.IsNotSerialized || (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false))) continue;
                        if (!Serializable(f.FieldType)) continue;
                        CopyField(f, dst, CopyValue(f.GetValue(src), map, 0));
                    }
                }
            }
        }

        static void CopyField(FieldInfo f, object dst, object value)
        {
            try { f.SetValue(dst, value); } catch (Exception) { }
        }

        static object CopyEvent(object ev)
        {
            // The copy is a new empty event, so the source's listeners are not carried over. Unity
            // keeps the persistent calls set in serialized data and drops only runtime ones.
            try { return Activator.CreateInstance(ev.GetType(), true); } catch { return ev; }
        }

        static bool Serializable(Type t)
        {
            // Every struct counts as serializable here. Unity serializes only built-in structs and
            // ones marked [Serializable], so it does not copy other structs.
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            // Lists of lists pass this check. Unity serializes no nested list or jagged array, so
            // it does not copy them.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (typeof(UnityEventBase).IsAssignableFrom(t)) return true;
            if (t.Assembly == s_Engine && t.IsClass && !t.IsAbstract) return true; // AnimationCurve, Gradient, RectOffset...
            return t.IsClass && !t.IsAbstract && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(IDictionary).IsAssignableFrom(t);
        }

        /// A serialized value copied the way the engine's serializer would: data by value, objects by (re-pointed) reference.
        static object CopyValue(object v, Dictionary<object, object> map, int depth)
        {
            // A null field stays null here. Unity's serializer has no null for a plain
            // [Serializable] class and gives the copy a new default instance instead.
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType) return v;
            if (v is UnityEventBase) return CopyEvent(v);
            if (depth > 10) return null;
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return na;
            }
            if (v is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var e in list) nl.Add(CopyValue(e, map, depth + 1));
                return nl;
            }
            if (!Serializable(t)) return null;
            if (t.Assembly == s_Engine)
            {
                // Engine data classes keep their state in private fields: a member-wise copy with its own collections.
                var shallow = s_MemberwiseClone.Invoke(v, null);
                for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                    foreach (var f in bt.GetFields(kFields))
                        if (!f.IsLiteral && (f.FieldType.IsArray || f.FieldType.IsGenericType)) CopyField(f, shallow, CopyBuiltIn(f.GetValue(v), map));
                return shallow;
            }
            object copy;
            try { copy = Activator.CreateInstance(t, true); } catch { copy = RuntimeHelpers.GetUninitializedObject(t); }
            for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                foreach (var f in bt.GetFields(kFields))
                {
                    if (f.IsLiteral || f.IsInitOnly || f.IsNotSerialized || (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false))) continue;
                    if (!Serializable(f.FieldType)) continue;
                    CopyField(f, copy, CopyValue(f.GetValue(v), map, depth + 1));
                }
            return copy;
        }

        /// Built-in component state: collections copied (elements re-pointed), everything else by value or reference.
        static object CopyBuiltIn(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsValueType || v is string) return v;
            if (v is Array a && t.GetArrayRank() == 1)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) { var e = a.GetValue(i); na.SetValue(e is Object eo && map.TryGetValue(eo, out var me) ? me : e, i); }
                return na;
            }
            if (t.IsGenericType)
            {
                var g = t.GetGenericTypeDefinition();
                if (g == typeof(List<>))
                {
                    var nl = (IList)Activator.CreateInstance(t);
                    foreach (var e in (IList)v) nl.Add(e is Object eo && map.TryGetValue(eo, out var me) ? me : e);
                    return nl;
                }
                if (g == typeof(Dictionary<,>) || g == typeof(HashSet<>))
                {
                    try { return Activator.CreateInstance(t, v); } catch { return v; }
                }
            }
            return v;
        }

        /// Instantiate of an asset (Material, ScriptableObject, ...): a field-wise copy with its own collections.
        static Object CloneAsset(Object original)
        {
            var t = original.GetType();
            Object copy;
            try { copy = (Object)Activator.CreateInstance(t, true); } catch { copy = (Object)RuntimeHelpers.GetUninitializedObject(t); }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            // Every field is copied, serialized or not. Unity copies a ScriptableObject through
            // serialization, so there its non-serialized fields start from their defaults.
            for (Type bt = t; bt != null && bt != typeof(Object); bt = bt.BaseType)
                foreach (var f in bt.GetFields(kFields))
                {
                    if (f.IsLiteral) continue;
                    if (f.IsInitOnly)
                    {
                        // Readonly collections (property tables) are filled in place.
                        var src = f.GetValue(original); var dst = f.GetValue(copy);
                        if (src is IDictionary sd && dst is IDictionary dd && !ReferenceEquals(sd, dd)) { dd.Clear(); foreach (DictionaryEntry e in sd) dd[e.Key] = e.Value; }
                        else if (src is IList sl && dst is IList dl && !dl.IsFixedSize && !ReferenceEquals(sl, dl)) { dl.Clear(); foreach (var e in sl) dl.Add(e); }
                        else if (src != null && dst != null && !ReferenceEquals(src, dst) && src.GetType().IsGenericType && src.GetType().GetGenericTypeDefinition() == typeof(HashSet<>))
                        {
                            var add = dst.GetType().GetMethod("Add"); dst.GetType().GetMethod("Clear").Invoke(dst, null);
                            foreach (var e in (IEnumerable)src) add.Invoke(dst, new[] { e });
                        }
                        continue;
                    }
                    CopyField(f, copy, CopyBuiltIn(f.GetValue(original), map));
                }
            copy.name = original.name + "(Clone)";
            copy.hideFlags = original.hideFlags;
            if (copy is ScriptableObject so) { so.CallMessage("Awake"); so.CallMessage("OnEnable"); }
            return copy;
        }
    }
}
