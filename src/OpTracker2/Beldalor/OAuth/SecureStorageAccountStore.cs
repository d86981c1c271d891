/*
 * Keeps the accounts of one service as a single newline-joined secure-storage entry: lookups split
 * it back into accounts, a save rewrites the whole entry with that account first, and DeleteAll
 * drops the entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OpTracker2.Services;
using Xamarin.Essentials;

namespace Beldalor.OAuth
{
    /// <summary>
    /// Keeps the signed-in accounts of a service in the platform's secure storage, one serialised
    /// account a line under the service's name.
    /// </summary>
    public static class SecureStorageAccountStore
    {
        public static async Task<IEnumerable<Account>> FindAccountsForServiceAsync(string service)
        {
            string stored = await SecureStorage.GetAsync(service).ConfigureAwait(false);
            // A missing or empty entry gives an empty list rather than one account read from an
            // empty line.
            return string.IsNullOrEmpty(stored) ? new List<Account>() : stored.Split('\n').Select(Account.Deserialize).ToList();
        }

        public static async Task SaveAsync(Account account, string service)
        {
            // A stored account with the same Username is dropped first, so a save replaces it
            // instead of adding a second copy.
            var accounts = (await FindAccountsForServiceAsync(service).ConfigureAwait(false)).Where(a => a.Username != account.Username).ToList();
            accounts.Insert(0, account);
            await SecureStorage.SetAsync(service, string.Join("\n", accounts.Select(a => a.Serialize()))).ConfigureAwait(false);
        }

        public static void DeleteAll(string service)
        {
            SecureStorage.Remove(service);
        }
    }
}
