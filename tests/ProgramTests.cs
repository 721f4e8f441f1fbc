using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using FenriRio.UniversalFileAssociation;
using NorvaDor;
using NorvaDor.API;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

/// <summary>The program joined as the example joins it, against the REST server stand-in.</summary>
public class ProgramTests : Harness
{
    const string Mail = "jean.dupont@example.com";
    /// <summary>
    /// Root of the window built by Open, which Find, Field, Ui and Files all search, so Open must
    /// come first in a test.
    /// </summary>
    GameObject app;

    GameObject Find(string name) => Window.Find(app, name);
    TMP_InputField Field(string name) => Find(name).GetComponent<TMP_InputField>();
    UserUIController Ui => app.GetComponent<UserUIController>();
    FileManager Files => app.GetComponent<FileManager>();

    /// <summary>A new .dune file of that crypt and database, with some bytes.</summary>
    static string Dune(string crypt, string database = "demo")
    {
        // The name is the crypt, then the database, then ".dune", so Dune("f3a9c1") gives
        // f3a9c1.demo.dune in Work. The tests expect "f3a9c1" to yield rapport.txt, "b7e2d4" to
        // yield a refused name, and database "other" to trigger the wrong-database alert.
        string path = Path.Combine(Work, crypt + "." + database + ".dune");
        // The same text the tests later expect to find in the cache copy.
        File.WriteAllText(path, "first text");
        return path;
    }

    /// <summary>Starts the program as its host does, on that file.</summary>
    string Open(string path)
    {
        app = Window.Build();
        Player.Load(typeof(FileManager).Assembly);
        app.SetActive(true);
        // The file is handed over only after the window is active: FileActivated is invoked with
        // no queue, so an activation raised before any handler subscribes is lost.
        FileAssociationManager.Instance.Activate(path);
        return path;
    }

    void SignIn(string password = "secret")
    {
        Field("Mail").text = Mail;
        Field("Password").text = password;
        Input.Press(KeyCode.Return);
        // Waits for either outcome, so a refused password ends the wait instead of timing out.
        Until(() => Find("FileManagerForm").activeSelf || Find("ConnexionFailed").GetComponent<TMP_Text>().enabled);
    }

    /// <summary>A sign-in elsewhere: the server gives a new token, and the earlier one stops working.</summary>
    static void SignInElsewhere()
    {
        var fields = new Dictionary<string, object> { { "database", "demo" }, { "user_email", Mail }, { "password", "secret" } };
        // Signs in directly through the REST helper, with Assert.Fail as the failure callback, so
        // a refused sign-in fails the test.
        Run(Rest.Post("user/authentification", json => { }, Assert.Fail, fields, ""));
    }

    /// <summary>
    /// Where the program writes the decrypted file; tests delete, read and overwrite it to observe
    /// copying and uploading.
    /// </summary>
    string Copy => Path.Combine(Application.temporaryCachePath, "rapport.txt");

    [Fact]
    public void SigningInShowsTheGreetingAndSavesTheToken()
    {
        Open(Dune("f3a9c1"));
        SignIn("wrong");
        Assert.True(Find("ConnexionForm").activeSelf);
        Assert.True(Find("ConnexionFailed").GetComponent<TMP_Text>().enabled);
        // Preference keys end with the database name, so "demo" gives "user_api_tokendemo".
        Assert.False(PlayerPrefs.HasKey("user_api_tokendemo"));

        Field("Password").text = "secret";
        // The second try calls the controller directly rather than pressing Return.
        Ui.Authentification();
        Until(() => Find("FileManagerForm").activeSelf);
        Assert.False(Find("ConnexionForm").activeSelf);
        Assert.Equal("Bonjour Jean DUPONT, vous éditez les fichiers suivants :", Field("UserName").text);
        Assert.Equal(Mail, PlayerPrefs.GetString("user_emaildemo"));
        Assert.Equal(app.GetComponent<UserController>().authentification.user_api_token, PlayerPrefs.GetString("user_api_tokendemo"));

        // Return leaves a signed-in user as he is.
        Input.Press(KeyCode.Return);
        Frames(1);
        Thread.Sleep(500);
        // Return while signed in must not add a second line starting with "sign-in:". The 500 ms
        // sleep gives a request sent on that frame time to reach the server and print.
        Assert.Single(Printed.Split('\n'), line => line.StartsWith("sign-in:"));
    }

    [Fact]
    public void ASavedTokenSignsInUntilTheUserSignsInElsewhere()
    {
        Open(Dune("f3a9c1"));
        SignIn();
        Player.Reset();
        Open(Dune("f3a9c1"));
        // The file manager appears with no SignIn call, so the token saved by the first run is
        // used.
        Until(() => Find("FileManagerForm").activeSelf);

        SignInElsewhere();
        Player.Reset();
        Open(Dune("f3a9c1"));
        // The saved token is now stale, so the reopened program must get a 401; two more frames
        // let it react before the checks.
        Until(() => Printed.Contains("\"401\""));
        Frames(2);
        Assert.True(Find("ConnexionForm").activeSelf && !Find("FileManagerForm").activeSelf);
        Assert.Equal(Mail, Field("Mail").text);
    }

