/*
 * Contracts for services started by one InitializeService call and for data sources queried with
 * any parameters.
 */
namespace Torretra.Core.Interfaces
{
    public interface IService
    {
        void InitializeService();
    }
}

namespace Torretra.Helpers.Data.Interfaces
{
    public interface IDataService
    {
        bool UseTransaction { get; set; }
        object GetData(params object[] parameters);
    }
}
