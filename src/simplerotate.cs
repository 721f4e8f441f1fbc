/*
 * Rotates the RectTransform in fixed 72-degree steps rather than smoothly.
 */
using UnityEngine;
using UnityEngine.UI;



public class simplerotate : MonoBehaviour {

	
	RectTransform rectComponent;
	Image imageComp;

	public float rotateSpeed = 200f;
	private float currentvalue;

	// Use this for initialization
	void Start () {


		rectComponent = GetComponent<RectTransform> ();

		imageComp = rectComponent.GetComponent<Image> ();
	
	}
	
	// Update is called once per frame
	void Update () {

			currentvalue += Time.deltaTime*rotateSpeed;

			// Only the whole part of currentvalue counts. Example: with rotateSpeed 200, after
			// 0.01 s currentvalue is 2, giving -144 degrees.
			rectComponent.transform.rotation = Quaternion.Euler(0,0,-72*(int)(currentvalue));
      
		

	}
}
