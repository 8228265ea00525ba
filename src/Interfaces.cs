using System.Threading.Tasks;
using SyvaRa.DataObjects;

namespace SyvaRa
{
    /// <summary>
    /// What the record details control asks of the window that hosts it (MainWindow).
    /// </summary>
    public interface ICallacks
    {
        void OnEditRecord(Record record);
        void OnCancelEdit();
        Task OnSaveRecordSuccess(Record record, bool isNew);
        void OnDeleteRecordSuccess(Record record);
        void OnRefreshFromServer();
        void OnDupicateRecord(Record record);
        void OnSessionExpired();
    }
}

namespace SyvaRa.WebServiceAPI
{
    /// <summary>
    /// Told when the service answers 401; the request is sent again only when it returns true
    /// (signing in again succeeded).
    /// </summary>
    interface IUnauthorizedCallback
    {
        Task<bool> OnUnauthorized();
    }
}
