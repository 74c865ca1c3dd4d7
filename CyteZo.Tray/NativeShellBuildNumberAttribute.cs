using System;

namespace CyteZo.Tray
{
    // The build-generated shell build number, set from the NativeShellBuildNumber build property.
    [AttributeUsage(AttributeTargets.Assembly)]
    internal sealed class NativeShellBuildNumberAttribute : Attribute
    {
        public NativeShellBuildNumberAttribute(string buildNumber)
        {
            // A null argument becomes an empty string, so BuildNumber is never null.
            BuildNumber = buildNumber ?? "";
        }

        public string BuildNumber { get; private set; }
    }
}
