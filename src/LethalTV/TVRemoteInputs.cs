/*
 * Declares six TV remote actions through LethalCompanyInputUtils' LcInputActions. Each property
 * gets an InputAction with the default keyboard binding and display name given in its attribute.
 */
using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;

namespace LethalTV;

// Keybinds for the TV remote.
public class TVRemoteInputs : LcInputActions
{
    [InputAction("<Keyboard>/backslash", Name = "TV Remote: Power")]
    public InputAction Power { get; set; }

    [InputAction("<Keyboard>/rightBracket", Name = "TV Remote: Next Video")]
    public InputAction Next { get; set; }

    [InputAction("<Keyboard>/leftBracket", Name = "TV Remote: Previous Video")]
    public InputAction Previous { get; set; }

    [InputAction("<Keyboard>/equals", Name = "TV Remote: Volume Up")]
    public InputAction VolumeUp { get; set; }

    [InputAction("<Keyboard>/minus", Name = "TV Remote: Volume Down")]
    public InputAction VolumeDown { get; set; }

    [InputAction("<Keyboard>/quote", Name = "TV Remote: Mute")]
    public InputAction Mute { get; set; }
}
