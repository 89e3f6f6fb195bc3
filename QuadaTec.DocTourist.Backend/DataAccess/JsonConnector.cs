/*
 * Implements the data bridge against a local JSON data file and a separate metadata file, using
 * the shared Engine.Worker state. Each mutating method first changes the in-memory OfflineData or
 * Metadata and then saves the whole document. If saving fails, it undoes the in-memory change and
 * rethrows, so memory and disk stay in step. Engine.Initialize must have set the file paths, and
 * LoadData must have filled worker.Data, before any drop or case method runs. Account operations
 * go through Metadata, which writes its own file and checks passwords against it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using QuadaTec.DocTourist.Backend.CommonCode;

namespace QuadaTec.DocTourist.Backend.DataAccess
{
    public class JsonConnector : IDataBridge
    {
        /// <summary>
        /// New data files are stamped with this version, and UpdateDataModel migrates any data
        /// below it.
        /// </summary>
        public static int DATA_VERSION { get; private set; } = 2;
        private readonly Engine worker = Engine.Worker;

        /// <summary>
        /// A null confPass skips the confirmation check; otherwise it must equal the user's
        /// password. The user replaces any existing offline user, and metadata is written at once.
        /// </summary>
        public async Task AddUser(User user, string confPass)
        {
            await Task.Run(async () =>
            {
                if (confPass != null && confPass != user.Password)
                {
                    throw new Exception("Password and confirm password don't match");
                }
                worker.Metadata.OfflineUser = user;
                await worker.Metadata.SaveMetadata();
            });
        }

        public async Task AddDrop(DropUnit theDrop)
        {
            await Task.Run(async () =>
            {
                try
                {
                    // New drops go to the front, so index 0 is the most recent; the catch removes
                    // the drop again if saving fails.
                    worker.Data.Drops.Insert(0, theDrop);
                    await SaveData();
                }
                catch(Exception ex)
                {
                    if (worker.Data.Drops.Contains(theDrop))
                    {
                        worker.Data.Drops.Remove(theDrop);
                    }
                    throw ex;
                }
            });
        }

        public async Task AddCase(int dropIndx, CaseReport theCase)
        {
            await Task.Run(async () =>
            {
               try
                {
                    // The new ID is the current maximum plus one, or 1 for an empty list because
                    // DefaultIfEmpty yields 0; with IDs 2 and 5 the new case gets 6. EditCase and
                    // DeleteCase look cases up by this ID.
                    theCase.ID = worker.Data.Drops[dropIndx].Cases.Select(c => c.ID).DefaultIfEmpty().Max() + 1;
                    worker.Data.Drops[dropIndx].Cases.Insert(0, theCase);
                    await SaveData();
               }
                catch(Exception ex)
                {
                    if (worker.Data.Drops[dropIndx].Cases.Contains(theCase))
                    {
                        worker.Data.Drops[dropIndx].Cases.Remove(theCase);
                    }
                    throw ex;
                }
            });
        }

        public async Task AddDropFinancial(int dropIndx, string details, int value, FinancialTypes type)
        {
            await Task.Run(async () =>
            {
                var drop = worker.Data.Drops[dropIndx];
                try
                {
                    // The key joins a fixed prefix, the caller's text and a timestamp to the
                    // second. It is assigned before the switch so the catch removes exactly this
                    // key. Two entries with the same text in the same second produce the same key,
                    // and ToDictionary then throws.
                    details = $"offlineKey\n{details}\n{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}".Trim();
                    // For any type not listed here, the drop is left unchanged but the data is
                    // still saved.
                    switch (type)
                    {
                        case FinancialTypes.BREAK_DAYS:
                            // Builds a new dictionary with the new entry first and the old entries
                            // after it, then assigns it to the property instead of changing the
                            // existing dictionary.
                            drop.BreakDays = new Dictionary<string, double> { { details, value } }
                            .Concat(drop.BreakDays).ToDictionary(k => k.Key, v => v.Value);
                            break;
                        case FinancialTypes.CUT_OFFS:
                            drop.CutOffs = new Dictionary<string, double> { { details, value } }
                            .Concat(drop.CutOffs).ToDictionary(k => k.Key, v => v.Value);
                            break;
                        case FinancialTypes.OTHER_PAYMENTS:
                            drop.OtherPayments = new Dictionary<string, double> { { details, value } }
                            .Concat(drop.OtherPayments).ToDictionary(k => k.Key, v => v.Value);
                            break;
                        case FinancialTypes.PAID:
                            drop.Paid = new Dictionary<string, double> { { details, value } }
                            .Concat(drop.Paid).ToDictionary(k => k.Key, v => v.Value);
                            break;
                    }
                    await SaveData();
                }
                catch(Exception ex)
                {
                    switch (type)
                    {
                        case FinancialTypes.BREAK_DAYS:
                            drop.BreakDays.Remove(details);
                            break;
                        case FinancialTypes.CUT_OFFS:
                            drop.CutOffs.Remove(details);
                            break;
                        case FinancialTypes.OTHER_PAYMENTS:
                            drop.OtherPayments.Remove(details);
                            break;
                        case FinancialTypes.PAID:
                            drop.Paid.Remove(details);
                            break;
                    }
                    throw ex;
                }
            });
        }

        public async Task DeleteDrop(int dropIndx)
        {
            await Task.Run(async () =>
            {
                // The drop reference is captured first so the catch can put it back at its
                // original index.
                var theDrop = worker.Data.Drops[dropIndx];
                try
                {
                    worker.Data.Drops.Remove(theDrop);
                    await SaveData();
                }
                catch(Exception ex)
                {
                    if (!worker.Data.Drops.Contains(theDrop))
                    {
                        worker.Data.Drops.Insert(dropIndx, theDrop);
                    }
                    throw ex;
                }
            });
        }

        public async Task DeleteCase(int dropIndx, int caseID)
        {
            await Task.Run(async () =>
            {
                var drop = worker.Data.Drops[dropIndx];
                var theCase = drop.Cases.Find(c => c.ID == caseID);
                // The index is taken before removal so that a failed save puts the case back in
                // the same position.
                var caseIndex = drop.Cases.IndexOf(theCase);
                try
                {
                    drop.Cases.Remove(theCase);
                    await SaveData();
                }
                catch (Exception ex)
                {
                    if (!drop.Cases.Contains(theCase))
                    {
                        drop.Cases.Insert(caseIndex, theCase);
                    }
                    throw ex;
                }
            });
        }

        public async Task DeleteDropFinancial(int dropIndx, string key)
        {
            await Task.Run(async () =>
            {
                var drop = worker.Data.Drops[dropIndx];
                // Keys are searched in BreakDays, Paid, CutOffs, then OtherPayments, and only the
                // first match is removed. An unknown key changes nothing, but the file is still
                // rewritten.
                if (drop.BreakDays.ContainsKey(key))
                {
                    drop.BreakDays.Remove(key);
                }
                else if (drop.Paid.ContainsKey(key))
                {
                    drop.Paid.Remove(key);
                }
                else if (drop.CutOffs.ContainsKey(key))
                {
                    drop.CutOffs.Remove(key);
                }
                else if (drop.OtherPayments.ContainsKey(key))
                {
                    drop.OtherPayments.Remove(key);
                }
                await SaveData();
            });
        }

        public async Task LoadData(string token = null)
        {
            await Task.Run(() =>
            {
                // A missing data file is created with an empty document stamped with DATA_VERSION,
                // so the read below always finds a file.
                if (!File.Exists(worker.DataFile))
                {
                    File.WriteAllText(worker.DataFile, JsonConvert.SerializeObject(new OfflineData { ModelVersion = DATA_VERSION }));
                }
                // Replaces worker.Data entirely; every index-based method afterwards refers to
                // positions in this list.
                worker.Data = JsonConvert.DeserializeObject<OfflineData>(File.ReadAllText(worker.DataFile));
            });
        }

        public async Task ClearData(string password)
        {
            await Task.Run(async () =>
            {
                // Clearing requires the stored offline password. The replacement document has no
                // drops and a ModelVersion of 0.
                if (!await worker.Metadata.AuthinticateOffline(password))
                {
                    throw new Exception("Not authorized");
                }
                worker.Data = new OfflineData();
                await SaveData();
            });
        }

        public async Task ImportData(string fileLnk)
        {
            await Task.Run(async () =>
            {
                // The imported document replaces the current data entirely and is then written to
                // the data file.
                worker.Data = JsonConvert.DeserializeObject<OfflineData>(File.ReadAllText(fileLnk));
                await SaveData();
            });
        }

        public async Task ChangePassword(string oldPass, string newPass, string confPass)
        {
            await Task.Run(async () =>
            {
                if (!await worker.Metadata.AuthinticateOffline(oldPass))
                {
                    throw new Exception("Not authorized");
                }
                // Validation runs before anything changes, so a rejected new password leaves the
                // metadata untouched.
                CheckNewPassword(newPass, confPass);
                try
                {
                    worker.Metadata.OfflineUser.Password = newPass;
                    await worker.Metadata.SaveMetadata();
                }
                catch (Exception ex)
                {
                    // The old password was just verified against the file, so restoring it puts
                    // memory back in line with disk.
                    worker.Metadata.OfflineUser.Password = oldPass;
                    throw ex;
                }
            });
        }

        private async Task SaveData()
        {
            // Saving is a backup to the live data file path; both serialize the whole of
            // worker.Data.
            await BackupData(worker.DataFile);
        }

        public async Task BackupData(string filePath)
        {
            // Writes the complete current data as UTF-8 JSON, overwriting whatever is at filePath.
            await Task.Run(() => File.WriteAllText(filePath, JsonConvert.SerializeObject(worker.Data), Encoding.UTF8));
        }

        public async Task EditCase(int dropIndx, int caseID, string diagnosis, string management, int payment, float percent, DateTime visitDate)
        {
            await Task.Run(async () =>
            {
                var theCase = worker.Data.Drops[dropIndx].Cases.Find(c => c.ID == caseID);
                // Takes a JSON snapshot of the case before editing. If saving fails,
                // PopulateObject copies these values back onto the same object, so references held
                // elsewhere stay valid.
                var oldCase = JsonConvert.SerializeObject(theCase);
                try
                {
                    theCase.Diagnosis = diagnosis;
                    theCase.Management = management;
                    theCase.Payment = payment;
                    theCase.Percent = percent;
                    theCase.VisitDate = visitDate;

                    await SaveData();
                }
                catch(Exception ex)
                {
                    JsonConvert.PopulateObject(oldCase, theCase);
                    throw ex;
                }
            });
        }

        public async Task FinishDrop(int indx, DateTime endDate)
        {
            await Task.Run(async () => 
            {
                // Only EndDate needs saving ahead of time; the rollback sets Active back to true.
                var oldEndDate = worker.Data.Drops[indx].EndDate;
                try
                {
                    worker.Data.Drops[indx].Active = false;
                    worker.Data.Drops[indx].EndDate = endDate;
                    await SaveData();
                } catch (Exception ex)
                {
                    worker.Data.Drops[indx].Active = true;
                    worker.Data.Drops[indx].EndDate = oldEndDate;
                    throw ex;
                }
            });
        }
        public async Task ReactivateDrop(int indx)
        {
            await Task.Run(async () =>
            {
                try
                {
                    worker.Data.Drops[indx].Active = true;
                    await SaveData();
                } catch (Exception ex)
                {
                    // The rollback sets Active back to false, which is the state FinishDrop leaves
                    // a drop in.
                    worker.Data.Drops[indx].Active = false;
                    throw ex;
                }
            });
        }

        public static async Task<bool> CheckBackupValidity(string filePath)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // Any read or parse exception, or a document that deserializes to null, marks
                    // the file as invalid.
                    return JsonConvert.DeserializeObject<OfflineData>(File.ReadAllText(filePath)) != null;
                }catch
                {
                    return false;
                }
            });
        }

        public async Task<bool> AddSecQuesAndAnswer(string security_question, string secret_answer)
        {
            return await Task.Run(async () =>
            {
                var oldQuestion = worker.Metadata.OfflineUser.SecurityQuestion;
                var oldAnswer = worker.Metadata.OfflineUser.SecretAnswer;
                try
                {
                    // Questions need at least 5 characters and answers at least 3. The check sits
                    // inside the try, so its exception follows the same restore-and-rethrow path.
                    // The method returns true on success and throws otherwise.
                    if (string.IsNullOrEmpty(security_question) 
                        || string.IsNullOrEmpty(secret_answer)
                        || security_question.Length < 5 || secret_answer.Length < 3)
                    {
                        throw new Exception("Please enter a valid security question and secret answer");
                    }
                    worker.Metadata.OfflineUser.SecurityQuestion = security_question;
                    worker.Metadata.OfflineUser.SecretAnswer = secret_answer;
                    await worker.Metadata.SaveMetadata();
                    return true;
                }
                catch(Exception ex)
                {
                    worker.Metadata.OfflineUser.SecurityQuestion = oldQuestion;
                    worker.Metadata.OfflineUser.SecretAnswer = oldAnswer;
                    throw ex;
                }
            });
        }

        public async Task<bool> AddDisplayName(string displayName)
        {
            return await Task.Run(async () =>
            {
                var oldName = worker.Metadata.OfflineUser.DisplayName;
                try
                {
                    // Names shorter than 3 characters are rejected, and the old name is restored
                    // through the catch.
                    if (string.IsNullOrEmpty(displayName) || displayName.Length < 3)
                    {
                        throw new Exception("Please enter a valid name");
                    }
                    worker.Metadata.OfflineUser.DisplayName = displayName;
                    await worker.Metadata.SaveMetadata();
                    return true;
                }
                catch (Exception ex)
                {
                    worker.Metadata.OfflineUser.DisplayName = oldName;
                    throw ex;
                }
            });
        }

        public async Task ResetPassword(int userId, string secAns, string newPass, string confPass)
        {
            // The answer is checked against the metadata file, not the in-memory user, because
            // LoadMetadata never reads the answer back into OfflineUser.
            if (!await worker.Metadata.CheckOfflineSecretAnswer(secAns))
            {
                throw new Exception("Invalid secret answer");
            }
            CheckNewPassword(newPass, confPass);
            // SaveMetadata writes this new password and, when the in-memory answer is empty, keeps
            // the answer already stored in the file.
            worker.Metadata.OfflineUser.Password = newPass;
            await worker.Metadata.SaveMetadata();
        }

        static void CheckNewPassword(string newPass, string confPass)
        {
            // For example, "abc12345" passes only if confPass is identical; a 7-character password
            // fails whatever the confirmation is.
            if (string.IsNullOrEmpty(newPass) || newPass.Length < 8 || confPass != newPass)
            {
                throw new Exception("Password should be at least 8 characters.\nNew password and confirm password should be identical");
            }
        }

        public async Task<bool> Authinticate(string username, string password)
        {
            // Only the password is compared, against the OFF_PASS line of the metadata file.
            return await worker.Metadata.AuthinticateOffline(password);
        }

        public async Task UpdateDataModel()
        {
            await Task.Run(async () =>
            {
                // Skips all work when the data is already at the current version and every case
                // has a nonzero ID.
                if (worker.Data.ModelVersion >= DATA_VERSION && worker.Data.Drops.All(d => d.Cases.All(c => c.ID != 0)))
                {
                    return;
                }
                foreach (var drop in worker.Data.Drops)
                {
                    foreach (var theCase in drop.Cases.Where(c => c.ID == 0))
                    {
                        // Each zero-ID case takes the running maximum plus one; with IDs 0, 0 and
                        // 3, the first becomes 4 and the second 5. Changing an ID does not modify
                        // the list, so the lazy Where enumeration stays valid.
                        theCase.ID = drop.Cases.Max(c => c.ID) + 1;
                    }
                }
                worker.Data.ModelVersion = DATA_VERSION;
                await SaveData();
            });
        }

        public async Task<string[]> GetSecurityDetails(string username)
        {
            return await Task.Run(() =>
            {
                // The first element is a fixed "-1", and the second is the offline user's
                // question. If no offline user is loaded, accessing SecurityQuestion throws
                // NullReferenceException.
                return new string[] { "-1", worker.Metadata.OfflineUser.SecurityQuestion };
            });
        }
    }
}
