/*
 * Flips the active state of each target, on a click only when onClick is set, or whenever
 * ShowHideTargets is called directly.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class ShowHide : MonoBehaviour, IPointerClickHandler
{
    public bool onClick = false;
    public GameObject[] targets;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (onClick) {
            ShowHideTargets();
        }
    }

    public void ShowHideTargets() {
        foreach (var target in targets) {
            target.SetActive(!target.activeSelf);
        }
    }
}
