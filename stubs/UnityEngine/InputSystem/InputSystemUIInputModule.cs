// Stand-in for UnityEngine.InputSystem.UI.InputSystemUIInputModule (no UI events are dispatched).
namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : MonoBehaviour
    {
    }
}
