/*
 * Lets key combinations set groups of Animator bool parameters. Each CheatInfo pairs a key and its
 * required modifiers with a list of parameter names and values. CheckCheatInputs polls every cheat
 * and, when a combination is detected, writes that cheat's parameters to the shared animator.
 * Start disables and destroys the component as soon as it runs.
 */
using System.Collections.Generic;
using UnityEngine;

public class AnimationCheatController : MonoBehaviour
{
    [System.Serializable]
    public class ParamNameValue
    {
        public bool value;
        public string name = "";
    }

    [System.Serializable]
    public class CheatInfo
    {
        public bool shiftPressed;
        public bool controlPressed;
        public bool altPressed;

        public KeyCode key = KeyCode.A;
        public List<ParamNameValue> parameters = new List<ParamNameValue>();

        /// <summary>
        /// A modifier flag left false means "don't care", so holding extra modifiers never blocks a
        /// match. For example, with key A and only shiftPressed set, Shift+A and Ctrl+Shift+A fire
        /// but plain A does not. GetKeyDown is true only in the frame the key goes down.
        /// </summary>
        public bool CheckInputs()
        {
            if (Input.GetKeyDown(key))
            {
                if (!shiftPressed || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    if (!controlPressed || Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                    {
                        if (!altPressed || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Writes the parameters in list order, so a name listed twice ends with the later value. A
        /// null animator writes nothing.
        /// </summary>
        public void ApplyParameters(Animator animator)
        {
            if (animator != null)
            {
                for (int i = 0; i < parameters.Count; i++)
                {
                    string paramName = parameters[i].name;
                    bool val = parameters[i].value;
                    animator.SetBool(paramName, val);
                }
            }
        }
    }

    public Animator animator;
    public CheatInfo[] cheats;

    void Start()
    {
        // disable it and remove ourselves
        enabled = false;
        Destroy(this);
    }

    public void CheckCheatInputs()
    {
        if (animator == null)
            return;

        // Several cheats can match in the same frame. Later entries in the array overwrite any
        // parameters that earlier ones also set.
        for (int i = 0; i < cheats.Length; i++)
        {
            if (cheats[i].CheckInputs())
            {
                cheats[i].ApplyParameters(animator);
            }
        }
    }
}
