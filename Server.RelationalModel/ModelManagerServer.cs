/*
 * Loads models from an XML file into an ordered, lock-guarded dictionary keyed by Guid and serves
 * them back localized for a culture. Initialize must run before any lookup. GetModel and
 * GetDefaultModel then copy a stored Model into the requested culture, and SetModel can add or
 * replace entries by Guid at any time.
 */
namespace Torretra.MWS.Server.RelationalModel
{
    using System;
    using System.Collections;
    using System.Collections.Specialized;
    using System.Xml;
    using Torretra.MWS.Common.RelationalModel.Interfaces;
    using Torretra.MWS.Server.Common;

    /// <summary>
    /// Keeps the relational models read from RelationalModels.xml; Global calls it by reflection.
    /// </summary>
    public class ModelManagerServer : RemoteObject
    {
        private readonly OrderedDictionary m_Models = new OrderedDictionary();
        /// <summary>
        /// Stays Guid.Empty until a model marked Default="true" is read.
        /// </summary>
        private Guid m_DefaultID = Guid.Empty;

        public void Initialize(string file)
        {
            XmlDocument doc = new XmlDocument();
            // Parsing happens before the lock is taken, so a malformed file throws without
            // touching the current models.
            doc.Load(file);
            lock (m_Models)
            {
                m_Models.Clear();
                foreach (XmlElement node in doc.SelectNodes("/RelationalModels/Model"))
                {
                    // The ID attribute must parse as a Guid, or FormatException ends the load.
                    Guid id = new Guid(node.GetAttribute("ID"));
                    Hashtable names = new Hashtable();
                    foreach (XmlElement nameNode in node.SelectNodes("Name"))
                    {
                        // One Name child per culture, such as a Name element with culture="de-DE";
                        // if a culture repeats, the last text wins.
                        names[nameNode.GetAttribute("culture")] = nameNode.InnerText;
                    }
                    // A repeated ID replaces the earlier model but keeps that model's original
                    // position in the order.
                    m_Models[id] = new Model(id, node.GetAttribute("Name"), names);
                    if (node.GetAttribute("Default") == "true")
                    {
                        // If several models are marked default, the last one read wins.
                        m_DefaultID = id;
                    }
                }
            }
        }

        public IModel GetDefaultModel()
        {
            return GetModel(m_DefaultID, null);
        }

        public IModel GetDefaultModel(string cultureName)
        {
            return GetModel(m_DefaultID, cultureName);
        }

        public IModel GetModel(Guid modelID)
        {
            return GetModel(modelID, null);
        }

        public IModel GetModel(Guid modelID, string cultureName)
        {
            IModel model;
            lock (m_Models)
            {
                // An unknown ID gives null, which is returned as it is.
                model = (IModel)m_Models[modelID];
            }
            Model known = model as Model;
            // Only Model entries are localized; other IModel objects stored through SetModel come
            // back unchanged.
            return known != null ? known.InCulture(cultureName) : model;
        }

        public ICollection GetModelInfo()
        {
            lock (m_Models)
            {
                // Returns a copy in file order, so callers can enumerate it while other threads
                // change the dictionary.
                return new ArrayList(m_Models.Values);
            }
        }

        public void SetModel(Guid modelID, IModel model)
        {
            lock (m_Models)
            {
                m_Models[modelID] = model;
            }
        }
    }
}
