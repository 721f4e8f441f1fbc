/*
 * Drives the login and file-manager screens. FileManager calls TryConnect when the first file
 * arrives, and TryConnect either verifies a stored token or shows the login form; Authentification
 * does a password login. Both success paths go through SetUser, which greets the user, processes
 * pending files, sets connected and restarts the server-time coroutine. Start compares the app
 * version with a remote text, and Update handles Tab navigation and Return.
 */
using System.Collections;
using System.Collections.Generic;
using NorvaDor.API;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Networking;
using NorvaDor.Utilities;
using UnityEngine.EventSystems;

namespace NorvaDor {
    /// <summary>
    /// Named colors shared as static fields.
    /// </summary>
    public static class DuneColors {
        public static Color blue = new Color (0f, 0.47f, 0.84f);
        public static Color red = new Color (0.92f, 0.40f, 0.36f);
        public static Color blueGreen = new Color (0.07f, 0.79f, 0.62f);
        public static Color darkGray = new Color (0.12f, 0.21f, 0.25f);
        public static Color gray = new Color (0.58f, 0.58f, 0.67f);
        public static Color lightGray = new Color (0.95f, 0.95f, 0.94f);
        public static Color verylightGray = new Color (0.58f, 0.58f, 0.67f, 0.25f);
        public static Color white = new Color (1f, 1f, 1f);
        public static Color lightBlue = new Color (0.85f, 0.89f, 0.94f);
        public static Color green = new Color (0.33f, 0.80f, 0.33f);
        public static Color orange = new Color (0.83f, 0.54f, 0.34f);
        
    }

    public class UserUIController : MonoBehaviour {

        [Header ("References")]
        public GameObject connexionForm;

        public GameObject fileManagerForm;

        public TMP_InputField userNameText;

        public FileManager fileManager;

        public TMP_Text failedConnexion;

        public GameObject downloadNewVersion;

        public DuneTime duneTime;

        public TMP_InputField versionNumberText;

        public List<GameObject> fieldsForNavigation;

        /// <summary>
        /// Set in TryConnect, as are the mail, password and failure fields; Authentification and
        /// ShowHidePassword rely on them.
        /// </summary>
        [HideInInspector]
        private UserController userController;

        [Header("Paramètrages")]
        private string version = "1.0";

        private TMP_InputField mailConnexion;

        private TMP_InputField passwordConnexion;

        private Dictionary<int, Sprite> userSprites = new Dictionary<int, Sprite>();

        /// <summary>
        /// FileManager reads this to choose between login and direct processing, and WantsToQuit
        /// reads it too.
        /// </summary>
        public bool connected = false;

        private void Start () {

            versionNumberText.text = "V." + version;

            StartCoroutine (CheckVersion ());
            
        }

        public void TryConnect() {
            userController = GetComponent<UserController> ();
            mailConnexion = connexionForm.transform.Find ("Mail").GetComponentInChildren<TMP_InputField> ();
            passwordConnexion = connexionForm.transform.Find ("Password").GetComponentInChildren<TMP_InputField> ();
            failedConnexion = connexionForm.transform.Find ("ConnexionFailed").GetComponentInChildren<TMP_Text> ();

            // Stored keys end with the database name, so each database keeps its own email and
            // token.
            if (PlayerPrefs.HasKey ("user_email" + userController.databaseName)) {
                mailConnexion.text = PlayerPrefs.GetString ("user_email" + userController.databaseName);
            }

            
            if (PlayerPrefs.HasKey ("user_api_token" + userController.databaseName)) {

                userController.VerifyUserToken (
                    () => {
                        connexionForm.SetActive (false);
                        fileManagerForm.SetActive (true);
                        SetUser ();
                    },
                    () => {
                        connexionForm.SetActive (true);
                        fileManagerForm.SetActive (false);
                    }
                );
            } else {
                connexionForm.SetActive (true);
                fileManagerForm.SetActive (false);
            }
        }

        public void Authentification () {


            userController.Authentification (
                mailConnexion.text,
                passwordConnexion.text,
                () => {
                    // This stops any earlier server-time coroutine and CheckVersion before SetUser
                    // starts a new one.
                    StopAllCoroutines ();
                    connexionForm.SetActive (false);
                    fileManagerForm.SetActive (true);
                    SetUser ();
                    failedConnexion.enabled = false;
                },
                () => {
                    failedConnexion.enabled = true;
                }
            );

        }

