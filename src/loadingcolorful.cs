/*
 * Fills the Image from 0 at speed per second, then restarts at zero.
 */
using UnityEngine;
using UnityEngine.UI;

public class loadingcolorful : MonoBehaviour
{
    RectTransform rectComponent;
    Image imageComp;

    public float speed;
    
    void Start()
    {
        rectComponent = GetComponent<RectTransform>();

        imageComp = rectComponent.GetComponent<Image>();

        imageComp.fillAmount = 0;
    }

     
    void Update()
    {
        // Image clamps fillAmount to 1, so the exact comparison is eventually met and the next
        // frame resets the fill.
        if (imageComp.fillAmount != 1)
        {
            imageComp.fillAmount += Time.deltaTime * speed;
        }
        else
        {
            imageComp.fillAmount = 0;
        }

    }
}
