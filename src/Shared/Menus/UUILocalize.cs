/*
 * Sets a TextMeshPro label to the localized text for key each time the object is enabled.
 */
using UnityEngine;
using Shared;

namespace Shared.Menus
{
    public class UUILocalize : MonoBehaviour 
    {
        public string key = "";
        private string localizedText;
        private TMPro.TextMeshProUGUI label;

        private void OnEnable() 
        {
            LocalizeWidget ();
        }

        public void LocalizeWidget()
        {
            LocalizationManager localizationManager = LocalizationManager.Instance;
            if (localizationManager != null)
            {
                localizedText = localizationManager.Localize(key);
            }
            else 
            {
                // Without a LocalizationManager the raw key is shown instead.
                localizedText = key;
            }

            // Looked up on every call; if this object has no label, the text is computed but not
            // shown.
            label = GetComponent<TMPro.TextMeshProUGUI> ();
            if (label != null) 
            {
                label.text = localizedText;
            }
        }
    }
}
