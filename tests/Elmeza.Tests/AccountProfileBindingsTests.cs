/*
 * Checks that the bindings store keeps at most one binding for each group and account pair in
 * account-profiles.v1.json, replaces it when the pair is remembered again, and refuses a binding
 * whose last value is Guid.Empty.
 */
using System.Text.Json;
using Elmeza.Launcher;

namespace Elmeza.Tests;

public class AccountProfileBindingsTests
{
    [Fact]
    public void BindingsAreRememberedOncePerGroupAndAccount()
    {
        using TemporaryFolder folder = new();
        Guid group = Guid.NewGuid(), account = Guid.NewGuid();
        AccountProfileBinding first = new(group, account, Guid.NewGuid());
        // Each step uses a new store over the same folder, so a later Find can only succeed if
        // TryRemember wrote the binding to the file.
        Assert.True(new AccountProfileBindingsStore(folder.Path).TryRemember(first));
        Assert.Equal(first, new AccountProfileBindingsStore(folder.Path).Find(group, account));

        // Only InvitationId changes, so group and account still match and the store replaces the
        // entry; the file array holding one element shows it was not appended.
        AccountProfileBinding second = first with { InvitationId = Guid.NewGuid() };
        Assert.True(new AccountProfileBindingsStore(folder.Path).TryRemember(second));
        Assert.Equal(second, new AccountProfileBindingsStore(folder.Path).Find(group, account));
        using (JsonDocument file = JsonDocument.Parse(File.ReadAllText(folder.Combine("account-profiles.v1.json"))))
            Assert.Equal(1, file.RootElement.GetArrayLength());

        AccountProfileBindingsStore store = new(folder.Path);
        Guid other = Guid.NewGuid();
        // The empty last value makes TryRemember return false, and Find for that group then gives
        // null, so nothing was stored.
        Assert.False(store.TryRemember(new AccountProfileBinding(other, account, Guid.Empty)));
        Assert.Null(store.Find(other, account));
    }
}
