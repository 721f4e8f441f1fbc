using UnityEngine;
using TMPro;
using System.Collections;

/// <summary>
/// TextMeshProUGUI is required because the text info and maxVisibleCharacters drive the reveal.
/// </summary>
[RequireComponent(typeof(TextMeshProUGUI))]
public class AppearingTMP : MonoBehaviour
{
    private TextMeshProUGUI textMeshProUGUI;
    public float timeBeforeLoop = 2;
    public float timeBetweenCharacters = 0.05f;
    public int numberOfLoop = 2;
    public bool appearOnEnable = true;
    public bool desactivateOnEndLoop = true;


    void Start()
    {
        textMeshProUGUI = GetComponent<TextMeshProUGUI>();
    }

    void OnEnable() {
        // Fetched again here because OnEnable runs before Start on first activation, and Appear
        // needs the component.
        textMeshProUGUI = GetComponent<TextMeshProUGUI>();
        if (appearOnEnable) {
            Appear();
        }
    }

    public void Appear() {
        StopAllCoroutines();
        StartCoroutine(Appearing());
    }

    IEnumerator Appearing() {
        int counter = 0;
        int loopCounter = 0;
        // Generates the text info now, as on first activation it is not built yet and would count
        // no characters.
        textMeshProUGUI.ForceMeshUpdate();
        while(true)
        {   
            int totalVisibleCharacters = textMeshProUGUI.textInfo.characterCount;
            // The modulo runs the visible count from 0 to total. With 10 characters that is 0..10,
            // so the full text holds for one step before restarting at zero.
            int countVisibleCharacters = counter % (totalVisibleCharacters + 1);
            

            textMeshProUGUI.maxVisibleCharacters = countVisibleCharacters;

            // The end-of-text step waits timeBeforeLoop and counts toward numberOfLoop.
            if (countVisibleCharacters >= totalVisibleCharacters) {
                yield return new WaitForSeconds(timeBeforeLoop);
                if (++loopCounter == numberOfLoop) {
                    if (desactivateOnEndLoop) {
                        // Deactivating the object also stops this coroutine.
                        gameObject.SetActive(false);
                    } else {
                        // Stops with the whole text still shown.
                        break;
                    }
                }
            }

            counter += 1;

            yield return new WaitForSeconds(timeBetweenCharacters);
        }
    }
}
