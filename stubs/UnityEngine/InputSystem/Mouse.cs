// Stand-in for UnityEngine.InputSystem devices and controls (Mouse, ButtonControl, Vector2Control,
// DeltaControl). There is no real input: the start program adds a mouse with InputSystem.AddDevice<Mouse>()
// and drives it with ButtonControl.SetPressed(bool) and Vector2Control.SetValue(Vector2) between
// EngineLoop.Step calls. Like queued device events, a change counts for the next frame that runs.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        // Adds a device and makes it the current one of its kind, as a newly connected device does.
        public static TDevice AddDevice<TDevice>() where TDevice : InputDevice, new()
        {
            var device = new TDevice();
            device.MakeCurrent();
            return device;
        }
    }

    public abstract class InputDevice
    {
        public virtual void MakeCurrent()
        {
        }
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; private set; }

        public ButtonControl leftButton { get; } = new ButtonControl();
        public DeltaControl scroll { get; } = new DeltaControl();

        public override void MakeCurrent()
        {
            current = this;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private bool _pressed;
        private int _pressFrame = -1;

        public bool isPressed => _pressed;

        // True only during the frame in which the button went down.
        public bool wasPressedThisFrame => _pressed && _pressFrame == Time.frameCount;

        // Presses or releases the button; a press counts as "this frame" in the next frame (Time.frameCount + 1).
        public void SetPressed(bool pressed)
        {
            if (pressed && !_pressed)
                _pressFrame = Time.frameCount + 1;
            _pressed = pressed;
        }
    }

    public class Vector2Control
    {
        protected Vector2 value;

        public virtual Vector2 ReadValue() => value;

        public virtual void SetValue(Vector2 newValue)
        {
            value = newValue;
        }
    }

    // A per-frame delta (such as the scroll wheel): a value set now reads back only during the next frame
    // (Time.frameCount + 1) and as zero after it.
    public class DeltaControl : Vector2Control
    {
        private int _frame = -1;

        public override Vector2 ReadValue() => _frame == Time.frameCount ? value : Vector2.zero;

        public override void SetValue(Vector2 newValue)
        {
            value = newValue;
            _frame = Time.frameCount + 1;
        }
    }
}
