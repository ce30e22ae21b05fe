/*
 * An immutable model record holding a Guid, a default name and a table of names per culture.
 * InCulture derives a copy that carries the localized name, falling back to the default name.
 */
namespace Torretra.MWS.Server.RelationalModel
{
    using System;
    using System.Collections;
    using Torretra.MWS.Common.RelationalModel.Interfaces;

    [Serializable]
    public class Model : IModel
    {
        private Guid m_ID;
        private string m_Name;
        private Hashtable m_CultureNames;

        public Model(Guid id, string name, Hashtable cultureNames)
        {
            m_ID = id;
            m_Name = name;
            m_CultureNames = cultureNames;
        }

        public Model InCulture(string cultureName)
        {
            string name = null;
            if (cultureName != null && m_CultureNames != null)
            {
                name = (string)m_CultureNames[cultureName];
            }
            // With cultureNames {"de-DE": "Modell"}, InCulture("de-DE") gives "Modell", while
            // InCulture("fr-FR") or InCulture(null) gives the default name; the copy keeps the
            // same table, so it can be localized again.
            return new Model(m_ID, name != null ? name : m_Name, m_CultureNames);
        }

        #region IModel Members

        public Guid ID
        {
            get { return m_ID; }
        }

        public string Name
        {
            get { return m_Name; }
        }

        #endregion
    }
}
