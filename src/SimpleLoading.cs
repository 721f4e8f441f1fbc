using UnityEngine;
using UnityEngine.UI;



public class SimpleLoading : MonoBehaviour {



	RectTransform rectComponent;
	Image imageComp;

    public float rotateSpeed = 200f;



    // Use this for initialization
    void Start () {


		rectComponent = GetComponent<RectTransform> ();

		imageComp = rectComponent.GetComponent<Image> ();
	
	}
	
	// Update is called once per frame
	void Update () {

        float rotationAmountZ = rotateSpeed * Time.deltaTime;
        // The negated angle spins opposite to a positive Rotate, at rotateSpeed degrees per
        // second.
        rectComponent.Rotate(0f, 0f, -rotationAmountZ);
      

    }
}
