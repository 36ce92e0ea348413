/*
 * Calls LogInWindowViewModel.EnhancedEnabledCheck against the platform using its static key and
 * base URL. The check gives true for the account's key and false for a refused key or an
 * unreachable address. The second test saves both statics and restores them in finally, because
 * every platform test in the collection reads them.
 */
using MelroNor;
using Xunit;

namespace MelroNor.Tests
{
    /// <summary>
    /// The login job's check that runs without WPF: the enhanced-imagery check against the
    /// platform.
    /// </summary>
    [Collection("Platform")]
    public class LoginTests
    {
        [Fact]
        public async Task EnhancedCheckPassesForTheEnhancedAccountsKey()
        {
            Assert.True(await LogInWindowViewModel.EnhancedEnabledCheck());
        }

        [Fact]
        public async Task EnhancedCheckFailsOnARefusedKeyOrAnUnreachablePlatform()
        {
            string key = LogInWindowViewModel.ApiStreamToken;
            string baseUrl = LogInWindowViewModel.BaseURL;
            try
            {
                // The platform refuses this key; the check must return false rather than throw.
                LogInWindowViewModel.ApiStreamToken = "dk-not-a-key";
                Assert.False(await LogInWindowViewModel.EnhancedEnabledCheck());

                // The key is put back first, so only the unreachable address can cause the next
                // false.
                LogInWindowViewModel.ApiStreamToken = key;
                // A connection to port 1 on loopback is expected to fail, and the check must turn
                // that failure into false.
                LogInWindowViewModel.BaseURL = "http://127.0.0.1:1";
                Assert.False(await LogInWindowViewModel.EnhancedEnabledCheck());
            }
            finally
            {
                LogInWindowViewModel.ApiStreamToken = key;
                LogInWindowViewModel.BaseURL = baseUrl;
            }
        }
    }
}
