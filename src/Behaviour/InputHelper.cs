using UnityEngine;

namespace BetterRiding.Behaviour
{
    public static class InputHelper
    {
        /// <summary>
        /// Check if either keyboard or controller key is pressed
        /// </summary>
        public static bool GetKeyDownDual(KeyCode keyboardKey, KeyCode controllerButton)
        {
            return GetKeyDown(keyboardKey) || GetKeyDown(controllerButton);
        }

        /// <summary>
        /// Check if either keyboard or controller key is held
        /// </summary>
        public static bool GetKeyDual(KeyCode keyboardKey, KeyCode controllerButton)
        {
            return GetKey(keyboardKey) || GetKey(controllerButton);
        }

        /// <summary>
        /// Check if a key is pressed down (works for both keyboard and controller)
        /// </summary>
        public static bool GetKeyDown(KeyCode keyCode)
        {
            // KeyCode.None means unbound and is never reported as pressed.
            if (keyCode == KeyCode.None)
                return false;

            // Check if it's a joystick button
            if (IsJoystickButton(keyCode))
            {
                string buttonName = GetJoystickButtonName(keyCode);
                // Controller buttons go through the game's named button bindings rather than raw
                // Unity input.
                return ZInput.GetButtonDown(buttonName);
            }

            // Regular keyboard key
            return Input.GetKeyDown(keyCode) || ZInput.GetKeyDown(keyCode);
        }

        /// <summary>
        /// Check if a key is held (works for both keyboard and controller)
        /// </summary>
        public static bool GetKey(KeyCode keyCode)
        {
            if (keyCode == KeyCode.None)
                return false;

            // Check if it's a joystick button
            if (IsJoystickButton(keyCode))
            {
                string buttonName = GetJoystickButtonName(keyCode);
                return ZInput.GetButton(buttonName);
            }

            // Regular keyboard key
            return Input.GetKey(keyCode) || ZInput.GetKey(keyCode);
        }

        /// <summary>
        /// Check if KeyCode is a joystick button
        /// </summary>
        private static bool IsJoystickButton(KeyCode keyCode)
        {
            // Covers the generic JoystickButton codes and all per-joystick codes up to
            // Joystick8Button19 in enum order.
            return keyCode >= KeyCode.JoystickButton0 && keyCode <= KeyCode.Joystick8Button19;
        }

        /// <summary>
        /// Convert KeyCode to Valheim controller button name
        /// </summary>
        private static string GetJoystickButtonName(KeyCode keyCode)
        {
            // Valheim uses these button names for controller input
            switch (keyCode)
            {
                case KeyCode.JoystickButton0: return "JoyJump";
                case KeyCode.JoystickButton1: return "JoyAttack";
                case KeyCode.JoystickButton2: return "JoyBlock";
                case KeyCode.JoystickButton3: return "JoyUse";
                case KeyCode.JoystickButton4: return "JoyLTrigger";
                case KeyCode.JoystickButton5: return "JoyRTrigger";
                case KeyCode.JoystickButton6: return "JoyMap";
                case KeyCode.JoystickButton7: return "JoyMenu";
                case KeyCode.JoystickButton8: return "JoyLStick";
                case KeyCode.JoystickButton9: return "JoyRStick";
                case KeyCode.JoystickButton10: return "JoyDPadLeft";
                case KeyCode.JoystickButton11: return "JoyDPadRight";
                case KeyCode.JoystickButton12: return "JoyDPadUp";
                case KeyCode.JoystickButton13: return "JoyDPadDown";
                case KeyCode.JoystickButton14: return "JoyButton14";
                case KeyCode.JoystickButton15: return "JoyButton15";
                case KeyCode.JoystickButton16: return "JoyButton16";
                case KeyCode.JoystickButton17: return "JoyButton17";
                case KeyCode.JoystickButton18: return "JoyButton18";
                case KeyCode.JoystickButton19: return "JoyButton19";
                default:
                    // Fallback: convert JoystickNButton0-19 to JoyButton0-19
                    int buttonNumber = GetButtonNumber(keyCode);
                    if (buttonNumber >= 0)
                    {
                        // For common controller buttons, use their standard names
                        if (buttonNumber == 0) return "JoyJump";      // A
                        if (buttonNumber == 1) return "JoyAttack";     // B
                        if (buttonNumber == 2) return "JoyBlock";      // X
                        if (buttonNumber == 3) return "JoyUse";        // Y
                        return string.Format("JoyButton{0}", buttonNumber);
                    }
                    // Codes in the joystick range that yield no button number map to the jump
                    // button.
                    return "JoyJump"; // Default fallback
            }
        }

        /// <summary>
        /// Extract button number from KeyCode
        /// </summary>
        private static int GetButtonNumber(KeyCode keyCode)
        {
            string name = keyCode.ToString();
            if (name.Contains("Button"))
            {
                // 6 is the length of "Button", so "Joystick2Button13" yields "13".
                string numberStr = name.Substring(name.LastIndexOf("Button") + 6);
                int result;
                if (int.TryParse(numberStr, out result))
                {
                    return result;
                }
            }
            return -1;
        }

        /// <summary>
        /// Get a friendly name for a key or button
        /// </summary>
        public static string GetKeyName(KeyCode keyCode)
        {
            if (keyCode == KeyCode.None)
                return "None";

            // Joystick buttons
            if (IsJoystickButton(keyCode))
            {
                // The label depends only on the button number, so each joystick's button 0 is
                // "Controller A".
                int buttonNumber = GetButtonNumber(keyCode);
                if (buttonNumber >= 0)
                {
                    // Common controller button names
                    switch (buttonNumber)
                    {
                        case 0: return "Controller A";
                        case 1: return "Controller B";
                        case 2: return "Controller X";
                        case 3: return "Controller Y";
                        case 4: return "Controller LB";
                        case 5: return "Controller RB";
                        case 6: return "Controller Back";
                        case 7: return "Controller Start";
                        case 8: return "Controller L3";
                        case 9: return "Controller R3";
                        default: return string.Format("Controller Button {0}", buttonNumber);
                    }
                }
            }

            // Regular keyboard keys
            return keyCode.ToString();
        }
    }
}
