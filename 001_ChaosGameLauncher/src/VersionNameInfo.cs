/*
 * Pairs a name string with a System.Version, and the constructor sets both fields.
 */
using System;

namespace Chaos.GameLauncher
{
    public class VersionNameInfo
    {
        public Version m_version;
        public string m_name;
        public VersionNameInfo(string name, Version version)
        {
            m_name = name;
            m_version = version;
        }
    }
}
