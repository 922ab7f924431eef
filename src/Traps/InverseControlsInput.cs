/*
 * Reports whether the gameplay jump action is held, returning false while the controls do not
 * exist yet.
 */
using UnityEngine.InputSystem;

namespace SbgArchipelago.Traps
{
    // The live jump key reading, through the game's input actions.
    internal static class InverseControlsInput
    {
        // The jump action counts as held above half its range.
        const float PRESSED_THRESHOLD = 0.5f;

        internal static bool IsJumpKeyHeld()
        {
            var controls = PlayerInput.Controls;
            var jump = controls == null ? null : controls.Gameplay.Jump;
            // A reading of exactly 0.5 counts as released.
            return jump != null && jump.ReadValue<float>() > PRESSED_THRESHOLD;
        }
    }
}
