/*
 * On Start, hides its own GameObject through UpdateGamerpic; none of its three UI fields are read
 * here.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MainMenuXboxOneGamerInfo : MonoBehaviour
{
    public TextMeshProUGUI gamertagLabel;
    public RawImage gamerPicTexture;
    public TextMeshProUGUI warningMsgLabel;


    // Use this for initialization
    void Start()
    {
        UpdateGamerpic();
    }

    public void UpdateGamerpic()
    {
        this.gameObject.SetActive(false);
    }
}