    [Fact]
    public void DisconnectForgetsTheSignInAndStopsTheLoops()
    {
        Open(Dune("f3a9c1"));
        SignIn();
        // Disconnect only after the file has been fetched and copied, so the upload and lock loops
        // are running.
        Until(() => File.Exists(Copy) && File.ReadAllText(Copy) == "first text");
        Ui.Disconnect();
        Assert.True(Find("ConnexionForm").activeSelf && !Find("FileManagerForm").activeSelf);
        Assert.False(PlayerPrefs.HasKey("user_api_tokendemo"));
        File.WriteAllText(Copy, "not sent");
        // 60 frames of 0.25 s make 15 s of game time, more than one 10 s lock period, so a loop
        // still running would have printed.
        Frames(60);
        Assert.DoesNotContain("lock:", Printed);
        Assert.DoesNotContain("upload:", Printed);
    }

    [Fact]
    public void TheVersionCheckAndTheLinks()
    {
        // With the server reporting "2.0" the update alert must appear; the second half uses the
        // "1.0" that Harness restores.
        Server.Data.version = "2.0";
        Open(Dune("f3a9c1"));
        Until(() => Find("DownloadNewVersion").activeSelf);
        Files.DownloadNewVersion();
        Files.ShowTutorial();
        Assert.Contains("OpenURL https://www.norvador.com/APIREST/environments/files/DuneFS.zip", Printed);
        Assert.Contains("OpenURL https://www.norvador.com/p1671-bienvenue-sur-dune.html", Printed);

        Player.Reset();
        Server.Data.version = "1.0";
        Open(Dune("f3a9c1"));
        // The alert is forced on so the test can check that the program hides it when the versions
        // agree.
        Find("DownloadNewVersion").SetActive(true);
        Until(() => !Find("DownloadNewVersion").activeSelf);
    }

    [Fact]
    public void ShowHidePasswordSwitchesTheFieldType()
    {
        Open(Dune("f3a9c1"));
        // The first toggle reveals the password, and the second hides it again.
        Ui.ShowHidePassword();
        Assert.Equal(TMP_InputField.ContentType.Standard, Field("Password").contentType);
        Ui.ShowHidePassword();
        Assert.Equal(TMP_InputField.ContentType.Password, Field("Password").contentType);
    }

    [Fact]
    public void TabAndShiftTabMoveBetweenTheFieldsWithoutWrapping()
    {
        Open(Dune("f3a9c1"));
        EventSystem.current.SetSelectedGameObject(Find("Mail"));
        // Each pair is the keys to press and the field expected to be selected. Tab twice stays on
        // Password, and Shift+Tab twice stays on Mail, so neither wraps around.
        foreach ((KeyCode[] keys, string selected) in new[] {
            (new[] { KeyCode.Tab }, "Password"), (new[] { KeyCode.Tab }, "Password"),
            (new[] { KeyCode.LeftShift, KeyCode.Tab }, "Mail"), (new[] { KeyCode.LeftShift, KeyCode.Tab }, "Mail") })
        {
            Input.Press(keys);
            // Press only queues the keys; the frame stepped next is the one that sees them.
            Frames(1);
            Assert.Equal(selected, EventSystem.current.currentSelectedGameObject.name);
        }
    }

