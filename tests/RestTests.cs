/*
 * Runs the Rest request helpers against the harness's server and checks the RestUtilities parsers
 * and id-list helpers on fixed strings. Each request test signs in for a token, then gives Run the
 * enumerator from Get, Post, Put, Delete or DownloadAndSave. Each call takes a success callback
 * and an error callback, and one of them is Assert.Fail, so taking the wrong branch fails the
 * test.
 */
using System.Collections.Generic;
using System.IO;
using NorvaDor.API;
using Xunit;

public class RestTests : Harness
{
    const string Mail = "jean.dupont@example.com";

    /// <summary>
    /// Builds a new dictionary on every call, so keys added for one request do not carry into the
    /// next.
    /// </summary>
    static Dictionary<string, object> Fields() => new Dictionary<string, object> { { "database", "demo" }, { "user_email", Mail } };

    /// <summary>Signs in through Rest.Post and gives the new token.</summary>
    static string SignIn()
    {
        Dictionary<string, object> fields = Fields();
        fields.Add("password", "secret");
        string token = null;
        // Signs in with an empty token because none exists yet, then reads user_api_token from the
        // reply's datas.
        Run(Rest.Post("user/authentification", json => token = RestUtilities.GetObjectFromDatas<Dictionary<string, string>>(json)["user_api_token"], Assert.Fail, fields, ""));
        return token;
    }

    [Fact]
    public void GetIsSignedWithTheTokenAndAWrongOneIsRefused()
    {
        string token = SignIn(), answer = null, error = null;
        Run(Rest.Get("user/me", json => answer = json, Assert.Fail, Fields(), token));
        Assert.Equal("dupont", RestUtilities.GetObjectFromDatas<Dictionary<string, string>>(answer)["nom"]);
        // The callbacks are swapped here: a token with an extra character must be refused, so a
        // success fails the test and the error reply must carry code 401.
        Run(Rest.Get("user/me", Assert.Fail, json => error = json, Fields(), token + "0"));
        Assert.Equal("401", RestUtilities.GetError(error).code);
    }

    [Fact]
    public void PostUploadsTheFileUnderItsNameAndType()
    {
        string token = SignIn(), path = Path.Combine(Work, "note.txt");
        File.WriteAllText(path, "new text");
        Dictionary<string, object> fields = Fields();
        fields.Add("fichier", path);
        fields.Add("simulate_PUT", "1");
        bool sent = false;
        // The list marks fichier as a path to send as a file. The server stores it as rapport.txt
        // in folder 42 whatever its local name, and prints its name, type and size: 8 bytes for
        // "new text".
        Run(Rest.Post("file/dunefs/42", json => sent = true, Assert.Fail, fields, token, new List<string> { "fichier" }));
        Assert.True(sent);
        Assert.Equal("new text", File.ReadAllText(Path.Combine(Server.Storage, "42", "rapport.txt")));
        Assert.Contains("(note.txt, text/plain, 8 bytes)", Printed);

        fields = Fields();
        fields.Add("fichier", Path.Combine(Work, "missing.txt"));
        string error = null;
        var post = Rest.Post("file/dunefs/42", Assert.Fail, json => error = json, fields, token, new List<string> { "fichier" });
        // A missing file ends the enumerator on its first step and reports the IOException through
        // the error callback, so Run is never called.
        Assert.False(post.MoveNext());
        Assert.Equal("Error IOException", error);
    }

    [Fact]
    public void PutSendsSignedFieldsAndDeleteReachesTheErrorFunction()
    {
        string token = SignIn(), error = null;
        Dictionary<string, object> fields = Fields();
        fields.Add("editing_user_id", "7");
        fields.Add("editing_date", "2026-01-02 03:04:05");
        Run(Rest.Put("file/", "42", json => { }, Assert.Fail, fields, token));
        Assert.Contains(Server.Locks, entry => entry.id == "42" && entry.fields["editing_date"] == "2026-01-02 03:04:05");
        // With a file key the body is multipart, and the file's path is left out of the signature.
        string path = Path.Combine(Work, "lock.txt");
        File.WriteAllText(path, "text");
        fields = Fields();
        fields.Add("fichier", path);
        bool locked = false;
        Run(Rest.Put("file/", "42", json => locked = true, Assert.Fail, fields, token, new List<string> { "fichier" }));
        Assert.True(locked);
        // Delete on this id answers with a 404 error, so the test passes only through the error
        // callback.
        Run(Rest.Delete("file", "42", Assert.Fail, json => error = json, Fields(), token));
        Assert.Equal("404", RestUtilities.GetError(error).code);
    }

    [Fact]
    public void DownloadAndSaveNumbersTakenPaths()
    {
        string path = Path.Combine(Work, "version.txt");
        // Three downloads go to one path: the first takes the name, the later ones add (1) and (2)
        // before the extension, and each copy holds 1.0.
        for (int i = 0; i < 3; i++) Run(Rest.DownloadAndSave("environments/files/DuneFS.txt", path, json => { }, Assert.Fail));
        foreach (string name in new[] { "version.txt", "version(1).txt", "version(2).txt" })
            Assert.Equal("1.0", File.ReadAllText(Path.Combine(Work, name)));
    }

    [Fact]
    public void RestUtilitiesReadRepliesIdsAndEntries()
    {
        Assert.Equal(new List<int> { 1, 2 }, RestUtilities.GetObjectsFromDatas<int>("{\"datas\":[1,2]}"));
        // The index picks one element of datas: index 1 of [1,2] is 2, and index 1 of a one-item
        // array gives null.
        Assert.Equal(2, RestUtilities.GetObjectFromDatas<int>("{\"datas\":[1,2]}", 1));
        Assert.Null(RestUtilities.GetObjectFromDatas<string>("{\"datas\":[\"a\"]}", 1));
        Assert.Equal("no", RestUtilities.GetError("{\"error\":{\"code\":\"404\",\"message\":\"no\"}}").message);
        Assert.Null(RestUtilities.GetError("{\"datas\":[]}"));

        // Ids match whole entries, so 1 is not found inside 12.
        Assert.False(RestUtilities.ExistsInIds("12,13", "1"));
        Assert.True(RestUtilities.ExistsInIds("12,13", "13"));
        // Only the first 1 is removed, so 1,2,1 becomes 2,1.
        Assert.Equal("2,1", RestUtilities.RemoveFromListOfIds("1,2,1", "1"));
        // Merging drops the repeated 2 and the empty entry between commas and keeps first-seen
        // order.
        Assert.Equal("1,2,3", RestUtilities.ConcatListOfIds(new List<string> { "1,2", "2,,3" }));
        Assert.Equal(new[] { 1, 2, 3 }, RestUtilities.ConcatListOfIdsToInt(new List<string> { "1,2", "2,,3" }));
        Assert.Equal(new[] { 4, 5 }, RestUtilities.FromStringArrayInt("4,,5"));
        Assert.Equal("[\"a\",\"b\"]", RestUtilities.FromStringArrayToJson(new[] { "a", "b" }));
        Assert.Equal("[]", RestUtilities.FromStringArrayToJson(new string[0]));

        string json = RestUtilities.AddEntryInJson(RestUtilities.AddEntryInJson("", "k", "v"), "l", "w");
        Assert.Equal("{\"k\":\"v\",\"l\":\"w\"}", json);
        Assert.Equal("{\"l\":\"w\"}", RestUtilities.RemoveEntryInJson(json, "k"));
    }
}
