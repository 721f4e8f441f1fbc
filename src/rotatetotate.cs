/*
 * Turns the RectTransform about z by rotateSpeed degrees per second in the positive direction.
 */
using UnityEngine;
using UnityEngine.UI;



public class rotatetotate : MonoBehaviour
{
    RectTransform rectComponent;
    Image imageComp;

    public float rotateSpeed = 200f;

    void Start()
    {
        rectComponent = GetComponent<RectTransform>();

        imageComp = rectComponent.GetComponent<Image>();
    }


    void Update ()
    {
        float rotationAmountZ = rotateSpeed * Time.deltaTime;
        rectComponent.Rotate(0f, 0f, rotationAmountZ);

    }
}
