// The host's part: builds the window in code, as the scene would, runs the program on the file it is given,
// and reads one command a line from standard input (see README.md).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using FenriRio.UniversalFileAssociation;
using NorvaDor;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

// Build leaves the root inactive, so the initialisers loaded on the next line run before any
// component is woken; activating the root then wakes the components of every object that is active
// in the hierarchy.
GameObject app = Window.Build();
Player.Load(typeof(FileManager).Assembly);
app.SetActive(true);
// The first argument is made absolute against the current directory; with no argument, the
// executable's own path is passed.
FileAssociationManager.Instance.Activate(args.Length > 0 ? Path.GetFullPath(args[0]) : Environment.ProcessPath);

// Carries lines from the reader thread to the frame loop, so the blocking reads of standard input
// never hold up a frame.
BlockingCollection<string> commands = new BlockingCollection<string>();
// The reader is a background thread, so the process can end while it still waits in ReadLine; at
// end of input it stops reading.
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        // A wait line pauses only the reader: frames keep running, and later lines arrive that
        // many seconds after. The number is read with the invariant culture, so wait 1.5 means 1.5
        // seconds under any locale.
        if (line.StartsWith("wait ")) Thread.Sleep(TimeSpan.FromSeconds(double.Parse(line.Substring(5), System.Globalization.CultureInfo.InvariantCulture)));
        else commands.Add(line);
    }
}) { IsBackground = true }.Start();
// TryTake doesn't block, so each frame runs at most one command, and frames go on while the queue
// is empty.
Player.Run(() =>
{
    if (commands.TryTake(out string command)) Window.Execute(app, command);
});

public static class Window
{
    /// <summary>The inactive root App, with its children and every reference the inspector would set.</summary>
    public static GameObject Build()
    {
        GameObject app = new GameObject("App");
        app.SetActive(false);
        DuneTime duneTime = app.AddComponent<DuneTime>();
        UserController userController = app.AddComponent<UserController>();
        UserUIController ui = app.AddComponent<UserUIController>();
        FileManager fileManager = app.AddComponent<FileManager>();

        GameObject connexionForm = Child(app, "ConnexionForm", false);
        GameObject mail = Child(connexionForm, "Mail");
        mail.AddComponent<TMP_InputField>();
        GameObject password = Child(connexionForm, "Password");
        password.AddComponent<TMP_InputField>().contentType = TMP_InputField.ContentType.Password;
        TextMeshProUGUI failed = Child(connexionForm, "ConnexionFailed").AddComponent<TextMeshProUGUI>();
        failed.text = "Identifiants incorrects";
        // The message starts disabled, and Show prints a text only while it is enabled.
        failed.enabled = false;

        ui.connexionForm = fileManager.connexionForm = connexionForm;
        ui.fileManagerForm = fileManager.fileManagerForm = Child(app, "FileManagerForm", false);
        fileManager.filenameText = Field(app, "FileNames");
        ui.userNameText = Field(app, "UserName");
        fileManager.databaseText = Field(app, "Database");
        ui.versionNumberText = Field(app, "Version");
        fileManager.openWithoutFile = Child(app, "OpenWithoutFile", false);
        fileManager.closingAlert = Child(app, "ClosingAlert", false);
        fileManager.disconnectedByOtherUser = Child(app, "DisconnectedByOtherUser", false);
        fileManager.wrongDatabaseFileAlert = Child(app, "WrongDatabaseFileAlert", false);
        fileManager.loading = Child(app, "Loading", false);
        ui.downloadNewVersion = Child(app, "DownloadNewVersion", false);
        Child(app, "EventSystem").AddComponent<EventSystem>();

        ui.fileManager = fileManager;
        ui.failedConnexion = failed;
        ui.duneTime = duneTime;
        ui.fieldsForNavigation = new System.Collections.Generic.List<GameObject> { mail, password };
        fileManager.userController = userController;
        fileManager.userUIController = ui;
        return app;
    }

    static GameObject Child(GameObject parent, string name, bool active = true)
    {
        GameObject child = new GameObject(name);
        child.SetActive(active);
        child.transform.SetParent(parent.transform);
        return child;
    }

    static TMP_InputField Field(GameObject parent, string name) => Child(parent, name).AddComponent<TMP_InputField>();

    /// <summary>The object of that name under root, at any depth.</summary>
    public static GameObject Find(GameObject root, string name)
    {
        if (root.name == name) return root;
        for (int i = 0; i < root.transform.childCount; i++)
        {
            GameObject found = Find(root.transform.GetChild(i).gameObject, name);
            if (found != null) return found;
        }
        return null;
    }

    public static void Execute(GameObject app, string command)
    {
        // The line is split into at most three words, so typed text keeps its spaces: type Mail a
        // b gives type, Mail and a b.
        string[] words = command.Split(' ', 3);
        UserUIController ui = app.GetComponent<UserUIController>();
        FileManager fileManager = app.GetComponent<FileManager>();
        try
        {
            switch (words[0])
            {
                // With no text, the field is emptied. An unknown name makes Find return null, and
                // the exception that follows is printed by the catch.
                case "type": Find(app, words[1]).GetComponent<TMP_InputField>().text = words.Length > 2 ? words[2] : ""; break;
                case "select": EventSystem.current.SetSelectedGameObject(Find(app, words[1])); break;
                // Keys are written as in key LeftControl+V; each name must match a KeyCode
                // exactly, case included, or Enum.Parse throws.
                case "key": Input.Press(words[1].Split('+').Select(Enum.Parse<KeyCode>).ToArray()); break;
                case "open": FileAssociationManager.Instance.Activate(Path.GetFullPath(words[1])); break;
                case "close": Application.Quit(); break;
                case "show": Show(app.transform, ""); break;
                case "click":
                    // Handlers are called directly by name, with no button object in the tree; a
                    // name that is not listed only prints a message.
                    Action click = words[1] switch
                    {
                        "Connexion" => ui.Authentification,
                        "ShowPassword" => ui.ShowHidePassword,
                        "Disconnect" => ui.Disconnect,
                        "EndProgram" => fileManager.EndProgram,
                        "ForceEndProgram" => fileManager.ForceEndProgram,
                        "DownloadNewVersion" => fileManager.DownloadNewVersion,
                        "Tutorial" => fileManager.ShowTutorial,
                        _ => () => Console.WriteLine("no button " + words[1])
                    };
                    click();
                    break;
                default: Console.WriteLine("unknown command: " + command); break;
            }
        }
        catch (Exception e)
        {
            // A failing command is printed and dropped, and the frame loop goes on with the next
            // one.
            Console.WriteLine(e);
        }
    }

    static void Show(Transform node, string indent)
    {
        // Returning before the children are visited leaves out an inactive object's whole subtree.
        if (!node.gameObject.activeSelf) return;
        TMP_Text text = node.GetComponent<TMP_Text>();
        TMP_InputField field = node.GetComponent<TMP_InputField>();
        string line = indent + (EventSystem.current.currentSelectedGameObject == node.gameObject ? "*" : "") + node.name;
        if (text != null && text.enabled) line += ": " + text.text;
        if (field != null && field.enabled) line += ": " + field.text + (field.contentType == TMP_InputField.ContentType.Password ? " (password)" : "");
        // Keeps multi-line text under its object: at an indent of two spaces, the second line of a
        // text prints at four.
        Console.WriteLine(line.Replace("\n", "\n" + indent + "  "));
        for (int i = 0; i < node.childCount; i++) Show(node.GetChild(i), indent + "  ");
    }
}
