/*
 * Tracks encrypted files passed to the app by file association and gets each file's real name and
 * id from a REST decrypt call. It then opens a temporary copy with the system's default handler
 * and uploads that copy whenever its write time changes. AddFile filters and registers paths, then
 * either starts login or calls ProcessNewFile; after a login, the user UI calls ProcessNewFile
 * again. Two coroutines started in Awake run alongside: one PUTs the current user and date for
 * every open file every ten seconds, and the other watches write times and uploads. Quitting is
 * held back while any file still has processing set, and the files list and each FileInfo's flags
 * are the state all of these share.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using FenriRio.UniversalFileAssociation;
using FenriRio.UniversalFileAssociation.Data;
using TMPro;
using System.IO;
using NorvaDor.API;
using Newtonsoft.Json;
using NorvaDor.Utilities;
using System.Collections;
using NorvaDor;

/// <summary>
/// Shape of the decrypt response: decrypte is split on '|' in ProcessNewFile, giving the file name
/// first and the file id second.
/// </summary>
public class FileFromDune
{
    public List<string> datas;
    public string decrypte;
}

public class FileManager : MonoBehaviour
{
    /// <summary>
    /// Per-file state. filePath is the original and tempFilePath the editable copy; isOpen marks a
    /// decrypted and opened file, decrypting blocks duplicate decrypt requests, and lastWriteTime
    /// is the copy's write time as last copied or uploaded.
    /// </summary>
    public class FileInfo
    {
        public string filePath = "";
        public string tempFilePath;
        public string fileName;
        public string fileId;

        public string cleanFilePath;
        public string crypt;

        /// <summary>
        /// Set once the copy is opened and cleared only after the original is deleted during
        /// closing; quitting waits on it.
        /// </summary>
        public bool processing;
        public bool isOpen;

        public bool found;
        public bool decrypting;

        public DateTime lastWriteTime;
    }
    public TMP_InputField filenameText;
    private List<FileInfo> files = new List<FileInfo>();

    public UserController userController;

    public UserUIController userUIController;

    public TMP_InputField databaseText;

    public GameObject connexionForm;

    public GameObject openWithoutFile;

    public GameObject fileManagerForm;

    public GameObject closingAlert;

    public GameObject disconnectedByOtherUser;

    public GameObject wrongDatabaseFileAlert;

    public GameObject loading;

    /// <summary>
    /// Set by EndProgramCoroutine; it ends the timer loop and switches the watcher to
    /// delete-and-clear mode. forceEndProgram makes WantsToQuit allow the quit unconditionally.
    /// </summary>
    private bool closingProgram = false;
    private bool forceEndProgram = false;

    /// <summary>
    /// The first FileManager to wake; the static WantsToQuit reads its state.
    /// </summary>
    private static FileManager instance;
    private DuneTime duneTime;

    private void Awake()
    {
        FileAssociationManager.Instance.FileActivated += FileActivatedHandler;
        duneTime = GetComponent<DuneTime>();
        if (instance == null)
        {
            instance = this;
        }
        // Both loops are started here and keep running for the object's lifetime, or until their
        // own exit conditions are met.
        StartCoroutine(WaitingForCloseProgram());
        StartCoroutine(UpdateFileTimer());
    }

    private void FileActivatedHandler(FileInformation fileInformation)
    {
        AddFile(fileInformation.Path);
    }

    /// <summary>
    /// A path already tracked is ignored. Only a path containing the expected extension is
    /// accepted; any other path just shows the no-file screen when nothing is tracked yet.
    /// </summary>
    private void AddFile(string path)
    {
        FileInfo fileInfo = new FileInfo();
        foreach (FileInfo item in files)
        {
            if (item.filePath == path)
            {
                return;
            }
        }

        if (path.IndexOf(".dune") != -1)
        {
            fileInfo.filePath = path;
            fileInfo.found = true;
        } 

        if (fileInfo.found) {
            // Worked example: "C:\a\X1.acme" plus the extension becomes "X1.acme" after the
            // directory and extension are stripped, then db is "acme" (the text after the first
            // '.'), and the Replace below leaves crypt as "X1".
            fileInfo.cleanFilePath = fileInfo.filePath.Replace("\\", "/");
            fileInfo.crypt = fileInfo.cleanFilePath.Substring(fileInfo.cleanFilePath.LastIndexOf("/")+1);
            fileInfo.crypt = fileInfo.crypt.Replace(".dune", "");

            string db = fileInfo.crypt.Substring(fileInfo.crypt.IndexOf(".")+1);
            // The first file fixes databaseName. A later mismatch shows the alert, and that file is
            // not tracked.
            if (userController.databaseName.Length > 0)
            {
                if (userController.databaseName != db)
                {
                    fileManagerForm.SetActive(false);
                    wrongDatabaseFileAlert.SetActive(true);
                    return;
                }
            } else {
                userController.databaseName = db;
            }
            
            fileInfo.crypt = fileInfo.crypt.Replace("." + userController.databaseName, "");

            
            Debug.Log("Nouveau fichier détecté : " + userController.databaseName);
            databaseText.text = userController.databaseName + ".norvador.com";

            files.Add(fileInfo);

            // When not connected, the login form is shown and TryConnect runs; a successful login
            // ends in SetUser, which calls ProcessNewFile for this file too.
            if (!userUIController.connected) {
                openWithoutFile.SetActive(false);
                connexionForm.SetActive(true);
                userUIController.TryConnect();
            } else {
                ProcessNewFile();
            }
        } else if (files.Count == 0) {
            openWithoutFile.SetActive(true);
            connexionForm.SetActive(false);
            
        }
    }

    /// <summary>
    /// Sends each file that is neither open nor being decrypted to the decrypt endpoint. On success
    /// the copy is opened; on error decrypting is cleared, so the next call retries that file.
    /// </summary>
    public void ProcessNewFile() {
        
        foreach (FileInfo fileInfo in files)
        {
            // A file whose decrypt is still pending is not requested again.
            if (!fileInfo.isOpen && !fileInfo.decrypting) {
                fileInfo.decrypting = true;
                Dictionary<string, object> fields = userController.GenerateDefaultParameters();
                Debug.Log("Envoie du crypte : " + fileInfo.crypt);
                
                fields.Add("crypte", fileInfo.crypt);

                StartCoroutine (Rest.Get (
                    "tool/decrypte",
                    (string json) => {
                        Debug.Log("Réception du crypte de l'API : " + json);
                        FileFromDune fileFromDune = RestUtilities.GetObjectFromJson<FileFromDune> (json);
                        string[] datas = fileFromDune.decrypte.Split('|');

                        fileInfo.fileName = datas[0];
                        fileInfo.fileId = datas[1];

                        string tempFilePath = Application.temporaryCachePath + "/" + fileInfo.fileName;
                        // The name comes from the server. If it resolves outside the temp cache,
                        // the file stays unopened with decrypting still true, so it is not
                        // requested again.
                        if (!IsInsideFolder(Application.temporaryCachePath, tempFilePath)) {
                            Debug.Log("Nom de fichier invalide : " + fileInfo.fileName);
                            return;
                        }

                        fileInfo.isOpen = true;
                        UpdateFileTextName();

                        fileInfo.tempFilePath = tempFilePath;
                        // The copy overwrites any earlier one, and its write time is recorded
                        // afterwards so the watcher uploads only after an edit.
                        File.Copy(fileInfo.filePath, fileInfo.tempFilePath, true);
                        fileInfo.lastWriteTime = File.GetLastWriteTime(fileInfo.tempFilePath);

                        // Passing a local path opens it with the program the system associates
                        // with that file type.
                        Application.OpenURL(fileInfo.tempFilePath);
                        fileInfo.processing = true;
                        
                    },
                    (string jsonError) => {
                        fileInfo.decrypting = false;
                        Debug.Log(jsonError);
                    },
                    fields,
                    userController.authentification.user_api_token
                ));
            }
        } 
    }

    /// <summary>
    /// Normalizes both paths and gives the root exactly one trailing separator; true only when the
    /// full path starts with that root and is longer. Example: folder "/tmp/c" with name "../x"
    /// gives "/tmp/x", which lacks the prefix "/tmp/c/", so false; an empty name gives "/tmp/c/",
    /// which is no longer than the root, so also false. The comparison is case-sensitive.
    /// </summary>
    private static bool IsInsideFolder(string folder, string path) {
        string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(root, StringComparison.Ordinal) && fullPath.Length > root.Length;
    }

    /// <summary>
    /// Lists the names of the open files, one per line, and drops the final newline.
    /// </summary>
    private void UpdateFileTextName() {
        string filenames = "";
        foreach (FileInfo fileInfo in files)
        {
            if (fileInfo.isOpen) {
                filenames += fileInfo.fileName + "\n";
            }
        }
        filenames = filenames.Substring(0,filenames.Length-1);
        filenameText.text = filenames;
    }

    /**
     *  Met à jour le timer
     *  Evite la de se faire déconnecter
     */
    private IEnumerator UpdateFileTimer() {

        // closingProgram is checked before each ten-second wait. Each PUT is started without
        // waiting, so the requests for several files run side by side.
        while (!closingProgram) {  

            yield return new WaitForSeconds(10.0f);
            foreach (FileInfo fileInfo in files)
            {
                if (fileInfo.isOpen) {
                    Dictionary<string, object> fields = userController.GenerateDefaultParameters();
                    
                    fields.Add("editing_user_id", userController.userDictionary["id"]);
                    fields.Add("editing_date", duneTime.GetCurrentDateToString());


                    StartCoroutine (Rest.Put (
                        "file/", 
                        fileInfo.fileId,
                        (string json) => {
                            Debug.Log("Locking file in dune");
                        },
                        (string jsonError) => {
                            // A 401 in the error text is taken to mean another session took over:
                            // the alert is shown and ClearFiles deletes the originals and forgets
                            // them.
                            if (jsonError.IndexOf("401") != -1) {
                                disconnectedByOtherUser.SetActive(true);
                                fileManagerForm.SetActive(false);
                                loading.SetActive(false);
                                ClearFiles();
                            }
                            Debug.Log(jsonError);
                        },
                        fields,
                        userController.authentification.user_api_token
                    ));
                }
            }
        }
    }


    /**
     *  Envoie les fichiers à dune lorsque le fichier est modifié 
     *  Supprime les fichiers en cache lors de la fermeture de l'application
     */
    private IEnumerator WaitingForCloseProgram() {
        // After closing is asked, passes go on until no file is processing, so a failed last upload
        // is sent again.
        while (!closingProgram || files.Exists(fileInfo => fileInfo.processing)) {      

            // Polls once per frame. Uploads run one at a time because the loop waits for each. A
            // pass goes through a copy of the list, which AddFile or ClearFiles may change during an
            // upload.
            yield return null;
            foreach (FileInfo fileInfo in files.ToArray())
            {
                if (fileInfo.isOpen) {
                    
                    // Any difference in write time counts as a change, whether newer or older.
                    if (!fileInfo.lastWriteTime.Equals(File.GetLastWriteTime(fileInfo.tempFilePath))) {

                        yield return StartCoroutine(SendToServer(fileInfo)); 
                    } 
                    else if (closingProgram) {
                        if (fileInfo.filePath != null && fileInfo.filePath.Length > 0) {
                            File.Delete(fileInfo.filePath);
                        }
                        fileInfo.processing = false;
                    }
                }
            }
        }
    }

    /**
     *  Sauvegarde le fichier sur dune
     */
    private IEnumerator SendToServer(FileInfo fileInfo) {
        // The spinner is hidden again on success or on a 401; other errors leave it shown.
        loading.SetActive(true);

        Dictionary<string, object> fields = userController.GenerateDefaultParameters();
        
        // The field holds the path rather than the contents; the list passed last to Rest.Post
        // names this field.
        fields.Add("fichier", fileInfo.tempFilePath);
        
        fields.Add("simulate_PUT", "1");
        // The write time of the bytes being sent, so that a save during the upload is sent next.
        DateTime sentWriteTime = File.GetLastWriteTime(fileInfo.tempFilePath);
        yield return StartCoroutine(
            Rest.Post(
                "file/dunefs/" + fileInfo.fileId, 
                (json) => {
                    
                    Debug.Log(json);
                    // If the request fails without a 401, lastWriteTime is left as it was, so the
                    // watcher sends the file again on its next pass.
                    fileInfo.lastWriteTime = sentWriteTime;
                    loading.SetActive(false);
                    if (closingProgram) {
                        if (fileInfo.filePath != null && fileInfo.filePath.Length > 0) {
                            File.Delete(fileInfo.filePath);
                        }
                        fileInfo.processing = false;
                    }
                },
                (json) => {
                    if (json.IndexOf("401") != -1) {
                        disconnectedByOtherUser.SetActive(true);
                        fileManagerForm.SetActive(false);
                        loading.SetActive(false);
                        ClearFiles();
                    }
                },
                fields,
                userController.authentification.user_api_token,
                new List<string>{"fichier"}
            )
        );
    }    

    /// <summary>
    /// Makes WantsToQuit return true, so the app quits without waiting for pending uploads.
    /// </summary>
    public void ForceEndProgram() {
        forceEndProgram = true; 
        Application.Quit(); 
    }

    public void EndProgram() {
        StartCoroutine(EndProgramCoroutine());
    }

    /// <summary>
    /// Deletes each tracked original (the temp copies are left in place) and forgets every file; it
    /// is called on a 401 response.
    /// </summary>
    public void ClearFiles() {
        foreach (FileInfo fileInfo in files)
        {
            if (fileInfo.filePath != null && fileInfo.filePath.Length > 0) {
                File.Delete(fileInfo.filePath);
            }
        }
        files.Clear();
    }

    /// <summary>
    /// Sets closingProgram first so the watcher starts deleting and clearing files, then checks
    /// every frame until no file is processing; the Quit call then passes WantsToQuit.
    /// </summary>
    public IEnumerator EndProgramCoroutine() {
        closingProgram = true; 
        
        bool processing = true;
        
        while (processing) {
            processing = false;
            foreach (FileInfo fileInfo in files) {
                if (fileInfo.processing) {
                    processing = true;
                }
            }

            yield return null;
        }

        Application.Quit(); 
    }

    

    /// <summary>
    /// Registered for Application.wantsToQuit, where returning false cancels the quit. It blocks
    /// only when the user is connected and some file still has processing set, and in that case it
    /// shows closingAlert. UserUIController is read from instance's own GameObject.
    /// </summary>
    private static bool WantsToQuit()
    {
        if (instance.forceEndProgram) {
            return true;
        } else {

            UserUIController userUIController = instance.GetComponent<UserUIController>();

            if (userUIController.connected) {
                
                bool processing = false;
                foreach (FileInfo fileInfo in instance.files)
                {
                    if (fileInfo.processing) {
                        processing = true;    
                    }
                }

                if (processing) {
                    instance.fileManagerForm.SetActive(false);
                    instance.closingAlert.SetActive(true);
                    return false;
                } else {
                    return true;
                }
            } else {
                return true;
            }
            
        }
    } 

    private void OnDestroy()
    {
        // Unsubscribes so the singleton manager does not call into a destroyed component.
        FileAssociationManager.Instance.FileActivated -= FileActivatedHandler;
    }

    public void DownloadNewVersion() {
        Application.OpenURL("https://www.norvador.com/APIREST/environments/files/DuneFS.zip");
    }

    public void ShowTutorial() {
        Application.OpenURL("https://www.norvador.com/p1671-bienvenue-sur-dune.html");
    }

    /// <summary>
    /// Runs once at load, before scene objects wake, so the quit hook is in place before any quit
    /// request.
    /// </summary>
    [RuntimeInitializeOnLoadMethod]
    private static void RunOnStart()
    {
        Application.wantsToQuit += WantsToQuit;
    }
}
