// Стенд-ин (stand-in) для UnityEngine: настоящего движка здесь нет. Сцена — список объектов в памяти,
// физика — лучи против коробок-коллайдеров. Только то, что вызывают плагин, пример и тесты.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();

        public virtual string name { get; set; }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = original.Copy(original.name + "(Clone)");
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }

        /// <summary>
        /// Removes the object and all its descendants from the scene at once; Unity defers
        /// destruction to the end of the frame.
        /// </summary>
        public static void Destroy(GameObject obj)
        {
            foreach (Transform t in obj.GetComponentsInChildren<Transform>(true)) Scene.Remove(t.gameObject);
        }

        public static T[] FindObjectsOfType<T>() where T : Component =>
            Scene.SelectMany(go => go.Components.OfType<T>()).ToArray();
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            Scene.Add(this);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new() => Attach(new T());

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            Components.OfType<T>()
                .Concat(transform.Children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();

        // Как в Unity: Awake компонента вызывается при добавлении
        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            Components.Add(component);
            component.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
            return component;
        }

        internal GameObject Copy(string copyName)
        {
            var copy = new GameObject(copyName) { layer = layer };
            copy.transform.localPosition = transform.localPosition;
            foreach (Component c in Components.Where(c => !(c is Transform))) copy.Attach(c.Copy());
            foreach (Transform child in transform.Children)
                child.gameObject.Copy(child.gameObject.name).transform.parent = copy.transform;
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponentInParent<T>() where T : Component =>
            gameObject.GetComponent<T>() ?? transform.parent?.GetComponentInParent<T>();

        // Копия для Instantiate: у каждой копии своё состояние
        internal virtual Component Copy() => (Component)MemberwiseClone();
    }

    public class MonoBehaviour : Component { }

    // Позиция хранится относительно родителя; поворот и направление — как их задал вызывающий
    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition;
        public Quaternion rotation = Quaternion.identity;
        /// <summary>
        /// A plain field not tied to rotation, so setting one leaves the other as it was; in Unity
        /// forward is derived from rotation, and setting it rotates the object.
        /// </summary>
        public Vector3 forward = new Vector3(0f, 0f, 1f);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.Children.Remove(this);
                _parent = value;
                value?.Children.Add(this);
            }
        }
    }

    public abstract class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 size = new Vector3(1f, 1f, 1f);
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Collider collider;
    }

    public static class Physics
    {
        // Ближайшее пересечение луча с коробками живых коллайдеров из слоёв маски (метод плит)
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            float best = maxDistance;
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;
                Vector3 min = box.transform.position - box.size * 0.5f, max = box.transform.position + box.size * 0.5f;
                float near = 0f, far = best;
                for (int i = 0; i < 3 && near <= far; i++)
                {
                    if (direction[i] == 0f)
                    {
                        if (origin[i] < min[i] || origin[i] > max[i]) far = -1f;
                        continue;
                    }
                    float a = (min[i] - origin[i]) / direction[i], b = (max[i] - origin[i]) / direction[i];
                    near = Math.Max(near, Math.Min(a, b));
                    far = Math.Min(far, Math.Max(a, b));
                }
                if (near > far) continue;
                best = near;
                hitInfo = new RaycastHit { point = origin + direction * near, collider = box };
            }
            return hitInfo.collider != null;
        }
    }

    public static class LayerMask
    {
        private static readonly string[] Layers = { "Default", "piece", "vehicle" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);

        /// <summary>
        /// An unknown name gives layer -1 and so bit 31 here, while Unity leaves unknown names out
        /// of the mask.
        /// </summary>
        public static int GetMask(params string[] layerNames) => layerNames.Sum(n => 1 << NameToLayer(n));
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public float this[int i] => i == 0 ? x : i == 1 ? y : z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.WriteLine($"[Error  :Unity] {message}");
    }
}
