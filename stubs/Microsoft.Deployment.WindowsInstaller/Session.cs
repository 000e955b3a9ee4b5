// Stand-in for Windows Installer, the host that loads the custom action: the real DTF Session
// reads its properties only through msi.dll, which this machine lacks. It holds just what
// src/CustomActions.cs uses: Session's properties, ActionResult.Success and CustomActionAttribute.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public class Session
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        /// <summary>
        /// a property never set reads as an empty string, as in Windows Installer
        /// </summary>
        public string this[string property]
        {
            get
            {
                string value;
                return properties.TryGetValue(property, out value) ? value : string.Empty;
            }
            set
            {
                properties[property] = value;
            }
        }
    }

    public enum ActionResult
    {
        Success
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CustomActionAttribute : Attribute
    {
    }
}
