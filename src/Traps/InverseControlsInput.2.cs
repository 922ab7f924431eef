using UnityEngine.InputSystem;

namespace SbgArchipelago.Traps
{
    /// <summary>
    /// Whether the jump key is held, read straight from the game's own bindings.
    /// </summary>
    internal static class InverseControlsInput
    {
        private const float PRESSED_THRESHOLD = 0.5f;

        internal static bool IsJumpKeyHeld()
        {
            // Returns false while the game's controls do not exist yet. Counts as held above half
            // travel.
            InputAction jump = PlayerInput.Controls?.Gameplay.Jump;
            return jump != null && jump.ReadValue<float>() > PRESSED_THRESHOLD;
        }
    }
}