    [Fact]
    public void TheClockFollowsTheServerFromItsAnswer()
    {
        Open(Dune("f3a9c1"));
        bool signed = false;
        // Signs in through the controller with callbacks, bypassing the form.
        app.GetComponent<UserController>().Authentification(Mail, "secret", () => signed = true, () => Assert.Fail("refused"));
        Until(() => signed);
        DuneTime duneTime = app.GetComponent<DuneTime>();
        Run(duneTime.ServerTime());
        Frames(1, 3600);
        DateTime date = DateTime.ParseExact(duneTime.GetCurrentDateToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // One 3600 s frame must move the clock an hour past now: with the server near local time,
        // 10:00:00 reads about 11:00:00, and 3590 to 3610 allows 10 s either way.
        Assert.InRange((date - DateTime.Now).TotalSeconds, 3590, 3610);
    }

    [Fact]
    public void OpeningSignedOutShowsTheFormOtherwiseTheAlerts()
    {
        Open(Dune("f3a9c1"));
        Assert.True(Find("ConnexionForm").activeSelf && !Find("OpenWithoutFile").activeSelf);
        // The database field is filled from the "demo" part of the file name.
        Assert.Equal("demo.norvador.com", Field("Database").text);
        // A second file from database "other" while "demo" is open must raise the wrong-database
        // alert.
        FileAssociationManager.Instance.Activate(Dune("c0ffee", "other"));
        Assert.True(Find("WrongDatabaseFileAlert").activeSelf);

        Player.Reset();
        // A path with no .dune name, as when the program is started on its own.
        Open(Path.Combine(Work, "program"));
        Assert.True(Find("OpenWithoutFile").activeSelf && !Find("ConnexionForm").activeSelf);
        Input.Press(KeyCode.Return);
        Frames(1);
        // Return with no sign-in form shown must not throw.
        Assert.DoesNotContain("Exception", Printed);
    }

    [Fact]
    public void TheDecryptedFileIsCopiedOpenedAndListed()
    {
        // Deleted first, so a copy left by an earlier test cannot satisfy the checks.
        File.Delete(Copy);
        Open(Dune("f3a9c1"));
        SignIn();
        // Another file, opened before the first one's name has come back.
        FileAssociationManager.Instance.Activate(Dune("b7e2d4"));
        Until(() => Field("FileNames").text == "rapport.txt" && Printed.Contains("Nom de fichier invalide"));
        Frames(4);
        Assert.Equal("first text", File.ReadAllText(Copy));
        // Only the accepted file is listed and copied, and the copy is opened exactly once, even
        // though the refused one arrived in between.
        Assert.Single(Printed.Split('\n'), line => line == "OpenURL " + Copy);
    }

    [Fact]
    public void ANameThatLeavesTheCacheIsRefused()
    {
        // "../x.txt" resolves outside the cache folder. It is deleted first, so the check below
        // reflects only this run.
        string outside = Path.GetFullPath(Path.Combine(Application.temporaryCachePath, "../x.txt"));
        File.Delete(outside);
        Open(Dune("b7e2d4"));
        SignIn();
        Until(() => Printed.Contains("Nom de fichier invalide : ../x.txt"));
        Assert.False(File.Exists(outside));
        Assert.Equal("", Field("FileNames").text);
    }

    [Fact]
    public void TheLockIsRenewedEvery10SecondsUntilTheUserSignsInElsewhere()
    {
        string dune = Open(Dune("f3a9c1"));
        SignIn();
        Until(() => Server.Locks.Count >= 3);
        // Dated by the program's clock, which follows the server's once it has answered.
        List<DateTime> dates = Server.Locks.Select(entry => DateTime.ParseExact(entry.fields["editing_date"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Order().ToList();
        Assert.Equal(10, (dates[^1] - dates[^2]).TotalSeconds);
        Assert.All(Server.Locks, entry => Assert.Equal(("42", "7"), (entry.id, entry.fields["editing_user_id"])));

        SignInElsewhere();
        Until(() => Find("DisconnectedByOtherUser").activeSelf);
        Assert.False(Find("FileManagerForm").activeSelf);
        // Losing the session to another sign-in also deletes the opened .dune file.
        Assert.False(File.Exists(dune));
    }

    [Fact]
    public void EachSaveOfTheCopyIsUploaded()
    {
        Open(Dune("f3a9c1"));
        SignIn();
        Until(() => Field("FileNames").text.Length > 0);
        // Uploads are stored under the file id, 42, as in the lock entries.
        string stored = Path.Combine(Server.Storage, "42", "rapport.txt");
        foreach (string text in new[] { "second text", "third text" })
        {
            File.WriteAllText(Copy, text);
            // Moves the write time a minute ahead, so it is later than any time the program could
            // have recorded for the copy.
            File.SetLastWriteTime(Copy, DateTime.Now.AddMinutes(1));
            // Another file, opened during the first upload.
            if (text == "second text")
            {
                Until(() => Find("Loading").activeSelf);
                // A second file arrives while the first upload is in progress (Loading shown);
                // that upload must still land.
                FileAssociationManager.Instance.Activate(Dune("b7e2d4"));
            }
            Until(() => File.Exists(stored) && File.ReadAllText(stored) == text);
        }
    }

    [Fact]
    public void ClosingWaitsForEndProgramOrForceEndProgram()
    {
        string dune = Open(Dune("f3a9c1"));
        SignIn();
        Until(() => Field("FileNames").text.Length > 0);
        Application.Quit();
        Assert.True(Find("ClosingAlert").activeSelf);
        // Application.Quit sets Player.quit only if every wantsToQuit handler returns true, so the
        // alert with no quit shows the program vetoed it.
        Assert.False(Player.quit);

        File.WriteAllText(Copy, "last text");
        File.SetLastWriteTime(Copy, DateTime.Now.AddMinutes(1));
        // The server out of reach for the first upload: the program sends again and quits after.
        string server = Environment.GetEnvironmentVariable("WEB_REQUEST_SERVER");
        // Port 1 refuses connections, so the upload sent by EndProgram fails as a network error
        // for these 8 frames.
        Environment.SetEnvironmentVariable("WEB_REQUEST_SERVER", "http://127.0.0.1:1");
        Files.EndProgram();
        Frames(8);
        Environment.SetEnvironmentVariable("WEB_REQUEST_SERVER", server);
        Assert.False(Player.quit);
        // After the server is restored, the program must send again and only then quit.
        Until(() => Player.quit);
        Assert.Equal("last text", File.ReadAllText(Path.Combine(Server.Storage, "42", "rapport.txt")));
        Assert.False(File.Exists(dune));

        Player.Reset();
        dune = Open(Dune("f3a9c1"));
        Until(() => Field("FileNames").text.Length > 0);
        Files.ForceEndProgram();
        Assert.True(Player.quit);
        // ForceEndProgram quits at once, without waiting on uploads, and leaves the .dune file in
        // place.
        Assert.True(File.Exists(dune));
    }
}
