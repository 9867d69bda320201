namespace VelreBex
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), global::System.Diagnostics.DebuggerNonUserCodeAttribute(), global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resource
    {
        private static System.Resources.ResourceManager resourceMan;
        private static System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resource()
        {
        }

        /// <summary>
        /// Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                    resourceMan = new System.Resources.ResourceManager("VelreBex.Resource", typeof(Resource).Assembly);

                return resourceMan;
            }
        }

        /// <summary>
        /// Overrides the current thread's CurrentUICulture property for all
        /// resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string GoogleChromeExecutable
        {
            get { return ResourceManager.GetString("GoogleChromeExecutable", resourceCulture); }
        }

        internal static string InternetExplorerExecutable
        {
            get { return ResourceManager.GetString("InternetExplorerExecutable", resourceCulture); }
        }

        internal static string MicrosoftEdgeExecutable
        {
            get { return ResourceManager.GetString("MicrosoftEdgeExecutable", resourceCulture); }
        }

        internal static string MozillaFirefoxExecutable
        {
            get { return ResourceManager.GetString("MozillaFirefoxExecutable", resourceCulture); }
        }
    }
}