        /// <summary>
        /// The server-time coroutine runs on this component, so StopAllCoroutines here, in
        /// Authentification or Disconnect, ends it.
        /// </summary>
        private void SetUser () {
            userNameText.text = "Bonjour " + GetNames(userController.userDictionary) + ", vous éditez les fichiers suivants :";
            fileManager.ProcessNewFile ();

            connected = true;

            duneTime.StopAllCoroutines ();
            StartCoroutine (duneTime.ServerTime ());
        }

        /// <summary>
        /// Compares the whole response body with version exactly; any difference shows the download
        /// prompt. Request errors are only logged.
        /// </summary>
        private IEnumerator CheckVersion () {

            string url = "https://www.norvador.com/APIREST/environments/files/DuneFS.txt";
            using(UnityWebRequest www = UnityWebRequest.Get (url)) {
                // Request and wait for the desired page.
                yield return www.SendWebRequest ();

                if (www.isNetworkError || www.isHttpError) {
                    Debug.Log (www.error);
                } else {
                    if (www.downloadHandler.text != version) {
                        Debug.Log ("Version wrong");
                        downloadNewVersion.SetActive (true);
                    } else {
                        Debug.Log ("Version ok");
                        downloadNewVersion.SetActive (false);
                    }
                }
            }
        }

        /// <summary>
        /// Example: "jEAN" and "dupont" give "Jean DUPONT", and an empty first name gives "DUPONT"
        /// with no leading space. Both keys must exist, or the indexer throws KeyNotFoundException.
        /// </summary>
        public string GetNames (Dictionary<string, string> userDictionary) {
            string returnName = "";
            string firstname = userDictionary["prenom"];
            string lastname = userDictionary["nom"];

            if (firstname.Length > 0) {
                returnName += firstname.Substring(0, 1).ToUpper() + firstname.Substring(1).ToLower();
            }
            if (returnName.Length > 0) {
                returnName += " ";
            }
            if (lastname.Length > 0) {
                returnName += lastname.ToUpper();
            }

            return returnName;
        }

        /// <summary>
        /// PlayerPrefs.DeleteAll erases the stored email and token for every database. The
        /// FileManager watcher and timer loops stop too and are not restarted here.
        /// </summary>
        public void Disconnect () {
            connexionForm.SetActive (true);
            fileManagerForm.SetActive (false);
            StopAllCoroutines ();
            duneTime.StopAllCoroutines ();
            fileManager.StopAllCoroutines();
            
            PlayerPrefs.DeleteAll ();

            connected = false;
        }

        /// <summary>
        /// Switches the password field between visible and masked text, then toggles enabled so the
        /// field is rebuilt.
        /// </summary>
        public void ShowHidePassword () {
            if (passwordConnexion.contentType == TMP_InputField.ContentType.Standard) {
                passwordConnexion.contentType = TMP_InputField.ContentType.Password;
            } else {
                passwordConnexion.contentType = TMP_InputField.ContentType.Standard;
            }

            passwordConnexion.enabled = false;
            passwordConnexion.enabled = true;
        }

        private void Update() {
            if (Input.GetKeyDown (KeyCode.Tab)) {
                GameObject selectedObject = EventSystem.current.currentSelectedGameObject;
                Debug.Log(selectedObject);
                if(selectedObject == null) return;

                // Matching is by instance id; a selection outside the list is ignored.
                int index = fieldsForNavigation.FindIndex(field => field.GetInstanceID() == selectedObject.GetInstanceID());
                if (index == -1) return;

                // Shift+Tab moves back and Tab moves forward, stopping at either end without
                // wrapping.
                if (Input.GetKey(KeyCode.LeftShift)) {
                    if (index != 0) {
                        EventSystem.current.SetSelectedGameObject(fieldsForNavigation[index - 1]);
                    }
                } else {
                    if (index + 1 != fieldsForNavigation.Count)
                        EventSystem.current.SetSelectedGameObject(fieldsForNavigation[index + 1]);
                }
            }

            // Return submits the login form, whatever is selected, while that form is shown.
            if (Input.GetKeyDown (KeyCode.Return) && connexionForm.activeSelf) {
                Authentification ();
            }
        }
    }
}
