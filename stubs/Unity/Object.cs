// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Transform,
// MonoBehaviour): only what the mod and the host's part call, each doing what Unity does.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        internal bool m_destroyed;
        private string m_name = string.Empty;
        public HideFlags hideFlags;

        public virtual string name { get { return m_name; } set { m_name = value; } }

        private static bool IsNull(Object o)
        {
            return o is null || o.m_destroyed;
        }

        // Unity's null rule: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other) || (other == null && m_destroyed);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return Instantiate(original, null, false);
        }

        /// <summary>
        /// A GameObject is copied with its children and components; references that point inside
        /// the copied tree are pointed at the copies. Any other object is copied member by member.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // Any non-GameObject, components included, is copied field by field on its own;
            // Unity's Instantiate of a component copies its whole GameObject and returns the
            // copy's component.
            if (!(original is GameObject source))
                return (T)original.MemberwiseClone();

            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, parent, map);
            foreach (Object made in map.Values)
            {
                if (!(made is Component component) || made is Transform) continue;
                for (Type type = made.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(component) is Object target && map.TryGetValue(target, out Object mapped))
                            field.SetValue(component, mapped);
                    }
                }
            }
            Engine.Refresh(copy);
            return copy as T;
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            // The copy keeps the source's name; Unity adds "(Clone)" to the name of the copied
            // root.
            GameObject copy = new GameObject(source.name) { layer = source.layer, hideFlags = source.hideFlags };
            copy.m_activeSelf = source.activeSelf;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            // The local values are kept under the new parent and worldPositionStays is ignored;
            // Unity, when it is true, keeps the original's world position and rotation instead.
            copy.transform.m_parent = parent;
            parent?.m_children.Add(copy.transform);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.m_components)
            {
                if (component is Transform) continue;
                Component made = (Component)component.MemberwiseClone();
                made.m_gameObject = copy;
                if (made is MonoBehaviour behaviour) behaviour.m_awoken = behaviour.m_isEnabled = false;
                copy.m_components.Add(made);
                map[component] = made;
            }
            foreach (Transform child in source.transform.m_children)
                CloneTree(child.gameObject, copy.transform, map);
            return copy;
        }

        /// <summary>
        /// Destruction happens at once here; Unity delays it until after the current Update loop,
        /// so the object is still there for the rest of that frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray())
                    Destroy(child.gameObject);
                foreach (Component component in go.m_components.ToArray())
                    if (!(component is Transform)) Destroy(component);
                go.transform.m_parent?.m_children.Remove(go.transform);
                go.transform.m_destroyed = true;
                Engine.s_objects.Remove(go);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour behaviour)
                {
                    if (behaviour.m_isEnabled)
                    {
                        behaviour.m_isEnabled = false;
                        Engine.Call(behaviour, "OnDisable");
                    }
                    if (behaviour.m_awoken) Engine.Call(behaviour, "OnDestroy");
                    Engine.Forget(behaviour);
                }
                component.gameObject.m_components.Remove(component);
            }
            obj.m_destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // There is one scene and it is never unloaded, so every object already stays.
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        public int layer;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            // Every GameObject here gets a RectTransform; in Unity a new GameObject gets a plain
            // Transform.
            transform = new RectTransform { m_gameObject = this };
            m_components.Add(transform);
            Engine.s_objects.Add(this);
        }

        public Transform transform { get; }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return m_activeSelf; } }

        public bool activeInHierarchy
        {
            get { return m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            Engine.Refresh(this);
        }

        public T AddComponent<T>() where T : Component
        {
            if (typeof(Transform).IsAssignableFrom(typeof(T))) return transform as T;
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.m_gameObject = this;
            m_components.Add(component);
            if (component is MonoBehaviour behaviour) behaviour.Refresh();
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
                if (component is T found) return found;
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component component in go.m_components)
                if (component is T match) found.Add(match);
            foreach (Transform child in go.transform.m_children)
                Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.transform; } }
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        public T GetComponentInParent<T>()
        {
            return m_gameObject.GetComponentInParent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return m_gameObject.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return m_parent; } }

        public Vector3 position
        {
            // Only the parents' offsets are added; Unity's world position also applies the
            // parents' rotation and scale.
            get { return m_parent == null ? localPosition : m_parent.position + localPosition; }
            set { localPosition = m_parent == null ? value : value - m_parent.position; }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? localRotation : m_parent.rotation * localRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
            Engine.Refresh(gameObject);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.m_children.Find(child => child.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public void SetAsLastSibling()
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Add(this);
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.m_parent)
                if (t == ancestor) return true;
            return false;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 offsetMin;
        public Vector2 offsetMax;
        public Vector2 sizeDelta = new Vector2(100f, 30f);

        /// <summary>
        /// The rect always starts at 0,0 with sizeDelta as its size; in Unity its position depends
        /// on the pivot and its size also on the anchors.
        /// </summary>
        public Rect rect { get { return new Rect(0f, 0f, sizeDelta.x, sizeDelta.y); } }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                m_enabled = value;
                (this as MonoBehaviour)?.Refresh();
            }
        }
    }

    /// <summary>
    /// Awake runs when the object is first active, then OnEnable; OnDisable and OnDestroy as
    /// Unity calls them. Update, LateUpdate, OnGUI, invokes and coroutines run in Engine.Step.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_isEnabled;

        internal void Refresh()
        {
            bool active = !m_destroyed && gameObject.activeInHierarchy;
            if (active && !m_awoken)
            {
                m_awoken = true;
                Engine.Call(this, "Awake");
            }
            bool shouldRun = active && enabled;
            if (shouldRun && !m_isEnabled)
            {
                m_isEnabled = true;
                Engine.Call(this, "OnEnable");
            }
            else if (!shouldRun && m_isEnabled)
            {
                m_isEnabled = false;
                Engine.Call(this, "OnDisable");
            }
            if (!active) Engine.StopCoroutines(this);
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            Engine.s_invokes.Add(new Engine.Invocation { Owner = this, Method = methodName, Next = Time.time + time, Rate = repeatRate });
        }

        public void CancelInvoke(string methodName)
        {
            Engine.s_invokes.RemoveAll(i => i.Owner == this && i.Method == methodName);
        }

        public void CancelInvoke()
        {
            Engine.s_invokes.RemoveAll(i => i.Owner == this);
        }

        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { Owner = this, Routine = routine };
            Engine.s_coroutines.Add(coroutine);
            Engine.Resume(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            Engine.s_coroutines.Remove(routine);
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal System.Collections.IEnumerator Routine;
        internal float ResumeAt;
    }

    public sealed class WaitForSecondsRealtime
    {
        public float waitTime;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Only GameObjects in the scene list and their components are searched, so assets such as
        /// a ScriptableObject or Sprite are never returned; Unity also returns loaded assets.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in Engine.s_objects)
            {
                if (go is T match) found.Add(match);
                found.AddRange(go.m_components.FindAll(c => c is T).ConvertAll(c => (T)(Object)c));
            }
            return found.ToArray();
        }
    }
}
