/*
 * Keeps the saved accounts across restarts as a JSON list under the "Accounts" property, read and
 * written through UserPrefs. SaveCredentials flattens each LoginCredentials into its district id,
 * login type, user fields and school. LoadCredentials rebuilds them against the current district
 * list, which must be passed in because only ids are stored.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Telranix.Grades;
using Xamarin.Forms;

namespace ParentConnectionMobile
{
    /// <summary>
    /// Saves the accounts in the app's stored properties, so they outlive a restart.
    /// </summary>
    public static class AccountUtilities
    {
        const string Key = "Accounts";

        class SavedAccount
        {
            public string DistrictId;
            public LoginTypes LoginType;
            public string Username;
            public string Password;
            public string SchoolId;
            public string SchoolName;
        }

        /// <summary>
        /// Accounts whose district or login URL is no longer in the district list are left out.
        /// </summary>
        public static LoginCredentialsCollection LoadCredentials(Districts districts)
        {
            var credentialsCollection = new LoginCredentialsCollection() { Districts = districts };
            // With nothing saved yet, the "[]" default yields an empty list and so an empty
            // collection.
            var saved = JsonConvert.DeserializeObject<List<SavedAccount>>(UserPrefs.GetValue(Key) ?? "[]");
            foreach (SavedAccount account in saved)
            {
                District district = districts.Find(d => d.Id == account.DistrictId);
                // A district that is found but has no URL of the saved login type also gives null
                // here, so that account is skipped.
                DistrictUrl districtUrl = district?.Urls.Find(u => u.LoginType == account.LoginType);
                if (districtUrl != null)
                {
                    credentialsCollection.Add(new LoginCredentials(district, districtUrl, account.Username, account.Password, account.SchoolId, account.SchoolName));
                }
            }
            return credentialsCollection;
        }

        public static void SaveCredentials(LoginCredentialsCollection credentialsCollection)
        {
            var saved = new List<SavedAccount>();
            foreach (LoginCredentials c in credentialsCollection)
            {
                saved.Add(new SavedAccount() { DistrictId = c.District.Id, LoginType = c.DistrictUrl.LoginType, Username = c.Username, Password = c.Password, SchoolId = c.SchoolId, SchoolName = c.SchoolName });
            }
            // The whole list is rewritten each time, so accounts no longer in the collection are
            // dropped from the store.
            UserPrefs.SetValue(Key, JsonConvert.SerializeObject(saved));
        }
    }

    /// <summary>
    /// String preferences kept in the app's stored properties (the platform's store).
    /// </summary>
    public static class UserPrefs
    {
        public static string GetValue(string key)
        {
            object value;
            // A stored value that is not a string reads as null, the same as a missing key.
            return Application.Current.Properties.TryGetValue(key, out value) ? value as string : null;
        }

        public static void SetValue(string key, string value)
        {
            Application.Current.Properties[key] = value;
            // Starts writing the properties to the platform store without waiting for it; the
            // in-memory value is readable at once.
            Application.Current.SavePropertiesAsync();
        }
    }
}
