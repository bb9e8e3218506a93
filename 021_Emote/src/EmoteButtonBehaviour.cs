/*
 * Plays this GameObject's Animation each time its Button is clicked, subscribing the click handler
 * while enabled and removing it when disabled.
 */
using UnityEngine;
using UnityEngine.UI;
using Melritec.Spaces.Emote;

public class EmoteButtonBehaviour : MonoBehaviour
{
    private Button ownButton;
    private Animation ownAnimation;

    void Awake() {
        ownButton = GetComponent<Button>();
        ownAnimation = GetComponent<Animation>();
    }

    void OnEnable() {
        ownButton.onClick.AddListener(IsClicked);
    }
    
    void IsClicked() {
       ownAnimation.Play();
    }

    void OnDisable() {
        ownButton.onClick.RemoveListener(IsClicked);
    }
}
