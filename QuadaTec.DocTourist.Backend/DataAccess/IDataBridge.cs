/*
 * Asynchronous contract for account setup, sign-in, password recovery and change, and for editing
 * drops, their cases and their keyed financial entries. Drops are addressed by index, cases by id
 * within a drop, and financial entries by their string key. It also covers loading, clearing,
 * importing and backing up stored data.
 */
using System;
using System.Threading.Tasks;

using QuadaTec.DocTourist.Backend.CommonCode;

namespace QuadaTec.DocTourist.Backend.DataAccess
{
    public interface IDataBridge
    {
        Task<bool> AddSecQuesAndAnswer(string security_question, string secret_answer);
        Task<bool> AddDisplayName(string displayName);
        Task AddUser(User user, string confPass);
        Task<bool> Authinticate(string username, string password);
        Task LoadData(string token);
        Task AddDrop(DropUnit drop);
        Task AddCase(int dropIndx, CaseReport theCase);
        Task AddDropFinancial(int dropIndx, string details, int value, FinancialTypes type);
        Task<string[]> GetSecurityDetails(string username);
        Task DeleteDrop(int drpIndx);
        Task DeleteCase(int drpIndx, int caseId);
        Task DeleteDropFinancial(int dropIndx, string key);
        Task ClearData(string pass);
        Task ImportData(string data);
        Task ChangePassword(string oldPass, string newPass, string confPass);
        Task ResetPassword(int userId, string secAns, string newPass, string confPass);
        Task BackupData(string filePath);
        Task EditCase(int dropIndx, int caseId, string diagnosis, string management, int payment, float percent, DateTime visitDate);
        /// <summary>
        /// The end date given here is the date that inactive drops use to count their dues.
        /// </summary>
        Task FinishDrop(int indx, DateTime endDate);
        Task ReactivateDrop(int indx);
        Task UpdateDataModel();
    }
}
