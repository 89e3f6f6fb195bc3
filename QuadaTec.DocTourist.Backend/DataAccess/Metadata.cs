/*
 * Stores account details as a text file of KEY:value lines and loads them back into User objects.
 * SaveMetadata always writes nine lines in a fixed order, and AuthinticateOffline relies on that
 * order by reading the fourth line as the password. The password and secret answer are never
 * loaded into memory. So saving falls back to the values already in the file when the in-memory
 * ones are empty, and the checks read the file directly. MetadataFile must be set before any
 * method runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using QuadaTec.DocTourist.Backend.CommonCode;

namespace QuadaTec.DocTourist.Backend.DataAccess
{
    public class Metadata
    {
        public User OnlineUser { get; set; }
        public User OfflineUser { get; set; }
        public Platform Platform { get; set; } = Platform.NONE;
        public bool LoggedIn { get; set; }
        public string MetadataFile { get; set; }

        public async Task SaveMetadata()
        {
            await Task.Run(() =>
            {
                string offlinePass = OfflineUser?.Password;
                string secAns = OfflineUser?.SecretAnswer;
                // After LoadMetadata, the offline user has no password or answer in memory;
                // reading them from the existing file stops a later save from blanking them.
                if (string.IsNullOrEmpty(offlinePass) || string.IsNullOrEmpty(secAns))
                {
                    if (File.Exists(MetadataFile))
                    {
                        var metadata = ReadSavedPairs();
                        offlinePass = string.IsNullOrEmpty(offlinePass) && metadata.ContainsKey("OFF_PASS") ? metadata["OFF_PASS"] : offlinePass;
                        secAns = string.IsNullOrEmpty(secAns) && metadata.ContainsKey("OFF_ANS") ? metadata["OFF_ANS"] : secAns;
                    }
                }
                // Lines are joined with \n and have no trailing newline, so LoadMetadata's split
                // never yields an empty line. Null parts are written as empty values.
                var mtString = $"ON_USE:{OnlineUser?.Token}\nOFF_ID:{OfflineUser?.ID}\nOFF_USE:{OfflineUser?.Username}\nOFF_PASS:{offlinePass}\n" +
                    $"OFF_QUES:{OfflineUser?.SecurityQuestion}\nOFF_ANS:{secAns}\nOFF_DIS:{OfflineUser?.DisplayName}\nPLTFRM:{Platform}\nLOGDIN:{LoggedIn}";
                File.WriteAllText(MetadataFile, mtString, Encoding.UTF8);
            });
        }

        public async Task<bool> AuthinticateOffline(string offlinePass)
        {
            return await Task.Run(() =>
            {
                // Index 3 is the OFF_PASS line; Split with a count of 2 keeps any colons inside
                // the password.
                return offlinePass == File.ReadAllLines(MetadataFile, Encoding.UTF8)[3].Split(':', 2)[1];
            });
        }

        public async Task<bool> CheckOfflineSecretAnswer(string secAns)
        {
            // An empty stored answer never matches, so an account without a saved answer cannot
            // pass this check.
            return await Task.Run(() => ReadSavedPairs().TryGetValue("OFF_ANS", out var answer) && !string.IsNullOrEmpty(answer) && secAns == answer);
        }

        private Dictionary<string, string> ReadSavedPairs()
        {
            // Throws if a line has no colon or if a key appears twice.
            return File.ReadAllLines(MetadataFile, Encoding.UTF8).ToDictionary(m => m.Split(':', 2)[0], m => m.Split(':', 2)[1]);
        }

        public async Task LoadMetadata()
        {
            await Task.Run(() =>
            {
                if (!File.Exists(MetadataFile))
                {
                    return;
                }
                var metadataLoaded = File.ReadAllText(MetadataFile, Encoding.UTF8);
                if (metadataLoaded.Length > 0)
                {
                    var metaValuePairs = new Dictionary<string, string>();
                    foreach (var metaData in metadataLoaded.Split('\n'))
                    {
                        metaValuePairs.Add(metaData.Split(':', 2)[0], metaData.Split(':', 2)[1]);
                    }

                    // Files written before the question, answer or display-name fields existed get
                    // null values, so the lookups below do not throw.
                    if (!metaValuePairs.ContainsKey("OFF_QUES"))
                    {
                        metaValuePairs.Add("OFF_QUES", null);
                        metaValuePairs.Add("OFF_ANS", null);
                    }
                    if (!metaValuePairs.ContainsKey("OFF_DIS"))
                    {
                        metaValuePairs.Add("OFF_DIS", null);
                    }

                    if (!string.IsNullOrEmpty(metaValuePairs["ON_USE"]))
                    {
                        OnlineUser = new User
                        {
                            Token = metaValuePairs["ON_USE"]
                        };
                    }
                    // An offline user is created only when an ID is stored, and its password and
                    // answer stay unset.
                    if (!string.IsNullOrEmpty(metaValuePairs["OFF_ID"]))
                    {
                        OfflineUser = new User
                        {
                            ID = int.Parse(metaValuePairs["OFF_ID"]),
                            Username = metaValuePairs["OFF_USE"],
                            SecurityQuestion = metaValuePairs["OFF_QUES"],
                            DisplayName = metaValuePairs["OFF_DIS"]
                        };
                    }
                    // Platform is stored by enum name and LoggedIn as True or False, which is the
                    // text these Parse calls expect.
                    Platform = (Platform)Enum.Parse(Platform.GetType(), metaValuePairs["PLTFRM"]);
                    LoggedIn = bool.Parse(metaValuePairs["LOGDIN"]);
                }
            });
        }

        public string GetAll()
        {
            return File.ReadAllText(MetadataFile, Encoding.UTF8);
        }
    }
}
