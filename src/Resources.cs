/*
 * Strongly typed access to named strings in the assembly's embedded
 * FileAnalysisConnector.Resources set; each property does one lookup through a lazily created
 * ResourceManager, using the culture held in Culture.
 */
using System.Reflection;

namespace FileAnalysisConnector
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Resources
    {

        /// <summary>
        /// Created on first use of ResourceManager and reused by every lookup after that.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// Stays null until Culture is set; GetString with a null culture falls back to the current
        /// thread's UI culture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        /// <summary>
        /// Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    // The base name must equal the embedded resource's name, or the first lookup
                    // throws MissingManifestResourceException.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("FileAnalysisConnector.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Overrides the current thread's CurrentUICulture property for all
        /// resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        public static string CbEpServerName
        {
            get
            {
                return ResourceManager.GetString("CbEpServerName", resourceCulture);
            }
        }


        public static string CbTiName
        {
            get
            {
                return ResourceManager.GetString("CbTiName", resourceCulture);
            }
        }


        /// <summary>
        /// Folder under Integrations from which RegistryPathProvider builds the connector path and
        /// its config file path.
        /// </summary>
        public static string ConnectorFolderName
        {
            get
            {
                return ResourceManager.GetString("ConnectorFolderName", resourceCulture);
            }
        }

        /// <summary>
        /// Connector uses this value for both Name and AnalysisName when matching and registering
        /// itself.
        /// </summary>
        public static string ConnectorName
        {
            get
            {
                return ResourceManager.GetString("ConnectorName", resourceCulture);
            }
        }

        /// <summary>
        /// Part of the exact match Connector uses to decide whether its connector already exists.
        /// </summary>
        public static string ConnectorVersion
        {
            get
            {
                return ResourceManager.GetString("ConnectorVersion", resourceCulture);
            }
        }


        public static string PreviousConnectorFolderName
        {
            get
            {
                return ResourceManager.GetString("PreviousConnectorFolderName", resourceCulture);
            }
        }
    }
}
