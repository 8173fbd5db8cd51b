/*
 * Checks that CloudAccount.SameOrigin accepts only the sign-in URL on its exact host with no user
 * info.
 */
namespace BeltaNex.Scanner;

public class CloudAccountTests
{
    [Theory]
    [InlineData("https://app.beltanex.xyz/auth/login", true)]
    [InlineData("https://app.reports.example/auth/login", false)]
    [InlineData("https://user@app.beltanex.xyz/auth/login", false)]
    public void SameOriginAcceptsOnlyTheSignInHost(string url, bool same) => Assert.Equal(same, CloudAccount.SameOrigin(url));
}
