/*
 * Declares asynchronous queries that each take a PST file path and return Aspose FolderInfo
 * collections for one item category: email, contacts, calendar, tasks or notes; no method depends
 * on another's call.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Aspose.Email.Storage.Pst;

namespace GarbeRen.Services
{

    public interface IPSTDataService
    {
        Task<IEnumerable<FolderInfo>> GetEmailFoldersAsync(string pstFilePath);
        Task<IEnumerable<FolderInfo>> GetContactFoldersAsync(string pstFilePath);
        Task<IEnumerable<FolderInfo>> GetCalendarFoldersAsync(string pstFilePath);
        Task<IEnumerable<FolderInfo>> GetTaskFoldersAsync(string pstFilePath);
        Task<IEnumerable<FolderInfo>> GetNoteFoldersAsync(string pstFilePath);
    }


}
