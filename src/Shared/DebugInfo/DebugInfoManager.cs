using UnityEngine;
using System.Collections.Generic;

namespace Shared.DebugInfo
{
	/// <summary>
	/// Collects hotkey debug options, fires their delegates on key release and can list them on
	/// screen.
	/// </summary>
	public class DebugInfoManager : DebugRenderObj
	{
        public Transform playerVehicle;

        /// <summary>
        /// DebugInfoOption is a class containing information about the debug feature.
        /// It consists of text which is displayed in debug console, action key and modificator keys (shift, alt, ctrl)
        /// It can be instantiated using a constructor which takes list of parameters containing all needed information.
        /// It also has additional delegate to the method which will be invoked on given action key press.
        /// </summary>
        public class DebugInfoOption
        {
            public string text;
            public bool control, alt, shift;
            public KeyCode key;
            public TriggerDebugInfoOptionDelegate triggerDelegate;

            /// <summary>
            /// Tracks whether the full combo was held last frame so one hold fires only once.
            /// </summary>
            private bool keyPressed = false;            

            public DebugInfoOption(KeyCode key, bool control, bool alt, bool shift, string text, TriggerDebugInfoOptionDelegate triggerDelegate)
            {
                this.text = text;
                this.control = control;
                this.alt = alt;
                this.shift = shift;
                this.key = key;
                this.triggerDelegate = triggerDelegate;
            }

            public string ComposeMessage()
            {
                string message = "";
                
                // show modifiers prefix (ctrl, shift, alt)
                if (control) { message += "Ctrl + "; }
                // Prefix order is always Ctrl, Shift, Alt, whatever the order of the constructor
                // arguments.
                if (shift) { message += "Shift + "; }
                if (alt) { message += "Alt + "; }

                // show action key
                message += key.ToString();
                message += " - ";

                // add associated message
                message += text;
                return message;
            }

            /// <summary>
            /// Methods that checks if action key is currently pressed or not. Is called every frame, as opposed to onGUI() event which is called a few times per frame.
            /// </summary>
            /// <returns>True if key is pressed</returns>
            public bool IsTriggered()
            {
                bool modifierControlPressed = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                bool modifierShiftPressed = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                bool modifierAltPressed = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

                // keyPress event should be fired only once per key press
                if (keyPressed)
                {
                    // Returns true on the frame the combo stops matching, so the option fires on
                    // release, not on press.
                    keyPressed = Input.GetKey(key) && (!control || modifierControlPressed) && (!shift || modifierShiftPressed) && (!alt || modifierAltPressed);
                    return !keyPressed;
                }
                else
                {
                    // Modifiers are only required, not excluded: F1 also matches while Ctrl is
                    // held.
                    keyPressed = Input.GetKey(key) && (!control || modifierControlPressed) && (!shift || modifierShiftPressed) && (!alt || modifierAltPressed);
                    return false;
                }
            }
        }

        public delegate void TriggerDebugInfoOptionDelegate(DebugInfoOption option);
        
        // Common options
        bool showListOptions = false;

        // list of debug options present
        List<DebugInfoOption> options = new List<DebugInfoOption>();

        protected virtual void Start()
		{
		}
		
		protected virtual void Update()
		{
            for(int i = 0; i < options.Count; i ++)
            {
                DebugInfoOption option = options[i];
                if (option.IsTriggered())
                {
                    // A null delegate throws here, so every option needs one.
                    option.triggerDelegate(option);
                }
            }
        }

        /// <summary>
        /// Create new debug info option containing all neccessary information. Used to subscribe methods to triggered debug input.
        /// </summary>
        /// <param name="key">Action key.</param>
        /// <param name="control">Whether ctrl key is needed for handler to be triggered or not.</param>
        /// <param name="alt">Whether alt key is needed for handler to be triggered or not.</param>
        /// <param name="shift">Whether shift key is needed for handler to be triggered or not.</param>
        /// <param name="text">Debug listing.</param>
        /// <param name="triggerDelegate">Delegate to the method which is called when input is triggered.</param>
        public void RegisterDebugInfoOption(KeyCode key, bool control, bool alt, bool shift, string text, TriggerDebugInfoOptionDelegate triggerDelegate)
        {
            options.Add(new DebugInfoOption(key, control, alt, shift, text, triggerDelegate));
        }

        /// <summary>
        /// Adds F1 to toggle the on-screen list; subclasses must call this themselves.
        /// </summary>
        protected void RegisterCommonOptions()
        {
            RegisterDebugInfoOption(KeyCode.F1, false, false, false, "Show list of options", OnShowListOptions);
        }

        /// <summary>
        /// Renders debug info onto the screen.
        /// </summary>
        public override void DebugRender()
        {
            if (showListOptions)
                ShowListOptions();
        }
        
        /// <summary>
        /// Shows list of options which are accessible (which have delegate to some method).
        /// </summary>
        private void ShowListOptions()
        {
            foreach(DebugInfoOption option in options)
            {
                DrawHelper.DrawTextLine(option.ComposeMessage());
            }
        }
        
        /// <summary>
        /// Event that occurs when show list of options is triggered.
        /// </summary>
        public void OnShowListOptions(DebugInfoOption option)
        {
            // The option argument is not used; each trigger flips the list on or off.
            showListOptions = !showListOptions;
        }
    }
}
