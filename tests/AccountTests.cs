/*
 * Runs AccountClient's sign-in against an AccountService on a free port and checks the token by
 * verifying it with the key the service signs with. xUnit builds a new instance for each test, so
 * the constructor points XDG_DATA_HOME at a fresh temporary folder, and Dispose puts the old value
 * back and deletes the folder with the account.json written there. SavedAccount reads that file to
 * compare the kept id with the one in the token.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using Xunit;

public class AccountTests : IDisposable
{
    const string Key = "account-tests-key";
    // The engine keeps Application.persistentDataPath under XDG_DATA_HOME: each test gets its own, so the user's account file is left alone.
    readonly string data = Directory.CreateTempSubdirectory().FullName, home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public AccountTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Host.Reset();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Directory.Delete(data, true);
    }

    class Runner : MonoBehaviour { }

    [Serializable] class Saved { public string accountId; }

    /// <summary>Runs AccountClient.SignIn as the game does, in a coroutine, against the service on the port; gives the token.</summary>
    static string SignIn(int port)
    {
        var client = new AccountClient($"http://127.0.0.1:{port}/");
        bool done = false;
        // The coroutine needs a MonoBehaviour to run on; Then sets done only after SignIn's
        // enumerator has finished, and RunUntil keeps running frames until then, giving false at
        // its limit of 30.
        new GameObject("runner").AddComponent<Runner>().StartCoroutine(Then(client.SignIn(), () => done = true));
        Assert.True(Host.RunUntil(() => done, 30));
        return client.Token;
    }

    static IEnumerator Then(IEnumerator work, Action done) { yield return work; done(); }

    /// <summary>
    /// An empty token, or one not signed with Key, gives an empty account, so the NotEqual checks
    /// catch a failed sign-in.
    /// </summary>
    static string Account(string token) => Jwt.TryVerify(token, Key, out string account) ? account : "";

    static string SavedAccount() =>
        JsonUtility.FromJson<Saved>(File.ReadAllText(Path.Combine(Application.persistentDataPath, "account.json"))).accountId;

    [Fact]
    public void SignInGivesTokenOfSavedAccount()
    {
        int port = PlayTests.FreePort();
        using var service = AccountService.Listen(port, Key);
        string account = Account(SignIn(port));
        Assert.NotEqual("", account);
        Assert.Equal(SavedAccount(), account);
    }

    [Fact]
    public void SecondClientOnSameProfileSignsInToSameAccount()
    {
        int port = PlayTests.FreePort();
        using var service = AccountService.Listen(port, Key);
        string first = Account(SignIn(port));
        Assert.NotEqual("", first);
        Assert.Equal(first, Account(SignIn(port)));
    }

    [Fact]
    public void ForgottenSecretLeadsToNewGuest()
    {
        int port = PlayTests.FreePort();
        string first;
        using (AccountService.Listen(port, Key)) first = Account(SignIn(port));
        using var restarted = AccountService.Listen(port, Key); // Accounts are in memory: the restart forgets them
        string second = Account(SignIn(port));
        Assert.NotEqual(first, second);
        // The client saves the new guest in place of the old one, so account.json now holds the
        // second id.
        Assert.Equal(SavedAccount(), second);
    }

    [Fact]
    public void UnreachableServiceLeavesTokenEmpty() => Assert.Equal("", SignIn(PlayTests.FreePort()));
}
