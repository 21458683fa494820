// Stand-in for the Unity engine (UnityEngine.EventSystems): the event system's selection and handler interfaces, no raycasts.
namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        static EventSystem() { Host.Resetting += () => current = null; }

        /// <summary>The last enabled event system.</summary>
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }
        bool alreadySelecting;

        void OnEnable() { current = this; }
        void OnDisable() { if (current == this) current = null; }

        /// <summary>
        /// Selects the object and sends OnSelect to its active ISelectHandler components; selecting
        /// again from inside OnSelect is ignored.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (alreadySelecting || selected == currentSelectedGameObject) return;
            alreadySelecting = true;
            currentSelectedGameObject = selected;
            if (selected != null && selected.activeInHierarchy)
                foreach (var h in selected.GetComponents<ISelectHandler>())
                    if (!(h is Behaviour b) || b.isActiveAndEnabled) h.OnSelect(new BaseEventData(this));
            alreadySelecting = false;
        }
    }

    public class StandaloneInputModule : UIBehaviour { }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface ISelectHandler
    {
        void OnSelect(BaseEventData eventData);
    }
}
