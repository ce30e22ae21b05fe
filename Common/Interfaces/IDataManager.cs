/*
 * Contracts for the server's data access. IDataManager is implemented by DataManager: it opens the
 * shared database connection, runs stored procedures and creates data services by reflection. It
 * also hands out an IFolderTreeBuilder, which turns the rows of a folder procedure into flat
 * IFolderTreeData records linked by ParentID.
 */
namespace Torretra.MWS.Common.Interfaces
{
    using System.Data;
    using System.Data.SqlClient;
    using Torretra.Helpers.Data.Interfaces;
    using Torretra.MWS.Common.Data;

    public interface IDataManager
    {
        bool IsConnected { get; }
        string ServerName { get; }
        string DatabaseName { get; }
        bool SafeMode { get; }
        IFolderTreeBuilder FolderTreeBuilderInstance { get; }
        void Connect();
        IDataService GetDataService(string assemblyName, string typeName, string procedureName);
        object GetScalarValueForConnection(string sql, string connectionName);
        DataSet ExecuteSP(string procedureName, params SqlParameter[] parameters);
    }

    public interface IFolderTreeData
    {
        int ID { get; }
        /// <summary>
        /// In the shown builder a root folder carries ParentID 0, because a NULL parent is read as
        /// 0.
        /// </summary>
        int ParentID { get; }
        string Name { get; }
    }

    public interface IFolderTreeBuilder
    {
        IFolderTreeData[] CreateFolderTreeData(int userId, string language);
        IFolderTreeData[] CreateFolderTreeData(int userId, string language, ServerLocation serverLocation);
        IFolderTreeData[] CreateFolderTreeData(string language, string[] configurations);
    }
}
