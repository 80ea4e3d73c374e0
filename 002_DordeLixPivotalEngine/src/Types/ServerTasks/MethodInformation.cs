/*
 * Describes one server-task method: its name, display name, return type name, parameters and
 * comments. Instances are built inside the assembly and can hold a SystemServer, which lets
 * DisplayName look the name up again in the user's resource bundle on each read. Serialization
 * writes format version 2 and accepts versions 1 and 2 when reading. A deserialized instance has
 * no SystemServer and no string name, so its DisplayName is fixed to the value saved when it was
 * serialized.
 */
using System;
using System.Runtime.Serialization;
using Pivotal.Core;
using DordeLix.Pivotal.Engine.Types.Localization;

namespace DordeLix.Pivotal.Engine.Types.ServerTasks
{
    [Serializable]
    public sealed class MethodInformation : ISerializable
    {
        MethodInformation()
        {
        }

        /// <summary>
        /// displayName is the fallback text, and displayNameStringName is the key tried in the
        /// resource bundle; either can be null.
        /// </summary>
        internal MethodInformation(string name, string displayName, string displayNameStringName, string returnTypeName, ParameterInformationCollection parameters, string comments, DordeLix.Pivotal.Engine.Server.SystemServer systemServer)
        {
            this.Name = name;
            this.ReturnTypeName = returnTypeName;
            this.Parameters = parameters;
            this.Comments = comments;
            this.m_systemServer = systemServer;
            this.m_displayName = displayName;
            this.m_displayNameStringName = displayNameStringName;
        }

        #region ISerializable Members

        /// <summary>
        /// Method used to get an object data to be serialized.
        /// </summary>
        /// <param name="info">Serialization information.</param>
        /// <param name="context">Serialization context.</param>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Writes the resolved DisplayName, not the raw fields, so the saved value is the
            // localized text as it stood at the time of serialization; the resource key and
            // SystemServer are not written.
            if (info == null)
                throw new ArgumentNullException("info");
            info.AddValue("Version", SerializationVersion);
            info.AddValue("Name", this.Name);
            info.AddValue("ReturnTypeName", this.ReturnTypeName);
            info.AddValue("Parameters", this.Parameters);
            info.AddValue("Comments", this.Comments);
            info.AddValue("DisplayName", this.DisplayName);
        }

        #endregion

        #region Serialization Constructor

        /// <summary>
        /// Constructor to deserialize the items
        /// </summary>
        /// <param name="info">Serialization information</param>
        /// <param name="context">Serialization context</param>
        MethodInformation(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new System.ArgumentNullException("info");
            int version = info.GetInt32("Version");
            if (version < MinimumSerializationVersion || version > SerializationVersion)
                throw new SerializationException(CoreResource.SerializationVersionMismatch);
            this.Name = info.GetString("Name");
            this.ReturnTypeName = info.GetString("ReturnTypeName");
            this.Parameters = (ParameterInformationCollection)info.GetValue("Parameters", typeof(ParameterInformationCollection));
            this.Comments = info.GetString("Comments");
            if (version >= 2)
                this.m_displayName = info.GetString("DisplayName");
        }

        #endregion

        /// <summary>
        /// Raising this means writing any new fields in GetObjectData and reading them only when
        /// the stored version is at least the new number, as is done for DisplayName at version 2.
        /// </summary>
        const int SerializationVersion = 2;
        const int MinimumSerializationVersion = 1;

        public string Name { get; private set; }

        /// <summary>
        /// Resolves the display name: with no SystemServer or no resource key, it returns the
        /// stored name; otherwise it fetches the ResourceBundle named by an empty string from the
        /// user profile and uses the keyed string if the bundle has it, else the stored name. For
        /// example, a key missing from the bundle gives back the constructor's displayName.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (this.m_systemServer == null || string.IsNullOrEmpty(this.m_displayNameStringName))
                    return this.m_displayName;

                ResourceBundle bundle = this.m_systemServer.UserProfile.GetMetaItem<ResourceBundle>(string.Empty);
                if (!bundle.HasString(this.m_displayNameStringName))
                    return this.m_displayName;

                return bundle.GetString(this.m_displayNameStringName);
            }
        }

        public string ReturnTypeName { get; private set; }

        public ParameterInformationCollection Parameters { get; private set; }

        public string Comments { get; private set; }

        /// <summary>
        /// Not serialized, so it is null on every deserialized instance.
        /// </summary>
        DordeLix.Pivotal.Engine.Server.SystemServer m_systemServer;
        string m_displayName;
        string m_displayNameStringName;
    }
}
