// Stand-in of the Unity engine (UnityEngine.EventSystems): UIBehaviour, EventSystem and event data.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnRectTransformDimensionsChange() { }
        public virtual bool IsActive() => isActiveAndEnabled;
        internal void RectTransformDimensionsChanged() => OnRectTransformDimensionsChange();
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        [SerializeField] int m_DragThreshold = 10;
        [System.NonSerialized] GameObject selected;

        public static EventSystem current => systems.Count > 0 ? systems[0] : null;
        public int pixelDragThreshold { get => m_DragThreshold; set => m_DragThreshold = value; }
        public GameObject currentSelectedGameObject => selected;
        /// <summary>
        /// Only stores the object in this stub, unlike Unity, which also sends OnDeselect to the
        /// previous selection and OnSelect to the new one.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => this.selected = selected;

        protected override void OnEnable() => systems.Add(this);
        protected override void OnDisable() => systems.Remove(this);
        internal static void Reset() => systems.Clear();
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { currentInputModule = eventSystem; }
        internal EventSystem currentInputModule { get; }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
    }
}
