/*
 * Turns the rows of sp_GetFolders into an array of FolderTreeData. The three public overloads
 * differ only in the filters they pass (user ID, server location, configuration list), and each
 * absent filter is sent as SQL NULL. Read runs the procedure through DataManager.ExecuteSP and
 * then filters the rows by configuration in memory. The results are serializable values, so a
 * Remoting client receives copies.
 */
namespace Torretra.MWS.Server.Data
{
    using System;
    using System.Collections;
    using System.Data;
    using System.Data.SqlClient;
    using Torretra.MWS.Common.Data;
    using Torretra.MWS.Common.Interfaces;
    using Torretra.MWS.Server.Common;

    /// <summary>
    /// Builds the folder tree from the procedure sp_GetFolders, which keeps the folders of a
    /// language that the user's rights and the server location allow.
    /// </summary>
    public class FolderTreeBuilder : RemoteObject, IFolderTreeBuilder
    {
        private readonly DataManager dataManager;

        public FolderTreeBuilder(DataManager dataManager)
        {
            this.dataManager = dataManager;
        }

        #region IFolderTreeBuilder Members

        public IFolderTreeData[] CreateFolderTreeData(int userId, string language)
        {
            return Read(language, userId, DBNull.Value, null);
        }

        public IFolderTreeData[] CreateFolderTreeData(int userId, string language, ServerLocation serverLocation)
        {
            // The enum goes to the procedure as its int value.
            return Read(language, userId, (int)serverLocation, null);
        }

        public IFolderTreeData[] CreateFolderTreeData(string language, string[] configurations)
        {
            return Read(language, DBNull.Value, DBNull.Value, configurations);
        }

        #endregion

        private IFolderTreeData[] Read(string language, object userId, object serverLocation, string[] configurations)
        {
            // Only the first result table is read.
            DataTable folders = dataManager.ExecuteSP("sp_GetFolders", new SqlParameter("@Language", language),
                new SqlParameter("@UserId", userId), new SqlParameter("@ServerLocation", serverLocation)).Tables[0];
            ArrayList result = new ArrayList();
            foreach (DataRow row in folders.Rows)
            {
                string configuration = row["Configuration"] as string;
                // Example: with configurations {"A","B"}, a row with "A" is kept, a row with "C"
                // is dropped, and a NULL or empty configuration is always kept; a null array keeps
                // every row. Matching is exact and case-sensitive.
                if (configurations == null || String.IsNullOrEmpty(configuration) || Array.IndexOf(configurations, configuration) >= 0)
                {
                    // A NULL ParentID becomes 0, which marks a root; ID must convert to int and
                    // Name must be a non-NULL string, or the conversion throws.
                    result.Add(new FolderTreeData(Convert.ToInt32(row["ID"]), row.IsNull("ParentID") ? 0 : Convert.ToInt32(row["ParentID"]), (string)row["Name"]));
                }
            }
            // Rows keep the procedure's order, and no rows yield an empty array.
            return (IFolderTreeData[])result.ToArray(typeof(IFolderTreeData));
        }
    }

    [Serializable]
    public class FolderTreeData : IFolderTreeData
    {
        private readonly int id;
        private readonly int parentID;
        private readonly string name;

        public FolderTreeData(int id, int parentID, string name)
        {
            this.id = id;
            this.parentID = parentID;
            this.name = name;
        }

        #region IFolderTreeData Members

        public int ID
        {
            get { return id; }
        }

        public int ParentID
        {
            get { return parentID; }
        }

        public string Name
        {
            get { return name; }
        }

        #endregion
    }
}
