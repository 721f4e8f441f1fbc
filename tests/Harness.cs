using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One REST server stand-in on a free loopback port for the whole run, requests pointed at it, saved
/// preferences and console output kept apart from the user's; each test starts on an empty player.
/// </summary>
public abstract class Harness
{
    protected static readonly ApiServer Server;
    static readonly StringWriter output = new StringWriter();
    static readonly TextWriter console = TextWriter.Synchronized(output);
    protected static readonly string Work = Directory.CreateTempSubdirectory("client-tests").FullName;

    static Harness()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Work, "config")).FullName);
        Console.SetOut(console);
        Server = ApiServer.Create(new[] { "--urls", "http://127.0.0.1:0", "--storage", Path.Combine(Work, "storage") });
        Server.App.StartAsync().Wait();
        Environment.SetEnvironmentVariable("WEB_REQUEST_SERVER", Server.App.Urls.First());
    }

    protected Harness()
    {
        Player.Reset();
        Thread.Sleep(100); // for what an earlier test left in flight to land
        PlayerPrefs.DeleteAll();
        Server.Data.version = "1.0";
        Server.Locks.Clear();
        lock (console) output.GetStringBuilder().Clear();
    }

    /// <summary>What the program and the server printed since the test began.</summary>
    protected static string Printed
    {
        get { lock (console) return output.ToString(); }
    }

    /// <summary>Steps frames of deltaTime until done holds, for at most 10 s of real time.</summary>
    protected static void Until(Func<bool> done, float deltaTime = 0.25f)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed.TotalSeconds < 10, "timed out");
            Player.Frame(deltaTime);
            Thread.Sleep(2);
        }
    }

    protected static void Frames(int count, float deltaTime = 0.25f)
    {
        for (int i = 0; i < count; i++) Player.Frame(deltaTime);
    }

    /// <summary>Runs a coroutine on a bare behaviour until it ends.</summary>
    protected static void Run(IEnumerator routine)
    {
        bool done = false;
        new GameObject("Host").AddComponent<MonoBehaviour>().StartCoroutine(Then(routine, () => done = true));
        Until(() => done);
    }

    static IEnumerator Then(IEnumerator routine, Action after)
    {
        yield return routine;
        after();
    }
}
